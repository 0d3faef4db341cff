// Stand-in for the local Windows service SOLRETOR.SLC.Client and the licence server behind it, so
// that the client can run here: the state it keeps in its data file.
using System.Text.Json;
using System.Text.Json.Serialization;
using SOLRETOR.SLC.Client.Shared.Protos;

namespace SOLRETOR.SLC.Client.Service;

public class ServisVerisi
{
    public List<SektorBilgisi> Sektorler { get; set; } = [];
    public List<IlKaydi> Iller { get; set; } = [];
    public List<FirmaKaydi> Firmalar { get; set; } = [];
    public string? SeciliVergiNo { get; set; }
    public string? SeciliServisGuid { get; set; }
    public VeritabaniBaglantisi? Veritabani { get; set; }
    public List<YedekKaydi> Yedekler { get; set; } = [];
}

/// <summary>
/// The database server settings saved by VeritabaniAyarlariniKaydet; SunucuAdi may end in ":port".
/// </summary>
public class VeritabaniBaglantisi
{
    public string SunucuAdi { get; set; } = string.Empty;
    public string KullaniciAdi { get; set; } = string.Empty;
    public string Parola { get; set; } = string.Empty;
}

/// <summary>One finished backup in the history; its size and presence are read from the disk.</summary>
public class YedekKaydi
{
    public string VeritabaniAdi { get; set; } = string.Empty;
    public string DosyaAdi { get; set; } = string.Empty;
    public string DosyaYolu { get; set; } = string.Empty;
    public DateTime Tarih { get; set; }
}

public class IlKaydi
{
    public int Id { get; set; }
    public string Ad { get; set; } = string.Empty;
    public List<IlceKaydi> Ilceler { get; set; } = [];
}

public class IlceKaydi
{
    public int Id { get; set; }
    public string Ad { get; set; } = string.Empty;
}

public class FirmaKaydi
{
    public FirmaBilgisi Firma { get; set; } = new();
    public List<ServisKaydi> Servisler { get; set; } = [];
}

public class ServisKaydi
{
    public string ServisGuid { get; set; } = string.Empty;
    public string ServisAdi { get; set; } = string.Empty;
    public List<LisansBilgisi> Lisanslar { get; set; } = [];
}

/// <summary>
/// Reads the data file once at start (a missing file starts empty) and writes it back after each
/// change. Callers lock on the store while they read or change Veri.
/// </summary>
public class VeriDeposu
{
    private static readonly JsonSerializerOptions Secenekler = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string _dosya;

    public VeriDeposu(string dosya)
    {
        _dosya = dosya;
        Veri = File.Exists(dosya)
            ? JsonSerializer.Deserialize<ServisVerisi>(File.ReadAllText(dosya), Secenekler) ?? new()
            : new();
    }

    public ServisVerisi Veri { get; }

    /// <summary>UTC time the licences were last read from the data file or changed.</summary>
    public DateTime LisanslarGuncellendi { get; set; } = DateTime.UtcNow;

    public void Kaydet() => File.WriteAllText(_dosya, JsonSerializer.Serialize(Veri, Secenekler));
}
