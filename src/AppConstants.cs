namespace SOLRETOR.SLC.Client.UI;

/// <summary>
/// Istemci UI uygulamasinin tum sabitleri bu sinifta toplanir.
/// </summary>
public static class AppConstants
{
    /// <summary>
    /// Must equal the installed Windows service name; WindowsServiceManager reads its status under
    /// this name.
    /// </summary>
    public const string ServiceName = "SOLRETOR.SLC.Client";
    public const int DefaultPort = 37080;
    public const int ConnectionRetryIntervalSeconds = 10;

    /// <summary>Indirme sunucusu url'i</summary>
    public const string DefaultDownloadServerUrl = "https://download.example";
}
