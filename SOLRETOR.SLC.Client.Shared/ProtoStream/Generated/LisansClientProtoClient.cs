using System.Net.WebSockets;
using System.Text.Json;
using SOLRETOR.SLC.Client.Shared.Protos;

namespace ProtoStream.Generated;

/// <summary>
/// Client of the local service's WebSocket: one awaited call per request and one event per
/// notification. ConnectAsync may be called again after a failed try or a disconnect; every call
/// opens a fresh socket.
/// </summary>
public sealed class LisansClientProtoClient(AotProtoSerializer serializer) : IAsyncDisposable
{
    /// <summary>
    /// Each successful ConnectAsync replaces this state, and DisposeAsync clears it. Calls and the
    /// receive loop use whichever state was current when they started.
    /// </summary>
    private Baglanti? _baglanti;
    /// <summary>
    /// Request ids are shared across reconnects. Interlocked.Increment makes the first id 1 and
    /// keeps concurrent calls from drawing the same id.
    /// </summary>
    private int _sonIstekId;

    public event Action? Connected;
    public event Action? Disconnected;
    public event Action<LisanslarGuncellendiNotification>? LisanslarGuncellendi;
    public event Action<LisansSunucuBaglantiDurumuDegistiNotification>? LisansSunucuBaglantiDurumuDegisti;
    public event Action<VeritabaniYedekTamamlandiNotification>? VeritabaniYedekTamamlandi;

    /// <summary>
    /// False before the first connect, after DisposeAsync, and once the socket leaves the Open
    /// state.
    /// </summary>
    public bool IsConnected => _baglanti?.Kanal.Socket.State == WebSocketState.Open;

    public async Task ConnectAsync(Uri uri, CancellationToken ct)
    {
        var socket = new ClientWebSocket();
        try
        {
            await socket.ConnectAsync(uri, ct);
        }
        catch
        {
            // If the connect fails, the new socket is disposed and the previous state is left
            // untouched.
            socket.Dispose();
            throw;
        }

        // Nothing reads the socket until StartReceiveLoop runs, so a call made before then waits
        // for its answer.
        _baglanti = new Baglanti(new ProtoSocket(socket, serializer));
        Connected?.Invoke();
    }

    /// <summary>
    /// Reads until the socket ends, completing waiting calls and raising notification events; when
    /// it ends, the calls still waiting fail and Disconnected is raised.
    /// </summary>
    public void StartReceiveLoop()
    {
        // The loop keeps the state it started with, so a later ConnectAsync does not move it to
        // the new socket.
        var baglanti = _baglanti ?? throw new InvalidOperationException("Servise bağlı değil.");
        _ = Task.Run(() => AlmaDongusuAsync(baglanti));
    }

    private async Task AlmaDongusuAsync(Baglanti baglanti)
    {
        // This reason is used when ReceiveAsync ends normally by returning null.
        Exception bitisNedeni = new WebSocketException("Servis bağlantısı kapandı.");
        try
        {
            // An exception thrown by a notification handler or a failed payload read also ends the
            // loop and the connection.
            while (await baglanti.Kanal.ReceiveAsync() is { } zarf)
            {
                // An envelope with an Id answers a call. An answer whose call was already released
                // or cancelled is ignored by Cevapla.
                if (zarf.Id is int id)
                    baglanti.Cevapla(id, zarf);
                else
                    BildirimYayinla(zarf);
            }
        }
        catch (Exception ex)
        {
            bitisNedeni = ex;
        }
        finally
        {
            // Waiting calls are failed and new calls refused before the socket is disposed and
            // Disconnected runs on the pool thread.
            baglanti.Bitir(bitisNedeni);
            baglanti.Kanal.Socket.Dispose();
            Disconnected?.Invoke();
        }
    }

    private void BildirimYayinla(ProtoEnvelope zarf)
    {
        // Unknown method names are ignored.
        switch (zarf.Method)
        {
            case "LisanslarGuncellendi":
                LisanslarGuncellendi?.Invoke(serializer.FromPayload<LisanslarGuncellendiNotification>(zarf.Payload));
                break;
            case "LisansSunucuBaglantiDurumuDegisti":
                LisansSunucuBaglantiDurumuDegisti?.Invoke(serializer.FromPayload<LisansSunucuBaglantiDurumuDegistiNotification>(zarf.Payload));
                break;
            case "VeritabaniYedekTamamlandi":
                VeritabaniYedekTamamlandi?.Invoke(serializer.FromPayload<VeritabaniYedekTamamlandiNotification>(zarf.Payload));
                break;
        }
    }

    private async Task<TResponse> CagirAsync<TRequest, TResponse>(string method, TRequest request, CancellationToken ct)
    {
        var baglanti = _baglanti ?? throw new InvalidOperationException("Servise bağlı değil.");
        var id = Interlocked.Increment(ref _sonIstekId);
        // The call is registered before it sends, so an answer that arrives quickly still finds
        // it. Bekle throws once the loop has ended.
        var cevap = baglanti.Bekle(id);
        try
        {
            await baglanti.Kanal.SendAsync(new ProtoEnvelope { Id = id, Method = method, Payload = serializer.ToPayload(request) }, ct);
            // If the answer is already set, TrySetCanceled has no effect. The registration is
            // removed when the block exits.
            using (ct.Register(() => cevap.TrySetCanceled(ct)))
            {
                var zarf = await cevap.Task;
                // An Error in the reply envelope becomes an InvalidOperationException carrying the
                // service's text.
                if (zarf.Error is not null)
                    throw new InvalidOperationException(zarf.Error);
                return serializer.FromPayload<TResponse>(zarf.Payload);
            }
        }
        finally
        {
            // The entry is removed on every exit (answer, cancel or send failure). After Cevapla
            // has removed it, this does nothing.
            baglanti.Birak(id);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The exchange makes a second DisposeAsync a no-op. Later calls fail as not connected.
        var baglanti = Interlocked.Exchange(ref _baglanti, null);
        if (baglanti is null)
            return;

        try
        {
            // The close handshake is given 2 seconds, and any failure is ignored because the
            // socket is disposed right after. Disposing the socket also ends the receive loop.
            using var zamanAsimi = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await baglanti.Kanal.CloseAsync(zamanAsimi.Token);
        }
        catch
        { }

        baglanti.Kanal.Socket.Dispose();
    }

    /// <summary>
    /// The method name string must match the name the service dispatches on.
    /// </summary>
    public Task<LocalClientStateResponse> LocalClientStateAsync(LocalClientStateRequest request, CancellationToken ct = default)
        => CagirAsync<LocalClientStateRequest, LocalClientStateResponse>("LocalClientState", request, ct);

    public Task<ServisleriListeleResponse> ServisleriListeleAsync(ServisleriListeleRequest request, CancellationToken ct = default)
        => CagirAsync<ServisleriListeleRequest, ServisleriListeleResponse>("ServisleriListele", request, ct);

    public Task<SektorleriListeleResponse> SektorleriListeleAsync(SektorleriListeleRequest request, CancellationToken ct = default)
        => CagirAsync<SektorleriListeleRequest, SektorleriListeleResponse>("SektorleriListele", request, ct);

    public Task<FirmaSorgulaResponse> FirmaSorgulaAsync(FirmaSorgulaRequest request, CancellationToken ct = default)
        => CagirAsync<FirmaSorgulaRequest, FirmaSorgulaResponse>("FirmaSorgula", request, ct);

    public Task<FirmaSecResponse> FirmaSecAsync(FirmaSecRequest request, CancellationToken ct = default)
        => CagirAsync<FirmaSecRequest, FirmaSecResponse>("FirmaSec", request, ct);

    public Task<FirmaKayitResponse> FirmaKayitAsync(FirmaKayitRequest request, CancellationToken ct = default)
        => CagirAsync<FirmaKayitRequest, FirmaKayitResponse>("FirmaKayit", request, ct);

    public Task<ServisOlusturResponse> ServisOlusturAsync(ServisOlusturRequest request, CancellationToken ct = default)
        => CagirAsync<ServisOlusturRequest, ServisOlusturResponse>("ServisOlustur", request, ct);

    public Task<ServisSecResponse> ServisSecAsync(ServisSecRequest request, CancellationToken ct = default)
        => CagirAsync<ServisSecRequest, ServisSecResponse>("ServisSec", request, ct);

    public Task<TerminalAnahtariniGuncelleResponse> TerminalAnahtariniGuncelleAsync(TerminalAnahtariniGuncelleRequest request, CancellationToken ct = default)
        => CagirAsync<TerminalAnahtariniGuncelleRequest, TerminalAnahtariniGuncelleResponse>("TerminalAnahtariniGuncelle", request, ct);

    public Task<TerminalAciklamaGuncelleResponse> TerminalAciklamaGuncelleAsync(TerminalAciklamaGuncelleRequest request, CancellationToken ct = default)
        => CagirAsync<TerminalAciklamaGuncelleRequest, TerminalAciklamaGuncelleResponse>("TerminalAciklamaGuncelle", request, ct);

    public Task<VeritabaniAyarlariniAlResponse> VeritabaniAyarlariniAlAsync(VeritabaniAyarlariniAlRequest request, CancellationToken ct = default)
        => CagirAsync<VeritabaniAyarlariniAlRequest, VeritabaniAyarlariniAlResponse>("VeritabaniAyarlariniAl", request, ct);

    public Task<VeritabaniAyarlariniKaydetResponse> VeritabaniAyarlariniKaydetAsync(VeritabaniAyarlariniKaydetRequest request, CancellationToken ct = default)
        => CagirAsync<VeritabaniAyarlariniKaydetRequest, VeritabaniAyarlariniKaydetResponse>("VeritabaniAyarlariniKaydet", request, ct);

    public Task<VeritabanlariniListeleResponse> VeritabanlariniListeleAsync(VeritabanlariniListeleRequest request, CancellationToken ct = default)
        => CagirAsync<VeritabanlariniListeleRequest, VeritabanlariniListeleResponse>("VeritabanlariniListele", request, ct);

    public Task<VeritabaniYedekleriniListeleResponse> VeritabaniYedekleriniListeleAsync(VeritabaniYedekleriniListeleRequest request, CancellationToken ct = default)
        => CagirAsync<VeritabaniYedekleriniListeleRequest, VeritabaniYedekleriniListeleResponse>("VeritabaniYedekleriniListele", request, ct);

    public Task<VeritabaniYedegiAlResponse> VeritabaniYedegiAlAsync(VeritabaniYedegiAlRequest request, CancellationToken ct = default)
        => CagirAsync<VeritabaniYedegiAlRequest, VeritabaniYedegiAlResponse>("VeritabaniYedegiAl", request, ct);

    /// <summary>
    /// One socket's state. A call registers before it sends and the loop fails every registered
    /// call when it ends, both under one lock, so no call can be left waiting on a dead socket.
    /// </summary>
    private sealed class Baglanti(ProtoSocket kanal)
    {
        private readonly Dictionary<int, TaskCompletionSource<ProtoEnvelope>> _bekleyenler = [];
        /// <summary>
        /// Set once by Bitir. From then on Bekle refuses new calls.
        /// </summary>
        private Exception? _bitisNedeni;

        public ProtoSocket Kanal { get; } = kanal;

        public TaskCompletionSource<ProtoEnvelope> Bekle(int id)
        {
            lock (_bekleyenler)
            {
                if (_bitisNedeni is not null)
                    throw new InvalidOperationException("Servise bağlı değil.", _bitisNedeni);

                // Continuations run asynchronously, so completing a call does not run the caller's
                // code on the receive loop and stall reading.
                var cevap = new TaskCompletionSource<ProtoEnvelope>(TaskCreationOptions.RunContinuationsAsynchronously);
                _bekleyenler[id] = cevap;
                return cevap;
            }
        }

        public void Cevapla(int id, ProtoEnvelope zarf)
        {
            TaskCompletionSource<ProtoEnvelope>? cevap;
            lock (_bekleyenler)
                _bekleyenler.Remove(id, out cevap);
            // The call is completed outside the lock.
            cevap?.TrySetResult(zarf);
        }

        public void Birak(int id)
        {
            lock (_bekleyenler)
                _bekleyenler.Remove(id);
        }

        public void Bitir(Exception neden)
        {
            List<TaskCompletionSource<ProtoEnvelope>> kalanlar;
            lock (_bekleyenler)
            {
                _bitisNedeni = neden;
                // The waiting calls are copied and cleared under the lock, then failed outside it.
                kalanlar = [.. _bekleyenler.Values];
                _bekleyenler.Clear();
            }

            foreach (var cevap in kalanlar)
                cevap.TrySetException(new WebSocketException("Servis bağlantısı koptu.", neden));
        }
    }
}
