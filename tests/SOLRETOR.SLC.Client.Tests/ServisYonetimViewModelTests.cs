/*
 * Tests the service view model against a local service with the seed company already selected, so
 * the list starts with its single Merkez service. AcAsync returns the environment, client and view
 * model, and each test disposes the ones it keeps. The tests cover creating a service, refusing a
 * duplicate name, and selecting a service. A selection is reported through CloseWindow and stored
 * in the service's state.
 */
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using SOLRETOR.SLC.Client.Shared.Protos;
using SOLRETOR.SLC.Client.UI.ViewModels;
using static SOLRETOR.SLC.Client.Tests.YerelServisOrtami;

namespace SOLRETOR.SLC.Client.Tests;

public class ServisYonetimViewModelTests
{
    /// <summary>
    /// The company is selected before the view model is built, so its first load lists that
    /// company's services.
    /// </summary>
    private static async Task<(YerelServisOrtami, ProtoStream.Generated.LisansClientProtoClient, ServisYonetimViewModel)> AcAsync()
    {
        var ortam = await BaslatAsync();
        var istemci = await ortam.BagliIstemciAsync();
        Assert.True((await istemci.FirmaSecAsync(new() { VergiNo = KayitliVergiNo })).Basarili);
        var vm = new ServisYonetimViewModel(istemci);
        await Bekle(() => vm.Servisler.Count == 1, "firmanın servisleri");
        return (ortam, istemci, vm);
    }

    [Fact]
    public async Task Servis_olusturulur_ve_secilir()
    {
        var (ortam, istemci, vm) = await AcAsync();
        await using var _ = ortam;
        using var __ = vm;
        var secilen = new List<ServisBilgisi?>();
        vm.CloseWindow.Subscribe(secilen.Add);

        vm.YeniServisAdi = "   ";
        // A name made only of whitespace keeps the create command disabled.
        Assert.False(await vm.ServisOlustur.CanExecute.FirstAsync());

        vm.YeniServisAdi = "Şube";
        await vm.ServisOlustur.Execute();
        Assert.Equal(["Merkez", "Şube"], vm.Servisler.Select(s => s.ServisAdi));
        // A successful create appends the service and clears the name box.
        Assert.Equal(string.Empty, vm.YeniServisAdi);

        vm.SeciliServis = vm.Servisler.Single(s => s.ServisAdi == "Şube");
        await vm.ServisSec.Execute();

        // CloseWindow carries the selected ServisBilgisi, or null, to the window that opened this
        // one.
        Assert.Equal("Şube", Assert.Single(secilen)?.ServisAdi);
        var durum = await istemci.LocalClientStateAsync(new());
        Assert.Equal("Şube", durum.ServisAdi);
        Assert.Equal(vm.SeciliServis.ServisGuid, durum.ServisGuid);

        // The service reported is the one sent, even when the selection is cleared meanwhile.
        var merkez = vm.Servisler.Single(s => s.ServisAdi == "Merkez");
        vm.SeciliServis = merkez;
        // Execution starts without being awaited and the selection is then cleared. The command
        // must therefore use the service captured when it started, not read SeciliServis later.
        var secim = vm.ServisSec.Execute().ToTask();
        vm.SeciliServis = null;
        await secim;
        Assert.Equal(["Şube", "Merkez"], secilen.Select(s => s?.ServisAdi));
        Assert.Equal(merkez.ServisGuid, (await istemci.LocalClientStateAsync(new())).ServisGuid);
    }

    [Fact]
    public async Task Ayni_adli_servis_reddedilir()
    {
        var (ortam, _, vm) = await AcAsync();
        await using var __ = ortam;
        using var ___ = vm;

        vm.YeniServisAdi = "Merkez";
        await vm.ServisOlustur.Execute();

        Assert.StartsWith("Oluşturulamadı: ", vm.Mesaj);
        // A duplicate name is refused with a message, and the list still holds only Merkez.
        Assert.Single(vm.Servisler);
    }
}
