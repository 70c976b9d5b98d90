// A stand-in for DashScope's image-generation service: it serves only the two calls that
// DashScopeClient makes, and answers every image URL with the same blank placeholder PNG.
using System.Net.Http.Headers;
using System.Text.Json.Nodes;

// A 1x1 white grayscale PNG.
byte[] placeholderPng =
[
    0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0x00, 0x00, 0x00, 0x0D, 0x49, 0x48, 0x44, 0x52,
    0x00, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00, 0x01, 0x08, 0x00, 0x00, 0x00, 0x00, 0x3A, 0x7E, 0x9B,
    0x55, 0x00, 0x00, 0x00, 0x0A, 0x49, 0x44, 0x41, 0x54, 0x78, 0x9C, 0x63, 0xF8, 0x0F, 0x00, 0x01,
    0x01, 0x01, 0x00, 0xB1, 0x38, 0xF6, 0x14, 0x00, 0x00, 0x00, 0x00, 0x49, 0x45, 0x4E, 0x44, 0xAE,
    0x42, 0x60, 0x82
];

var app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/api/v1/services/aigc/multimodal-generation/generation", async (HttpRequest request) =>
{
    // Any non-blank Bearer token passes, unlike DashScope, which rejects unknown keys.
    if (!AuthenticationHeaderValue.TryParse(request.Headers.Authorization, out var authorization)
        || authorization.Scheme != "Bearer"
        || string.IsNullOrWhiteSpace(authorization.Parameter))
    {
        return Results.Unauthorized();
    }

    // Prompt, model and size are ignored here, while DashScope generates from them.
    var body = await request.ReadFromJsonAsync<JsonNode>();
    var imageCount = body?["parameters"]?["n"]?.GetValue<int>() ?? 1;
    var origin = $"{request.Scheme}://{request.Host}";
    var images = Enumerable.Range(1, imageCount).Select(i => new { image = $"{origin}/images/{i}.png" });

    return Results.Json(new
    {
        request_id = Guid.NewGuid().ToString(),
        output = new
        {
            choices = new[]
            {
                new { finish_reason = "stop", message = new { role = "assistant", content = images } }
            }
        }
    });
});

app.MapGet("/images/{name}", (string name) => Results.File(placeholderPng, "image/png"));

app.Run();
