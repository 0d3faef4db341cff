namespace SOLRETOR.SLC.Client.UI.Models;

/// <summary>
/// Windows servisinin okunan durumu. Status, ServiceControllerStatus adidir ("Running" gibi);
/// servis kurulu degilse "NotInstalled", okunamazsa "Unknown".
/// </summary>
public class ServiceInfo
{
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public bool IsRunning { get; set; }
    public string? ErrorMessage { get; set; }
}
