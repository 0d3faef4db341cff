using System.Text.Json;
using System.Text.Json.Serialization;

namespace ProtoStream;

/// <summary>
/// One WebSocket text message. A request carries Id, Method and Payload; its answer carries the
/// same Id with either Payload or Error; a notification carries Method and Payload without Id.
/// Method is the call's name without "Async", or the notification's name without "Notification".
/// </summary>
public sealed class ProtoEnvelope
{
    public int? Id { get; set; }
    public string? Method { get; set; }
    public JsonElement? Payload { get; set; }
    public string? Error { get; set; }
}

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(ProtoEnvelope))]
internal partial class ProtoEnvelopeJsonContext : JsonSerializerContext
{
}
