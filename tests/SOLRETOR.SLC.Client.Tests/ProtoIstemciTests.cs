/*
 * Exercises the raw client's lifecycle against a local service. A call made before connecting
 * throws InvalidOperationException, and a failed connect leaves the client able to connect again.
 * A successful connect raises Connected once, and the licence-server notification arrives after
 * StartReceiveLoop. Stopping the service raises Disconnected, after which calls throw again.
 */
using System.Net.WebSockets;

namespace SOLRETOR.SLC.Client.Tests;

public class ProtoIstemciTests
{
    [Fact]
    public async Task Baglanir_bildirimi_alir_servis_durunca_koptu_der()
    {
        await using var ortam = await YerelServisOrtami.BaslatAsync();
        var istemci = YerelServisOrtami.YeniIstemci();
        var baglandi = 0;
        var lisansSunucusu = new TaskCompletionSource<bool>();
        var koptu = new TaskCompletionSource();
        istemci.Connected += () => baglandi++;
        istemci.LisansSunucuBaglantiDurumuDegisti += b => lisansSunucusu.TrySetResult(b.Bagli);
        istemci.Disconnected += () => koptu.TrySetResult();

        // Not connected yet: a call throws, and a failed try leaves the client ready for another.
        await Assert.ThrowsAsync<InvalidOperationException>(() => istemci.SektorleriListeleAsync(new()));
        // Connecting to loopback port 1 is expected to fail with a WebSocketException, and the
        // successful connect below shows the failure left the client usable.
        await Assert.ThrowsAnyAsync<WebSocketException>(() =>
            istemci.ConnectAsync(new Uri("ws://127.0.0.1:1/ws/client"), CancellationToken.None));

        await istemci.ConnectAsync(ortam.WsUri, CancellationToken.None);
        // Notifications and replies are read only by the receive loop, so it must start before the
        // calls and events below.
        istemci.StartReceiveLoop();

        Assert.Equal(1, baglandi);
        Assert.True(istemci.IsConnected);
        Assert.True(await lisansSunucusu.Task.WaitAsync(YerelServisOrtami.Sure));
        Assert.Equal(3, (await istemci.SektorleriListeleAsync(new())).Sektorler.Count);

        // This stops the host without disposing it; disposal still happens when ortam goes out of
        // scope.
        await ortam.DurdurAsync();
        await koptu.Task.WaitAsync(YerelServisOrtami.Sure);

        Assert.False(istemci.IsConnected);
        await Assert.ThrowsAsync<InvalidOperationException>(() => istemci.SektorleriListeleAsync(new()));
        await istemci.DisposeAsync();
    }
}
