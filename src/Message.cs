/*
 * A chat message, serialized as a role plus a list of ContentText items.
 */
using System.Text.Json.Serialization;

namespace Galvaza.Shared.ImageAI;

public record Message(
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("content")] List<ContentText> Content);
