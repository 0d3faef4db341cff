using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Threading.Tasks;
using ReactiveUI;
using SOLRETOR.SLC.Client.UI.Models;
using SOLRETOR.SLC.Client.UI.ViewModels;

namespace SOLRETOR.SLC.Client.Tests;

public class MainViewModelTests
{
    /// <summary>A loopback port that nothing listens on.</summary>
    private static int BosPort()
    {
        var dinleyici = new TcpListener(IPAddress.Loopback, 0);
        dinleyici.Start();
        var port = ((IPEndPoint)dinleyici.LocalEndpoint).Port;
        dinleyici.Stop();
        return port;
    }

    [Fact]
    public async Task Geri_sayimda_yeniden_baglan_servis_acilinca_baglanir()
    {
        var port = BosPort();

        await using var vm = new MainViewModel { PortText = port.ToString() };
        // The notification handlers reach for the WPF dispatcher, absent here, so the connection
        // may drop right after it is made: the states are recorded as they change.
        var durumlar = new ConcurrentQueue<BaglantiDurumu>();
        using var __ = vm.WhenAnyValue(x => x.ServisBaglantiDurumu).Subscribe(durumlar.Enqueue);

        vm.YenidenBaglan.Execute().Subscribe();
        await YerelServisOrtami.Bekle(() => vm.YenidenBaglanmaSayimiAktif, "geri sayım");
        vm.YenidenBaglan.Execute().Subscribe();

        await using var ortam = await YerelServisOrtami.BaslatAsync($"--Kestrel:EndPoints:Http:Url=http://localhost:{port}");
        await YerelServisOrtami.Bekle(() => durumlar.Contains(BaglantiDurumu.Bagli), "servise bağlanma", TimeSpan.FromSeconds(25));
        // With the connection dropped, setup's first state request fails, and that is reported.
        await YerelServisOrtami.Bekle(() => vm.StatusMesaj.StartsWith("Durum kontrol hatası: "), "kurulum hatası");
    }

    [Fact]
    public async Task Geri_sayimda_kapatilan_gorunum_modeli_hata_vermez()
    {
        var port = BosPort();

        // The cancelled attempt releases the connection lock after Dispose has returned.
        var vm = new MainViewModel { PortText = port.ToString() };
        var baglanti = vm.YenidenBaglan.Execute().ToTask();
        await YerelServisOrtami.Bekle(() => vm.YenidenBaglanmaSayimiAktif, "geri sayım");
        vm.Dispose();
        await baglanti.WaitAsync(YerelServisOrtami.Sure);
    }
}
