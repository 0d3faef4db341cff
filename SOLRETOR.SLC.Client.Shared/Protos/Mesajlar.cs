namespace SOLRETOR.SLC.Client.Shared.Protos;

// Her cagri bir istek ve bir cevap tasir; cevabin adi istegin adina "Response" eklenerek olusur.

public class LocalClientStateRequest { }

/// <summary>
/// Even empty requests have their own type, because every call sends a typed request and each type
/// is listed in LisansClientJsonContext.
/// </summary>
public class LocalClientStateResponse
{
    public FirmaBilgisi? Firma { get; set; }
    public string? ServisGuid { get; set; }
    public string? ServisAdi { get; set; }
    /// <summary>
    /// An empty list when there are no licences, not null.
    /// </summary>
    public List<LisansBilgisi> Lisanslar { get; set; } = [];
    /// <summary>UTC.</summary>
    public DateTime SonGuncellemeTarihi { get; set; }
}

public class ServisleriListeleRequest { }

public class ServisleriListeleResponse
{
    public List<ServisBilgisi> Servisler { get; set; } = [];
}

public class SektorleriListeleRequest { }

public class SektorleriListeleResponse
{
    public List<SektorBilgisi> Sektorler { get; set; } = [];
}

public class FirmaSorgulaRequest
{
    public string VergiNo { get; set; } = string.Empty;
}

public class FirmaSorgulaResponse
{
    public bool Bulundu { get; set; }
    public FirmaBilgisi? Firma { get; set; }
}

public class FirmaSecRequest
{
    public string VergiNo { get; set; } = string.Empty;
}

/// <summary>
/// Refusals come back here as Basarili false with HataMesaji, so the call itself completes
/// normally. Only an envelope Error makes the client throw.
/// </summary>
public class FirmaSecResponse
{
    public bool Basarili { get; set; }
    public string HataMesaji { get; set; } = string.Empty;
}

public class FirmaKayitRequest
{
    public string Unvan { get; set; } = string.Empty;
    public string VergiNo { get; set; } = string.Empty;
    public string VergiDairesi { get; set; } = string.Empty;
    public string Yetkili { get; set; } = string.Empty;
    public string Tel { get; set; } = string.Empty;
    public string Gsm { get; set; } = string.Empty;
    public string Eposta { get; set; } = string.Empty;
    public int SektorId { get; set; }
    /// <summary>
    /// No province is sent. FirmaBilgisi.Il is the name of the province that holds IlceId.
    /// </summary>
    public int IlceId { get; set; }
    public string Adres { get; set; } = string.Empty;
    public string WebSitesi { get; set; } = string.Empty;
}

public class FirmaKayitResponse
{
    public bool Basarili { get; set; }
    public string HataMesaji { get; set; } = string.Empty;
}

public class ServisOlusturRequest
{
    public string ServisAdi { get; set; } = string.Empty;
}

public class ServisOlusturResponse
{
    public bool Basarili { get; set; }
    public string HataMesaji { get; set; } = string.Empty;
}

public class ServisSecRequest
{
    public string ServisGuid { get; set; } = string.Empty;
}

public class ServisSecResponse
{
    public bool Basarili { get; set; }
    public string HataMesaji { get; set; } = string.Empty;
}

public class TerminalAnahtariniGuncelleRequest
{
    public string TerminalGuid { get; set; } = string.Empty;
    public string YeniAnahtar { get; set; } = string.Empty;
}

public class TerminalAnahtariniGuncelleResponse
{
    public bool Basarili { get; set; }
    public string HataMesaji { get; set; } = string.Empty;
}

public class TerminalAciklamaGuncelleRequest
{
    public string TerminalGuid { get; set; } = string.Empty;
    public string Aciklama { get; set; } = string.Empty;
}

public class TerminalAciklamaGuncelleResponse
{
    public bool Basarili { get; set; }
    public string HataMesaji { get; set; } = string.Empty;
}

public class VeritabaniAyarlariniAlRequest { }

public class VeritabaniAyarlariniAlResponse
{
    public bool Kayitli { get; set; }
    public VeritabaniAyarlari? Ayarlar { get; set; }
}

public class VeritabaniAyarlariniKaydetRequest
{
    public string SunucuAdi { get; set; } = string.Empty;
    public string KullaniciAdi { get; set; } = string.Empty;
    /// <summary>
    /// The password only travels in this request. VeritabaniAyarlari has no field for it.
    /// </summary>
    public string Parola { get; set; } = string.Empty;
}

public class VeritabaniAyarlariniKaydetResponse
{
    public bool Basarili { get; set; }
    public string HataMesaji { get; set; } = string.Empty;
    public string SunucuSurumu { get; set; } = string.Empty;
}

public class VeritabanlariniListeleRequest { }

public class VeritabanlariniListeleResponse
{
    public bool Basarili { get; set; }
    public string HataMesaji { get; set; } = string.Empty;
    /// <summary>
    /// LisansClientJsonContext camel-cases property names, so renaming a property here renames its
    /// JSON field.
    /// </summary>
    public List<VeritabaniBilgisi> Veritabanlari { get; set; } = [];
}

public class VeritabaniYedekleriniListeleRequest
{
    public string VeritabaniAdi { get; set; } = string.Empty;
}

public class VeritabaniYedekleriniListeleResponse
{
    public bool Basarili { get; set; }
    public string HataMesaji { get; set; } = string.Empty;
    public List<VeritabaniYedekBilgisi> Yedekler { get; set; } = [];
}

public class VeritabaniYedegiAlRequest
{
    public string VeritabaniAdi { get; set; } = string.Empty;
}

public class VeritabaniYedegiAlResponse
{
    public bool Basarili { get; set; }
    public string HataMesaji { get; set; } = string.Empty;
}
