/*
 * Request generation settings, serialized under the keys enable_sequential, n and size, with size
 * passed as a string.
 */
using System.Text.Json.Serialization;

namespace Galvaza.Shared.ImageAI;

public record RequestParameters(
    [property: JsonPropertyName("enable_sequential")] bool EnableSequential,
    [property: JsonPropertyName("n")] int N,
    [property: JsonPropertyName("size")] string Size);
