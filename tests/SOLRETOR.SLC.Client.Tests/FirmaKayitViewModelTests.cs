/*
 * Tests the company registration view model against a local service from YerelServisOrtami, which
 * each test starts over its own copy of the seed data, so one test's saves don't reach another.
 * AcAsync waits until the sector and province lists have loaded. Setting VergiNo starts a
 * background lookup. An unknown number switches the form to a new, editable record, and the seed's
 * registered number fills the fields read-only. Kaydet returns whether the save succeeded, and the
 * result is read back from the service with LocalClientStateAsync.
 */
using System.Reactive.Linq;
using SOLRETOR.SLC.Client.UI.ViewModels;
using static SOLRETOR.SLC.Client.Tests.YerelServisOrtami;

namespace SOLRETOR.SLC.Client.Tests;

public class FirmaKayitViewModelTests
{
    /// <summary>
    /// The view model takes the port as text, as the window supplies it.
    /// </summary>
    private static async Task<FirmaKayitViewModel> AcAsync(YerelServisOrtami ortam, ProtoStream.Generated.LisansClientProtoClient istemci)
    {
        var vm = new FirmaKayitViewModel(istemci, ortam.Port.ToString());
        await Bekle(() => !vm.VerilerYukleniyor, "sektör ve il listeleri");
        return vm;
    }

    /// <summary>
    /// Fills every required field except VergiNo, Il and the district, which each test sets for its
    /// own case.
    /// </summary>
    private static void YeniFirmaBilgileriniDoldur(FirmaKayitViewModel vm)
    {
        vm.Unvan = "Yeni Gıda Ltd.";
        vm.VergiDairesi = "Kadıköy";
        vm.Yetkili = "Ali Demir";
        vm.Gsm = "05550001122";
        vm.Eposta = "ali@yeni.example";
        vm.SektorId = 2;
        vm.Adres = "Moda Cad. 5";
    }

    [Fact]
    public async Task Yeni_firma_il_ilce_secilip_kaydedilir()
    {
        await using var ortam = await BaslatAsync();
        var istemci = await ortam.BagliIstemciAsync();
        using var vm = await AcAsync(ortam, istemci);
        var kapat = new List<bool>();
        // CloseWindow emits true after a successful save; collecting the values shows it fired
        // exactly once.
        vm.CloseWindow.Subscribe(kapat.Add);

        Assert.Equal(3, vm.Sektorler.Count);
        Assert.Equal(["Ankara", "İstanbul", "İzmir"], vm.Iller.Select(i => i.Ad));

        vm.VergiNo = "9876543210";
        // The lookup runs in the background, so the test waits for the new-record message before
        // checking the mode flags.
        await Bekle(() => vm.Mesaj == "Yeni firma kaydı yapılacak.", "yeni kayıt");
        Assert.True(vm.YeniKayit);
        Assert.True(vm.AlanlarDuzenlenebilir);

        vm.Il = "İstanbul";
        // Setting Il loads that province's districts asynchronously; the seed has two for
        // İstanbul.
        await Bekle(() => vm.Ilceler.Count == 2, "İstanbul'un ilçeleri");
        vm.SeciliIlceId = vm.Ilceler.Single(i => i.Ad == "Kadıköy").Id;
        YeniFirmaBilgileriniDoldur(vm);

        Assert.True(await vm.Kaydet.Execute());
        Assert.Equal([true], kapat);

        var durum = await istemci.LocalClientStateAsync(new());
        Assert.Equal("9876543210", durum.Firma?.VergiNo);
        Assert.Equal("Yeni Gıda Ltd.", durum.Firma?.Unvan);
        Assert.Equal("İstanbul", durum.Firma?.Il);
        // Saving a company selects no service, so ServisGuid stays empty.
        Assert.Equal(string.Empty, durum.ServisGuid);
    }

    [Fact]
    public async Task Kayitli_vergi_no_alanlari_salt_okunur_doldurur_ve_firmayi_secer()
    {
        await using var ortam = await BaslatAsync();
        var istemci = await ortam.BagliIstemciAsync();
        using var vm = await AcAsync(ortam, istemci);

        vm.VergiNo = KayitliVergiNo;
        // Both conditions are awaited because the district is selected only after the province's
        // districts have loaded; 601 comes from the seed.
        await Bekle(() => vm.FirmaMevcut && vm.SeciliIlceId == 601, "kayıtlı firma");

        Assert.Equal("Örnek Ticaret A.Ş.", vm.Unvan);
        Assert.Equal("Ankara", vm.Il);
        Assert.Contains(vm.Ilceler, i => i.Id == 601);
        Assert.True(vm.AlanlarSaltOkunur);
        Assert.False(vm.AlanlarDuzenlenebilir);

        // Saving with a registered company succeeds even though its fields are read-only, and it
        // makes that company the selected one.
        Assert.True(await vm.Kaydet.Execute());
        Assert.Equal(KayitliVergiNo, (await istemci.LocalClientStateAsync(new())).Firma?.VergiNo);

        // An unregistered number then empties the found company's fields for a new record.
        vm.VergiNo = "9876543210";
        await Bekle(() => vm.Mesaj == "Yeni firma kaydı yapılacak.", "yeni kayıt");
        Assert.Equal(string.Empty, vm.Unvan);
        Assert.Equal(string.Empty, vm.Il);
        Assert.Equal(0, vm.SeciliIlceId);
        Assert.True(vm.AlanlarDuzenlenebilir);
    }

    [Fact]
    public async Task Eksik_alanlar_isaretlenir_ve_kaydedilmez()
    {
        await using var ortam = await BaslatAsync();
        var istemci = await ortam.BagliIstemciAsync();
        using var vm = await AcAsync(ortam, istemci);
        // Only Tel is filled, so every required field should be marked.
        vm.Tel = "02120000000";

        Assert.False(await vm.Kaydet.Execute());

        Assert.Equal("Lütfen gerekli alanları doldurun.", vm.Mesaj);
        Assert.True(vm.HasErrorVergiNo && vm.HasErrorUnvan && vm.HasErrorVergiDairesi && vm.HasErrorYetkili
            && vm.HasErrorGsm && vm.HasErrorEposta && vm.HasErrorIl && vm.HasErrorIlce && vm.HasErrorAdres);
        // SektorId is left unset here, yet it isn't marked.
        Assert.False(vm.HasErrorSektorId);
        // A refused save sends nothing, so the service still has no company.
        Assert.Null((await istemci.LocalClientStateAsync(new())).Firma);

        // Editing a field clears its mark.
        vm.Unvan = "A";
        Assert.False(vm.HasErrorUnvan);
    }

    [Fact]
    public async Task Servisin_reddettigi_kayit_mesajla_gosterilir()
    {
        await using var ortam = await BaslatAsync();
        var istemci = await ortam.BagliIstemciAsync();
        using var vm = await AcAsync(ortam, istemci);
        vm.VergiNo = "5555555555";
        await Bekle(() => vm.Mesaj == "Yeni firma kaydı yapılacak.", "yeni kayıt");
        YeniFirmaBilgileriniDoldur(vm);
        // The province and district id are absent from the seed. Local checks pass because every
        // field is filled, so the refusal comes from the service and nothing is stored.
        vm.Il = "Hiçbiri";
        vm.SeciliIlceId = 9999;

        Assert.False(await vm.Kaydet.Execute());

        Assert.StartsWith("Kayıt başarısız: ", vm.Mesaj);
        Assert.Null((await istemci.LocalClientStateAsync(new())).Firma);
    }
}
