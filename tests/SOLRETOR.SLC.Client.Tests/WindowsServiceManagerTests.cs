using SOLRETOR.SLC.Client.UI;
using SOLRETOR.SLC.Client.UI.Services;

namespace SOLRETOR.SLC.Client.Tests;

public class WindowsServiceManagerTests
{
    /// <summary>
    /// The service isn't installed here (or, off Windows, can't be asked for): status, start and
    /// stop still answer with the reason instead of throwing to the UI.
    /// </summary>
    [Fact]
    public void Okunamayan_servis_hata_firlatmadan_calismiyor_doner()
    {
        var yonetici = new WindowsServiceManager();

        foreach (var bilgi in new[] { yonetici.GetStatus(), yonetici.Start(), yonetici.Stop() })
        {
            Assert.Equal(AppConstants.ServiceName, bilgi.Name);
            Assert.False(bilgi.IsRunning);
            Assert.Contains(bilgi.Status, new[] { "NotInstalled", "Unknown" });
            Assert.False(string.IsNullOrEmpty(bilgi.ErrorMessage));
        }
    }
}
