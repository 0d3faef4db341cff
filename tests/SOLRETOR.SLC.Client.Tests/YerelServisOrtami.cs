using Microsoft.AspNetCore.Builder;
using ProtoStream;
using ProtoStream.Generated;
using SOLRETOR.SLC.Client.Service;
using SOLRETOR.SLC.Client.Shared.Serialization;

namespace SOLRETOR.SLC.Client.Tests;

/// <summary>
/// The local-service stand-in hosted in-process on a free loopback port, over a copy of its seed
/// data file, with clients connected as MainViewModel connects them.
/// </summary>
public sealed class YerelServisOrtami : IAsyncDisposable
{
    public static readonly TimeSpan Sure = TimeSpan.FromSeconds(15);

    /// <summary>The seed's registered company and its service.</summary>
    public const string KayitliVergiNo = "1234567890";
    public const string MerkezServisGuid = "3f2a9c5e-8d1b-4c7a-9e60-1b2c3d4e5f60";

    private readonly WebApplication _app;
    private readonly string _veriDosyasi;
    private readonly List<LisansClientProtoClient> _istemciler = [];

    private YerelServisOrtami(WebApplication app, string veriDosyasi)
    {
        _app = app;
        _veriDosyasi = veriDosyasi;
    }

    public int Port => new Uri(_app.Urls.First()).Port;

    public Uri WsUri => new($"ws://127.0.0.1:{Port}/ws/client");

    public static async Task<YerelServisOrtami> BaslatAsync(params string[] ekAyarlar)
    {
        var veriDosyasi = Path.Combine(Path.GetTempPath(), $"veri-{Guid.NewGuid():N}.json");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "veri.json"), veriDosyasi);

        var app = YerelServis.Olustur(
        [
            "--Kestrel:EndPoints:Http:Url=http://127.0.0.1:0",
            $"--VeriDosyasi={veriDosyasi}",
            .. ekAyarlar
        ]);
        await app.StartAsync();
        return new YerelServisOrtami(app, veriDosyasi);
    }

    public static LisansClientProtoClient YeniIstemci() => new(new AotProtoSerializer(LisansClientJsonContext.Default));

    /// <summary>
    /// A connected client whose receive loop runs and which has had the licence-server notification,
    /// so no later notification of that kind reaches a view model made with it.
    /// </summary>
    public async Task<LisansClientProtoClient> BagliIstemciAsync()
    {
        var istemci = YeniIstemci();
        var bagli = new TaskCompletionSource();
        istemci.LisansSunucuBaglantiDurumuDegisti += _ => bagli.TrySetResult();
        await istemci.ConnectAsync(WsUri, CancellationToken.None);
        istemci.StartReceiveLoop();
        await bagli.Task.WaitAsync(Sure);
        _istemciler.Add(istemci);
        return istemci;
    }

    /// <summary>A connected client with the seed company and its service selected.</summary>
    public async Task<LisansClientProtoClient> ServisSeciliIstemciAsync()
    {
        var istemci = await BagliIstemciAsync();
        Assert.True((await istemci.FirmaSecAsync(new() { VergiNo = KayitliVergiNo })).Basarili);
        Assert.True((await istemci.ServisSecAsync(new() { ServisGuid = MerkezServisGuid })).Basarili);
        return istemci;
    }

    public Task DurdurAsync() => _app.StopAsync();

    public async ValueTask DisposeAsync()
    {
        foreach (var istemci in _istemciler)
            await istemci.DisposeAsync();
        await _app.StopAsync();
        await _app.DisposeAsync();
        File.Delete(_veriDosyasi);
    }

    /// <summary>Waits until the condition holds, as the view models load in the background.</summary>
    public static async Task Bekle(Func<bool> kosul, string ne, TimeSpan? sure = null)
    {
        var bitis = DateTime.UtcNow + (sure ?? Sure);
        while (!kosul())
        {
            if (DateTime.UtcNow > bitis)
                Assert.Fail($"Beklenen olmadı: {ne}");
            await Task.Delay(20);
        }
    }
}
