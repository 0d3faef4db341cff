namespace SOLRETOR.SLC.Client.UI.Models;

/// <summary>
/// Sunucu baglanti durumu
/// </summary>
public enum BaglantiDurumu
{
    /// <summary>
    /// Zero is the default, so an unset value reads as not connected.
    /// </summary>
    BagliDegil = 0,
    Baglaniyor,
    Bagli
}

/// <summary>
/// Firma istemci veya istemci ekle wizard'inin adim durumu
/// </summary>
public enum IslemAsamasi
{
    /// <summary>
    /// The steps are declared in wizard order, starting at zero by default.
    /// </summary>
    Baslangic = 0,
    FirmaYuklendi,
    ServisSecildi
}
