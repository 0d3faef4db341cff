using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using ReactiveUI;
using SOLRETOR.SLC.Client.UI.Models;
using SOLRETOR.SLC.Client.UI.ViewModels;

namespace SOLRETOR.SLC.Client.Tests;

public class MainViewModelTests
{
    [Fact]
    public async Task Geri_sayimda_yeniden_baglan_servis_acilinca_baglanir()
    {
        var dinleyici = new TcpListener(IPAddress.Loopback, 0);
        dinleyici.Start();
        var port = ((IPEndPoint)dinleyici.LocalEndpoint).Port;
        dinleyici.Stop();

        await using var vm = new MainViewModel { PortText = port.ToString() };
        // The notification handlers reach for the WPF dispatcher, absent here, so the connection
        // may drop right after it is made: the states are recorded as they change.
        var durumlar = new ConcurrentQueue<BaglantiDurumu>();
        using var __ = vm.WhenAnyValue(x => x.ServisBaglantiDurumu).Subscribe(durumlar.Enqueue);

        vm.YenidenBaglan.Execute().Subscribe();
        await YerelServisOrtami.Bekle(() => vm.YenidenBaglanmaSayimiAktif, "geri sayım");
        vm.YenidenBaglan.Execute().Subscribe();

        await using var ortam = await YerelServisOrtami.BaslatAsync($"--Kestrel:EndPoints:Htt:Url=http://localhost:{port}");
        await YerelServisOrtami.Bekle(() => durumlar.Contains(BaglantiDurumu.Bagli), "servise bağlanma", TimeSpan.FromSeconds(25));
    }
}
