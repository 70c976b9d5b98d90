using System.Text.Json.Serialization;

namespace Galvaza.Shared.ImageAI;

/// <summary>
/// Represents a request to generate images using the DashScope API.
/// </summary>
public record DashScopeRequest(
    [property: JsonPropertyName("model")]
    string Model,
    [property: JsonPropertyName("input")]
    RequestInput Input,
    [property: JsonPropertyName("parameters")]
    RequestParameters Parameters);
