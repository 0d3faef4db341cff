namespace SOLRETOR.SLC.Client.UI.Models;

/// <summary>
/// Il; yerel servisin /api/iller cevabindaki bir satir.
/// </summary>
public class IlModel
{
    public int Id { get; set; }
    public string Ad { get; set; } = string.Empty;
}

/// <summary>
/// Ilce; yerel servisin /api/iller/{id}/ilceler cevabindaki bir satir.
/// </summary>
public class IlceModel
{
    public int Id { get; set; }
    public string Ad { get; set; } = string.Empty;
}
