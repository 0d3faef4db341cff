/*
 * Tests that AppSettingsService reads and saves the client's port in the appsettings.json beside
 * the test assembly. The constructor stores any existing file and deletes it, and Dispose puts it
 * back, so each test begins with no settings file. One test expects the default 37080 until a save
 * creates the file. The other saves over a file with other settings and checks that only the
 * Kestrel URL changes.
 */
using System.Text.Json.Nodes;
using SOLRETOR.SLC.Client.UI.Services;

// The tests share appsettings.json in the output folder and host servers, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SOLRETOR.SLC.Client.Tests;

/// <summary>
/// AppSettingsService works on appsettings.json beside the running assembly; each test leaves that
/// file as it found it.
/// </summary>
public class AppSettingsServiceTests : IDisposable
{
    private readonly string _dosya = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
    private readonly byte[]? _onceki;

    public AppSettingsServiceTests()
    {
        // Raw bytes let Dispose restore the file exactly; null records that there was none.
        _onceki = File.Exists(_dosya) ? File.ReadAllBytes(_dosya) : null;
        File.Delete(_dosya);
    }

    public void Dispose()
    {
        // A file that did not exist before the test is removed, not left behind.
        if (_onceki is null)
            File.Delete(_dosya);
        else
            File.WriteAllBytes(_dosya, _onceki);
    }

    [Fact]
    public void Port_dosya_yokken_varsayilan_kaydedince_dosya_yaratilir()
    {
        var servis = new AppSettingsService();
        Assert.Equal(37080, servis.PortuOku());

        servis.PortuKaydet(38111);

        Assert.True(File.Exists(_dosya));
        Assert.Equal(38111, servis.PortuOku());
    }

    [Fact]
    public void Port_degisir_diger_ayarlar_korunur()
    {
        // The Url holds the old port 37080; the Logging and VeriDosyasi keys are checked
        // afterwards to prove they are kept.
        File.WriteAllText(_dosya, """
            {
              "Logging": { "LogLevel": { "Default": "Warning" } },
              "Kestrel": { "EndPoints": { "Http": { "Url": "http://localhost:37080" } } },
              "VeriDosyasi": "veri.json"
            }
            """);
        var servis = new AppSettingsService();

        servis.PortuKaydet(39222);

        var json = JsonNode.Parse(File.ReadAllText(_dosya))!;
        Assert.Equal("http://localhost:39222", (string?)json["Kestrel"]!["EndPoints"]!["Http"]!["Url"]);
        Assert.Equal("Warning", (string?)json["Logging"]!["LogLevel"]!["Default"]);
        Assert.Equal("veri.json", (string?)json["VeriDosyasi"]);
        Assert.Equal(39222, servis.PortuOku());
    }
}
