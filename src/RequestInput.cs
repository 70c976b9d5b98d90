/*
 * Wraps the request's message list under the JSON key messages.
 */
using System.Text.Json.Serialization;

namespace Galvaza.Shared.ImageAI;

public record RequestInput(
    [property: JsonPropertyName("messages")] List<Message> Messages);
