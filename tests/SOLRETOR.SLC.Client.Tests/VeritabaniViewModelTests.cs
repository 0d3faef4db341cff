/*
 * Runs against a real PostgreSQL server whose host, user, password and sample database come from
 * environment variables, with fallbacks when they are unset. AyarlariKaydetAsync gives a new view
 * model the client and then saves the connection settings through it. The tests check that saved
 * settings are loaded by a second view model, that a wrong password is neither accepted nor
 * stored, and that backups run in the background. A backup's completion reaches the view model
 * through the client notification wired up in the test.
 */
using System.Reactive.Linq;
using ReactiveUI;
using SOLRETOR.SLC.Client.UI.Models;
using SOLRETOR.SLC.Client.UI.ViewModels;
using static SOLRETOR.SLC.Client.Tests.YerelServisOrtami;

namespace SOLRETOR.SLC.Client.Tests;

/// <summary>
/// Against the PostgreSQL server that .ci/run starts, with the role and sample database it creates.
/// </summary>
public class VeritabaniViewModelTests
{
    /// <summary>
    /// An unset variable falls back to the default; a variable set to an empty string is used as it
    /// is.
    /// </summary>
    private static string Ayar(string ad, string varsayilan) => Environment.GetEnvironmentVariable(ad) ?? varsayilan;

    private static readonly string Sunucu = Ayar("SLC_PG_SUNUCU", "localhost");
    private static readonly string Kullanici = Ayar("SLC_PG_KULLANICI", "slc_test");
    private static readonly string Parola = Ayar("SLC_PG_PAROLA", "slc_test_parola");
    private static readonly string OrnekVeritabani = Ayar("SLC_PG_VERITABANI", "slc_ornek");

    /// <summary>
    /// ClientAyarlaAsync runs first so that the view model has a client when AyarlariKaydet
    /// executes.
    /// </summary>
    private static async Task<VeritabaniViewModel> AyarlariKaydetAsync(ProtoStream.Generated.LisansClientProtoClient istemci, string parola)
    {
        var vm = new VeritabaniViewModel();
        await vm.ClientAyarlaAsync(istemci);
        vm.SunucuAdi = Sunucu;
        vm.KullaniciAdi = Kullanici;
        vm.Parola = parola;
        await vm.AyarlariKaydet.Execute();
        return vm;
    }

    [Fact]
    public async Task Ayarlar_kaydedilir_veritabanlari_listelenir()
    {
        await using var ortam = await BaslatAsync();
        var istemci = await ortam.BagliIstemciAsync();

        var vm = await AyarlariKaydetAsync(istemci, Parola);

        // HataMesaji is passed as the failure text, so a failed assertion shows the server's
        // error.
        Assert.True(vm.AyarlarKayitli, vm.HataMesaji);
        Assert.True(vm.Veritabanlari.Single(v => v.Ad == OrnekVeritabani).BoyutByte > 0);

        // A second view model on the same client reads the stored settings and database list back
        // from the service.
        var yeni = new VeritabaniViewModel();
        await yeni.ClientAyarlaAsync(istemci);
        Assert.True(yeni.AyarlarKayitli);
        Assert.Equal(Sunucu, yeni.SunucuAdi);
        Assert.Equal(Kullanici, yeni.KullaniciAdi);
        Assert.Contains(yeni.Veritabanlari, v => v.Ad == OrnekVeritabani);
    }

    [Fact]
    public async Task Yanlis_parola_kaydedilmez()
    {
        await using var ortam = await BaslatAsync();
        var istemci = await ortam.BagliIstemciAsync();

        var vm = await AyarlariKaydetAsync(istemci, "yanlis-parola");

        Assert.False(vm.AyarlarKayitli);
        Assert.StartsWith("Bağlantı kurulamadı: ", vm.HataMesaji);
        // The refusal is checked on the service side as well as in the view model.
        Assert.False((await istemci.VeritabaniAyarlariniAlAsync(new())).Kayitli);
    }

    [Fact]
    public async Task Yedek_arka_planda_alinir_ve_listelenir()
    {
        var yedekKlasoru = Directory.CreateTempSubdirectory("slc-yedek-").FullName;
        try
        {
            await using var ortam = await BaslatAsync($"--YedekKlasoru={yedekKlasoru}");
            var istemci = await ortam.BagliIstemciAsync();
            var vm = await AyarlariKaydetAsync(istemci, Parola);
            // MainViewModel hands the notification to the view model the same way.
            istemci.VeritabaniYedekTamamlandi += vm.YedekTamamlandi;

            // A database the server doesn't have is refused at once and its row is freed.
            var olmayan = new VeritabaniSatiri { Ad = "olmayan_veritabani" };
            // This row isn't in Veritabanlari, so the request is refused at once and the row's
            // busy flag is cleared.
            await vm.YedekAl.Execute(olmayan);
            Assert.False(olmayan.YedekAliniyor);
            Assert.StartsWith("Yedekleme başlatılamadı: ", vm.HataMesaji);

            var satir = vm.Veritabanlari.Single(v => v.Ad == OrnekVeritabani);
            vm.SeciliVeritabani = satir;

            // Execute returns once the backup has started. The finished state comes later through
            // the YedekTamamlandi notification, hence the waits on YedekAliniyor and on the backup
            // list.
            await vm.YedekAl.Execute(satir);
            await Bekle(() => !satir.YedekAliniyor, "yedeğin bitmesi");
            await Bekle(() => vm.Yedekler.Count == 1, "yedek listesi");
            var yedek = vm.Yedekler[0];
            Assert.True(yedek.DosyaMevcut, vm.HataMesaji);
            // The file name is the database name, an underscore, eight digits, an underscore, six
            // digits and .sql.
            Assert.Matches($@"^{OrnekVeritabani}_\d{{8}}_\d{{6}}\.sql$", yedek.DosyaAdi);
            Assert.Equal(yedekKlasoru, Path.GetDirectoryName(yedek.DosyaYolu));
            Assert.Equal(new FileInfo(yedek.DosyaYolu).Length, yedek.BoyutByte);
            // The dump holds a table from the sample database, so it is a real dump of that
            // database.
            Assert.Contains("CREATE TABLE public.musteri", File.ReadAllText(yedek.DosyaYolu));
            Assert.NotNull(vm.Veritabanlari.Single(v => v.Ad == OrnekVeritabani).SonYedekTarihi);

            // Selecting another database before the first one's backups arrive shows only its own.
            var baskaListe = false;
            // Flags any backup list whose file names don't start with the currently selected
            // database's name plus an underscore; |= keeps the flag set once raised.
            using (vm.WhenAnyValue(x => x.Yedekler).Subscribe(l => baskaListe |= l.Any(y => !y.DosyaAdi.StartsWith(vm.SeciliVeritabani?.Ad + "_"))))
            {
                // Selecting the database again starts a backup load, and switching away at once
                // means that load's late result must not replace the new selection's list.
                vm.SeciliVeritabani = vm.Veritabanlari.Single(v => v.Ad == OrnekVeritabani);
                vm.SeciliVeritabani = vm.Veritabanlari.Single(v => v.Ad == "postgres");
                // The postgres database has no backups in this folder, so an empty list means the
                // switch took effect, and the refresh then reloads for it only.
                await Bekle(() => vm.Yedekler.Count == 0, "diğer veritabanının yedekleri");
                await vm.YedekleriYenile.Execute();
            }
            Assert.False(baskaListe);
        }
        finally
        {
            // Runs after ortam has been disposed at the end of the try block, and removes the
            // folder even when an assertion failed.
            Directory.Delete(yedekKlasoru, true);
        }
    }
}
