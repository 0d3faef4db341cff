// Stand-in for the local Windows service SOLRETOR.SLC.Client and the licence server behind it, so
// that the client can run here: the connected clients and the notifications sent to them.
using System.Collections.Concurrent;
using ProtoStream;

namespace SOLRETOR.SLC.Client.Service;

public class Istemciler(AotProtoSerializer serializer)
{
    private readonly ConcurrentDictionary<ProtoSocket, byte> _bagli = new();

    public void Ekle(ProtoSocket kanal) => _bagli.TryAdd(kanal, 0);

    public void Cikar(ProtoSocket kanal) => _bagli.TryRemove(kanal, out _);

    /// <summary>
    /// Sends a notification to every connected client; a client that can't be reached is skipped.
    /// </summary>
    public async Task YayinlaAsync<T>(string method, T bildirim)
    {
        var zarf = Bildirim(method, bildirim);
        foreach (var kanal in _bagli.Keys)
        {
            try
            {
                await kanal.SendAsync(zarf);
            }
            catch
            { }
        }
    }

    /// <summary>A notification's envelope: its method name and payload, with no id.</summary>
    public ProtoEnvelope Bildirim<T>(string method, T bildirim) =>
        new() { Method = method, Payload = serializer.ToPayload(bildirim) };
}
