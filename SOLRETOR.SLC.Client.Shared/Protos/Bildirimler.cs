namespace SOLRETOR.SLC.Client.Shared.Protos;

// Servisin istek beklemeden bagli istemcilere gonderdigi bildirimler.

public class LisanslarGuncellendiNotification { }

public class LisansSunucuBaglantiDurumuDegistiNotification
{
    public bool Bagli { get; set; }
}

/// <summary>
/// Sent under the Method name VeritabaniYedekTamamlandi, which the client maps to the event of the
/// same name.
/// </summary>
public class VeritabaniYedekTamamlandiNotification
{
    public string VeritabaniAdi { get; set; } = string.Empty;
    public bool Basarili { get; set; }
    public VeritabaniYedekBilgisi? Yedek { get; set; }
    public string HataMesaji { get; set; } = string.Empty;
}
