// Plays the caller: generates images for a prompt, then saves them in a folder.
// Usage: dotnet run --project example -- "<prompt>" <output folder> [image count]
using Galvaza.Shared.ImageAI;

if (args.Length < 2)
{
    Console.Error.WriteLine("Usage: Example <prompt> <output folder> [image count]");
    return 1;
}

var apiKey = Environment.GetEnvironmentVariable("DASHSCOPE_API_KEY") ?? "";
var baseUrl = Environment.GetEnvironmentVariable("DASHSCOPE_BASE_URL");
using var httpClient = string.IsNullOrEmpty(baseUrl) ? null : new HttpClient { BaseAddress = new Uri(baseUrl) };
using var client = new DashScopeClient(apiKey, httpClient: httpClient);

var imageUrls = args.Length > 2
    ? await client.GenerateSequentialImagesAsync(args[0], int.Parse(args[2]))
    : await client.GenerateSequentialImagesAsync(args[0]);
foreach (var url in imageUrls)
{
    Console.WriteLine(url);
}

foreach (var path in await client.DownloadImagesAsync(imageUrls, args[1]))
{
    Console.WriteLine(path);
}

return 0;
