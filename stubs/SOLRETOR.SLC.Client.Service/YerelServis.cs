// Stand-in for the local Windows service SOLRETOR.SLC.Client and the licence server behind it, so
// that the client can run here: the WebSocket endpoint /ws/client and the province API.
using System.Net.WebSockets;
using System.Text.Json;
using ProtoStream;
using SOLRETOR.SLC.Client.Shared.Protos;
using SOLRETOR.SLC.Client.Shared.Serialization;

namespace SOLRETOR.SLC.Client.Service;

public static class YerelServis
{
    /// <summary>
    /// Builds the stand-in from command-line arguments: Program runs it, tests host it in-process.
    /// Settings: Kestrel:EndPoints:Http:Url (the port the client reads from the same key),
    /// VeriDosyasi (the data file) and YedekKlasoru (the backup folder), relative to the program's
    /// folder.
    /// </summary>
    public static WebApplication Olustur(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });

        var serializer = new AotProtoSerializer(LisansClientJsonContext.Default);
        var depo = new VeriDeposu(Path.Combine(AppContext.BaseDirectory, builder.Configuration["VeriDosyasi"] ?? "veri.json"));
        var istemciler = new Istemciler(serializer);
        var islemler = new IstemciIslemleri(depo, istemciler);
        var veritabani = new VeritabaniIslemleri(depo, istemciler,
            Path.Combine(AppContext.BaseDirectory, builder.Configuration["YedekKlasoru"] ?? "yedekler"));

        var tablo = new IslemTablosu(serializer);
        tablo.Ekle<LocalClientStateRequest, LocalClientStateResponse>("LocalClientState", islemler.LocalClientState);
        tablo.Ekle<SektorleriListeleRequest, SektorleriListeleResponse>("SektorleriListele", islemler.SektorleriListele);
        tablo.Ekle<ServisleriListeleRequest, ServisleriListeleResponse>("ServisleriListele", islemler.ServisleriListele);
        tablo.Ekle<FirmaSorgulaRequest, FirmaSorgulaResponse>("FirmaSorgula", islemler.FirmaSorgula);
        tablo.Ekle<FirmaKayitRequest, FirmaKayitResponse>("FirmaKayit", islemler.FirmaKayit);
        tablo.Ekle<FirmaSecRequest, FirmaSecResponse>("FirmaSec", islemler.FirmaSec);
        tablo.Ekle<ServisOlusturRequest, ServisOlusturResponse>("ServisOlustur", islemler.ServisOlustur);
        tablo.Ekle<ServisSecRequest, ServisSecResponse>("ServisSec", islemler.ServisSec);
        tablo.Ekle<TerminalAnahtariniGuncelleRequest, TerminalAnahtariniGuncelleResponse>("TerminalAnahtariniGuncelle", islemler.TerminalAnahtariniGuncelle);
        tablo.Ekle<TerminalAciklamaGuncelleRequest, TerminalAciklamaGuncelleResponse>("TerminalAciklamaGuncelle", islemler.TerminalAciklamaGuncelle);
        tablo.Ekle<VeritabaniAyarlariniAlRequest, VeritabaniAyarlariniAlResponse>("VeritabaniAyarlariniAl", veritabani.VeritabaniAyarlariniAl);
        tablo.Ekle<VeritabaniAyarlariniKaydetRequest, VeritabaniAyarlariniKaydetResponse>("VeritabaniAyarlariniKaydet", veritabani.VeritabaniAyarlariniKaydet);
        tablo.Ekle<VeritabanlariniListeleRequest, VeritabanlariniListeleResponse>("VeritabanlariniListele", veritabani.VeritabanlariniListele);
        tablo.Ekle<VeritabaniYedekleriniListeleRequest, VeritabaniYedekleriniListeleResponse>("VeritabaniYedekleriniListele", veritabani.VeritabaniYedekleriniListele);
        tablo.Ekle<VeritabaniYedegiAlRequest, VeritabaniYedegiAlResponse>("VeritabaniYedegiAl", veritabani.VeritabaniYedegiAl);

        var app = builder.Build();
        app.UseWebSockets();

        app.MapGet("/api/iller", islemler.IlleriListele);
        app.MapGet("/api/iller/{id:int}/ilceler", (int id) =>
            islemler.IlceleriListele(id) is { } ilceler ? Results.Ok(ilceler) : Results.NotFound());

        var durdurma = app.Lifetime.ApplicationStopping;
        app.Map("/ws/client", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }

            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var kanal = new ProtoSocket(socket, serializer);
            istemciler.Ekle(kanal);
            try
            {
                // The licence server counts as reachable here; the client opens registration and
                // service selection only after this notification.
                await kanal.SendAsync(istemciler.Bildirim("LisansSunucuBaglantiDurumuDegisti",
                    new LisansSunucuBaglantiDurumuDegistiNotification { Bagli = true }), durdurma);

                while (await kanal.ReceiveAsync(durdurma) is { } istek)
                    await kanal.SendAsync(await tablo.CevaplaAsync(istek), durdurma);

                await kanal.CloseAsync(durdurma);
            }
            catch (Exception ex) when (ex is OperationCanceledException or WebSocketException)
            {
                // The client went away, or the stand-in is stopping and drops the connection.
            }
            finally
            {
                istemciler.Cikar(kanal);
            }
        });

        return app;
    }
}

/// <summary>
/// Maps each call's method name to its handler; an unknown method or a failing handler gets an
/// error answer with the same id.
/// </summary>
public class IslemTablosu(AotProtoSerializer serializer)
{
    private readonly Dictionary<string, Func<JsonElement?, Task<JsonElement>>> _islemler = [];

    public void Ekle<TRequest, TResponse>(string method, Func<TRequest, Task<TResponse>> islem) =>
        _islemler[method] = async govde => serializer.ToPayload(await islem(serializer.FromPayload<TRequest>(govde)));

    public void Ekle<TRequest, TResponse>(string method, Func<TRequest, TResponse> islem) =>
        Ekle<TRequest, TResponse>(method, istek => Task.FromResult(islem(istek)));

    public async Task<ProtoEnvelope> CevaplaAsync(ProtoEnvelope istek)
    {
        if (istek.Method is null || !_islemler.TryGetValue(istek.Method, out var islem))
            return new ProtoEnvelope { Id = istek.Id, Error = $"Bilinmeyen metot: {istek.Method}" };

        try
        {
            return new ProtoEnvelope { Id = istek.Id, Payload = await islem(istek.Payload) };
        }
        catch (Exception ex)
        {
            return new ProtoEnvelope { Id = istek.Id, Error = ex.Message };
        }
    }
}
