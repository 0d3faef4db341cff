using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace ProtoStream;

/// <summary>
/// Turns messages into JSON and back only through the type information of the given source
/// generated context, so a type the context does not name is refused instead of reflected.
/// </summary>
public sealed class AotProtoSerializer(JsonSerializerContext context)
{
    public JsonElement ToPayload<T>(T message) => JsonSerializer.SerializeToElement(message, TypeInfo<T>());

    public T FromPayload<T>(JsonElement? payload) =>
        payload is { } govde
            ? govde.Deserialize(TypeInfo<T>()) ?? throw new JsonException($"{typeof(T).Name} boş geldi.")
            : throw new JsonException($"{typeof(T).Name} gövdesi yok.");

    public byte[] WriteEnvelope(ProtoEnvelope envelope) =>
        JsonSerializer.SerializeToUtf8Bytes(envelope, ProtoEnvelopeJsonContext.Default.ProtoEnvelope);

    public ProtoEnvelope ReadEnvelope(ReadOnlySpan<byte> utf8Json) =>
        JsonSerializer.Deserialize(utf8Json, ProtoEnvelopeJsonContext.Default.ProtoEnvelope)
            ?? throw new JsonException("Boş mesaj.");

    private JsonTypeInfo<T> TypeInfo<T>() =>
        context.GetTypeInfo(typeof(T)) as JsonTypeInfo<T>
            ?? throw new NotSupportedException($"{typeof(T).Name} serileştirme bağlamında tanımlı değil.");
}
