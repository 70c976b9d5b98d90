/*
 * Record tree for a DashScope reply: a request id, then output choices, each holding a finish
 * reason and a message made of content items.
 */
using System.Text.Json.Serialization;

namespace Galvaza.Shared.ImageAI;

public record DashScopeResponse(
    [property: JsonPropertyName("request_id")] string RequestId,
    [property: JsonPropertyName("output")] ResponseOutput Output);

public record ResponseOutput(
    [property: JsonPropertyName("choices")] List<ResponseChoice> Choices);

public record ResponseChoice(
    [property: JsonPropertyName("finish_reason")] string FinishReason,
    [property: JsonPropertyName("message")] ResponseMessage Message);

public record ResponseMessage(
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("content")] List<ResponseContent> Content);

/// <summary>
/// Both fields are nullable, so a content item may hold an image, text, or neither.
/// </summary>
public record ResponseContent(
    [property: JsonPropertyName("image")] string? Image,
    [property: JsonPropertyName("text")] string? Text);
