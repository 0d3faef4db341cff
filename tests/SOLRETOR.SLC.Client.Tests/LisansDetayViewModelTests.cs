/*
 * Checks that LisansDetayViewModel's two terminal commands update the row in its own Terminaller
 * and the service's stored state, and that each command leads to one LisanslarGuncellendi
 * notification. The client has the seed company and its Merkez service selected before the view
 * model is built.
 */
using System.Reactive.Linq;
using SOLRETOR.SLC.Client.UI.ViewModels;

namespace SOLRETOR.SLC.Client.Tests;

public class LisansDetayViewModelTests
{
    [Fact]
    public async Task Terminal_aciklamasi_ve_anahtari_guncellenir()
    {
        await using var ortam = await YerelServisOrtami.BaslatAsync();
        var istemci = await ortam.ServisSeciliIstemciAsync();
        var guncellendi = 0;
        // The handler runs on the client's receive loop rather than the test's thread, so the
        // count uses Interlocked.
        istemci.LisanslarGuncellendi += _ => Interlocked.Increment(ref guncellendi);
        var lisans = (await istemci.LocalClientStateAsync(new())).Lisanslar[0];
        var vm = new LisansDetayViewModel(lisans, istemci);

        await vm.TerminalAciklamaGuncelleCommand.Execute(("t-1001", "Kasa 9"));
        await vm.TerminalAnahtariniSifirlaCommand.Execute("t-1001");

        var terminal = vm.Terminaller.Single(t => t.Guid == "t-1001");
        Assert.Equal("Kasa 9", terminal.Aciklama);
        Assert.Equal(string.Empty, terminal.TerminalAnahtari);

        var servisteki = (await istemci.LocalClientStateAsync(new())).Lisanslar[0].Terminaller.Single(t => t.Guid == "t-1001");
        Assert.Equal("Kasa 9", servisteki.Aciklama);
        Assert.Equal(string.Empty, servisteki.TerminalAnahtari);
        // Notifications arrive asynchronously, so the test waits for them last; the expected count
        // of two is one per command.
        await YerelServisOrtami.Bekle(() => guncellendi == 2, "LisanslarGuncellendi bildirimleri");
    }
}
