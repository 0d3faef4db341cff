using System.Net.WebSockets;

namespace ProtoStream;

/// <summary>
/// Reads and writes envelopes on one WebSocket, for the client and the service alike. Sends are
/// serialised, because a WebSocket allows one send at a time while calls and notifications may
/// come from several threads.
/// </summary>
public sealed class ProtoSocket(WebSocket socket, AotProtoSerializer serializer)
{
    private readonly SemaphoreSlim _gonderimKilidi = new(1, 1);

    public WebSocket Socket => socket;

    public async Task SendAsync(ProtoEnvelope envelope, CancellationToken ct = default)
    {
        var veri = serializer.WriteEnvelope(envelope);
        await _gonderimKilidi.WaitAsync(ct);
        try
        {
            await socket.SendAsync(veri, WebSocketMessageType.Text, true, ct);
        }
        finally
        {
            _gonderimKilidi.Release();
        }
    }

    /// <summary>
    /// Returns the next whole message, or null once the other side has sent its close frame.
    /// </summary>
    public async Task<ProtoEnvelope?> ReceiveAsync(CancellationToken ct = default)
    {
        var tampon = new byte[8192];
        using var mesaj = new MemoryStream();
        while (true)
        {
            var sonuc = await socket.ReceiveAsync(tampon.AsMemory(), ct);
            if (sonuc.MessageType == WebSocketMessageType.Close)
                return null;

            mesaj.Write(tampon, 0, sonuc.Count);
            if (sonuc.EndOfMessage)
                return serializer.ReadEnvelope(mesaj.GetBuffer().AsSpan(0, (int)mesaj.Length));
        }
    }

    public async Task CloseAsync(CancellationToken ct = default)
    {
        await _gonderimKilidi.WaitAsync(ct);
        try
        {
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, ct);
        }
        finally
        {
            _gonderimKilidi.Release();
        }
    }
}
