/*
 * Tests the file view model against a download server that IndirmeSunucusu.Olustur hosts
 * in-process over a temporary root folder. xUnit builds a new instance for every test, so each
 * test gets its own folders, server and view model. InitializeAsync seeds the root and waits until
 * the view model has listed its two entries. DisposeAsync stops the server before deleting both
 * folders. The tests cover navigation with breadcrumbs, download progress, and the messages shown
 * when the server refuses a request.
 */
using System.Text;
using System.Reactive.Linq;
using DosyaSunucusu;
using Microsoft.AspNetCore.Builder;
using SOLRETOR.SLC.Client.UI.Models;
using SOLRETOR.SLC.Client.UI.ViewModels;
using static SOLRETOR.SLC.Client.Tests.YerelServisOrtami;

namespace SOLRETOR.SLC.Client.Tests;

/// <summary>
/// The file tab against the download-server stand-in, hosted in-process over a temporary folder.
/// </summary>
public sealed class DosyaYonetimViewModelTests : IAsyncLifetime
{
    /// <summary>
    /// Both temporary folders are created when the instance is built and removed recursively in
    /// DisposeAsync.
    /// </summary>
    private readonly string _kok = Directory.CreateTempSubdirectory("slc-kok-").FullName;
    private readonly string _indirilenler = Directory.CreateTempSubdirectory("slc-indir-").FullName;
    /// <summary>
    /// Filled with random bytes so the downloaded copy can be compared byte for byte. Its size must
    /// let the download report at least one progress value strictly between 0 and 100.
    /// </summary>
    private readonly byte[] _buyukDosya = new byte[1_000_000];
    private WebApplication _sunucu = null!;
    private DosyaYonetimViewModel _vm = null!;

    public async Task InitializeAsync()
    {
        Random.Shared.NextBytes(_buyukDosya);
        // The names contain spaces and non-ASCII letters, so paths and links must survive encoding
        // on the way to the server and back.
        Directory.CreateDirectory(Path.Combine(_kok, "Yıllık Raporlar", "2026"));
        File.WriteAllText(Path.Combine(_kok, "Yıllık Raporlar", "özet ç.txt"), "özet");
        File.WriteAllBytes(Path.Combine(_kok, "kurulum.bin"), _buyukDosya);

        // Port 0 lets the system pick a free port, and after StartAsync the server's Urls hold the
        // real address handed to the view model.
        _sunucu = IndirmeSunucusu.Olustur(["--urls=http://127.0.0.1:0", $"--KokKlasor={_kok}"]);
        await _sunucu.StartAsync();
        _vm = new DosyaYonetimViewModel(_sunucu.Urls.First(), _indirilenler);
        // The root holds exactly the folder and kurulum.bin, so a count of 2 means the first
        // listing has arrived.
        await Bekle(() => _vm.Dosyalar.Count == 2, "kök klasörün listesi");
    }

    public async Task DisposeAsync()
    {
        await _sunucu.DisposeAsync();
        Directory.Delete(_kok, true);
        Directory.Delete(_indirilenler, true);
    }

    [Fact]
    public async Task Klasorler_gezilir_ve_koke_donulur()
    {
        Assert.Equal(["Yıllık Raporlar", "kurulum.bin"], _vm.Dosyalar.Select(d => d.Ad));
        Assert.True(_vm.Dosyalar[0].KlasorMu);
        Assert.Equal(1_000_000, _vm.Dosyalar[1].Boyut);

        await _vm.KlasoreGit.Execute(_vm.Dosyalar[0]);

        Assert.Equal(["2026", "özet ç.txt"], _vm.Dosyalar.Select(d => d.Ad));
        // Boyut is the UTF-8 byte count, not the character count: "özet" has 4 characters but 5
        // bytes, because ö takes two.
        Assert.Equal(Encoding.UTF8.GetByteCount("özet"), _vm.Dosyalar[1].Boyut);
        Assert.Equal("Yıllık Raporlar", _vm.Breadcrumbs.Last().Name);

        // The first breadcrumb is the root, so going to it restores the root listing and leaves a
        // single crumb.
        await _vm.BreadcrumbaGit.Execute(_vm.Breadcrumbs[0]);

        Assert.Equal(["Yıllık Raporlar", "kurulum.bin"], _vm.Dosyalar.Select(d => d.Ad));
        Assert.Single(_vm.Breadcrumbs);
    }

    [Fact]
    public async Task Dosya_ilerleme_gostererek_indirilir()
    {
        var dosya = _vm.Dosyalar.Single(d => d.Ad == "kurulum.bin");
        var oranlar = new List<int>();
        // Records every progress value in order, so the test can check the last value, an
        // intermediate value and the ordering.
        dosya.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(DosyaBilgisi.YuklenmeOrani))
                oranlar.Add(dosya.YuklenmeOrani);
        };

        await _vm.Indir.Execute(dosya);

        Assert.True(dosya.IndirmeTamamlandi);
        Assert.Equal(Path.Combine(_indirilenler, "kurulum.bin"), dosya.IndirilenYol);
        Assert.Equal(_buyukDosya, File.ReadAllBytes(dosya.IndirilenYol));
        Assert.Equal(100, oranlar[^1]);
        Assert.Contains(oranlar, o => o is > 0 and < 100);
        // The progress values must never decrease.
        Assert.Equal(oranlar.Order(), oranlar);
    }

    [Fact]
    public async Task Sunucunun_reddettigi_liste_ve_indirme_mesaj_verir()
    {
        var dosya = _vm.Dosyalar.Single(d => d.Ad == "kurulum.bin");
        // The file is deleted after it was listed, so the row is stale and the server rejects the
        // download.
        File.Delete(Path.Combine(_kok, "kurulum.bin"));

        await _vm.Indir.Execute(dosya);

        Assert.StartsWith("İndirme başarısız: ", _vm.Mesaj);
        Assert.False(dosya.IndiriliyorMu);
        Assert.False(dosya.IndirmeTamamlandi);

        // A link that climbs out of the root with .. must be refused by the server and reported
        // through Mesaj.
        await _vm.KlasoreGit.Execute(new DosyaBilgisi { KlasorMu = true, LinkUrl = "/../dışarı" });

        Assert.StartsWith("Klasör listelenemedi: ", _vm.Mesaj);
        // After both failures, no row may be left in the downloading state.
        Assert.DoesNotContain(_vm.Dosyalar, d => d.IndiriliyorMu);
    }
}
