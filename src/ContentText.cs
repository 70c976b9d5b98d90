using System.Text.Json.Serialization;

namespace Galvaza.Shared.ImageAI;

/// <summary>
/// Represents a text content item within the image generation request.
/// </summary>
public record ContentText(
    [property: JsonPropertyName("text")]
    string Text);
