namespace SOLRETOR.SLC.Client.Shared.Protos;

/// <summary>
/// Lisansin suresi: bitis tarihi olan (Sureli) ya da olmayan (Suresiz).
/// </summary>
public enum LisansTuru
{
    /// <summary>
    /// UseStringEnumConverter writes member names, so renaming a member changes the value on the
    /// wire.
    /// </summary>
    Sureli,
    Suresiz
}

/// <summary>
/// Lisansin durumu; badge, enum adini ("Kapali" / "Aktif") metin olarak karsilastirir.
/// </summary>
public enum LisansDurumu
{
    Kapali,
    Aktif
}

/// <summary>
/// Kayitli firma bilgisi. Il, IlceId'yi iceren ilin adidir.
/// </summary>
public class FirmaBilgisi
{
    public string VergiNo { get; set; } = string.Empty;
    public string Unvan { get; set; } = string.Empty;
    public string VergiDairesi { get; set; } = string.Empty;
    public string Yetkili { get; set; } = string.Empty;
    public string Tel { get; set; } = string.Empty;
    public string Gsm { get; set; } = string.Empty;
    public string Eposta { get; set; } = string.Empty;
    public int SektorId { get; set; }
    public string Il { get; set; } = string.Empty;
    public int IlceId { get; set; }
    public string Adres { get; set; } = string.Empty;
    public string WebSitesi { get; set; } = string.Empty;
}

public class ServisBilgisi
{
    public string ServisGuid { get; set; } = string.Empty;
    public string ServisAdi { get; set; } = string.Empty;
}

public class SektorBilgisi
{
    public int Id { get; set; }
    public string Ad { get; set; } = string.Empty;
}

public class LisansBilgisi
{
    public string Guid { get; set; } = string.Empty;
    public string YazilimAdi { get; set; } = string.Empty;
    public LisansTuru Tur { get; set; }
    public LisansDurumu Durum { get; set; }
    public DateTime BaslangicTarihi { get; set; }
    /// <summary>
    /// Null for Suresiz licences, which have no end date.
    /// </summary>
    public DateTime? BitisTarihi { get; set; }
    public int KullaniciSayisi { get; set; }
    public int ModulSayisi { get; set; }
    public int TerminalSayisi { get; set; }
    public List<LisansModulBilgisi> Moduller { get; set; } = [];
    public List<LisansTerminalBilgisi> Terminaller { get; set; } = [];
    public List<LisansKullaniciBilgisi> Kullanicilar { get; set; } = [];
}

public class LisansModulBilgisi
{
    public string Ad { get; set; } = string.Empty;
}

public class LisansKullaniciBilgisi
{
    public string Ad { get; set; } = string.Empty;
}

public class LisansTerminalBilgisi
{
    public string Guid { get; set; } = string.Empty;
    public string Aciklama { get; set; } = string.Empty;
    public string TerminalAnahtari { get; set; } = string.Empty;
}

/// <summary>
/// Kayitli veritabani sunucusu ayarlari; parola hic geri gonderilmez.
/// </summary>
public class VeritabaniAyarlari
{
    public string SunucuAdi { get; set; } = string.Empty;
    public string KullaniciAdi { get; set; } = string.Empty;
}

public class VeritabaniBilgisi
{
    public string Ad { get; set; } = string.Empty;
    /// <summary>
    /// Stored as long because database sizes can exceed the int range.
    /// </summary>
    public long BoyutByte { get; set; }
    /// <summary>
    /// Null when no backup of this database is recorded.
    /// </summary>
    public DateTime? SonYedekTarihi { get; set; }
}

public class VeritabaniYedekBilgisi
{
    public string DosyaAdi { get; set; } = string.Empty;
    public string DosyaYolu { get; set; } = string.Empty;
    public long BoyutByte { get; set; }
    public DateTime Tarih { get; set; }
    public bool DosyaMevcut { get; set; }
}
