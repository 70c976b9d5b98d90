using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading.RateLimiting;

namespace Galvaza.Shared.ImageAI;

/// <summary>
/// Rate-limited client for interacting with the Alibaba DashScope Image Generation API.
/// </summary>
public sealed class DashScopeClient : IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly bool _ownsHttpClient;
    private readonly RateLimiter _rateLimiter;
    private readonly AuthenticationHeaderValue _authorization;

    /// <summary>
    /// Initializes a new instance of the <see cref="DashScopeClient"/> class.
    /// </summary>
    /// <param name="apiKey">The Alibaba DashScope API key for authorization.</param>
    /// <param name="permitLimit">The maximum number of requests allowed in the configured rate window.</param>
    /// <param name="windowSeconds">The duration of the rate limit window, in seconds.</param>
    /// <param name="httpClient">An optional HttpClient instance to utilize for API requests. If omitted, a new client is created and managed internally.</param>
    public DashScopeClient(string apiKey, int permitLimit = 10, int windowSeconds = 60, HttpClient? httpClient = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(apiKey);

        if (httpClient is null)
        {
            _httpClient = new HttpClient();
            _ownsHttpClient = true;
        }
        else
        {
            _httpClient = httpClient;
            _ownsHttpClient = false;
        }

        // The default address is applied only when the supplied client has none, so a caller's own
        // BaseAddress is kept; the relative endpoint path in the POST depends on it.
        _httpClient.BaseAddress ??= new Uri("https://dashscope-intl.aliyuncs.com/");
        // The key goes only on the generation request, so neither a shared client's other requests
        // nor the image downloads from other hosts carry it.
        _authorization = new AuthenticationHeaderValue("Bearer", apiKey);

        // Up to permitLimit requests pass per window; up to 100 further callers wait in arrival
        // order, and beyond that a lease comes back unacquired. For example, 10 per 60 seconds
        // lets the eleventh call wait up to a minute.
        _rateLimiter = new FixedWindowRateLimiter(new FixedWindowRateLimiterOptions
        {
            PermitLimit = permitLimit,
            Window = TimeSpan.FromSeconds(windowSeconds),
            QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
            QueueLimit = 100
        });
    }

    /// <summary>
    /// Releases the resources used by this <see cref="DashScopeClient"/> instance.
    /// </summary>
    public void Dispose()
    {
        // A client passed in by the caller is left open, since its lifetime belongs to the caller.
        if (_ownsHttpClient)
        {
            _httpClient.Dispose();
        }

        _rateLimiter.Dispose();
    }

    /// <summary>
    /// Generates sequential images using the <c>wan2.7-image-pro</c> model.
    /// </summary>
    /// <param name="prompt">The image generation prompt.</param>
    /// <param name="imageCount">The requested number of images to generate sequentially.</param>
    /// <param name="resolution">The image generation baseline resolution (for example, <c>2K</c>).</param>
    /// <param name="enableSequential">Indicates whether to enable sequential generation mode.</param>
    /// <param name="cancellationToken">A cancellation token to stop execution.</param>
    /// <returns>An asynchronous operation representing a list of image URLs.</returns>
    public async Task<IReadOnlyList<string>> GenerateSequentialImagesAsync(
        string prompt,
        int imageCount = 4,
        string resolution = "2K",
        bool enableSequential = true,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(prompt);

        using var lease = await _rateLimiter.AcquireAsync(permitCount: 1, cancellationToken);
        // A rejected lease is reported as an exception rather than a silent skip, so callers can
        // tell throttling apart from an empty result.
        if (!lease.IsAcquired)
        {
            throw new InvalidOperationException("Rate limit permit could not be acquired and queue was exceeded.");
        }

        var request = new DashScopeRequest(
            Model: "wan2.7-image-pro",
            Input: new RequestInput(
                Messages:
                [
                    new Message(
                        Role: "user",
                        Content: [new ContentText(prompt)])
                ]),
            Parameters: new RequestParameters(
                EnableSequential: enableSequential,
                N: imageCount,
                Size: resolution));

        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, "api/v1/services/aigc/multimodal-generation/generation")
        {
            Content = JsonContent.Create(request)
        };
        httpRequest.Headers.Authorization = _authorization;
        using var response = await _httpClient.SendAsync(httpRequest, cancellationToken);

        response.EnsureSuccessStatusCode();

        var responseData = await response.Content.ReadFromJsonAsync<DashScopeResponse>(cancellationToken);
        var choices = responseData?.Output?.Choices;
        if (choices is null || choices.Count == 0)
        {
            // An empty or missing choice list yields an empty result instead of an error.
            return Array.Empty<string>();
        }

        var imageUrls = new List<string>();
        foreach (var choice in choices)
        {
            foreach (var contentItem in choice.Message.Content)
            {
                // Content items without an image, such as text parts, are skipped.
                if (!string.IsNullOrWhiteSpace(contentItem.Image))
                {
                    imageUrls.Add(contentItem.Image);
                }
            }
        }

        return imageUrls.AsReadOnly();
    }

    /// <summary>
    /// Downloads image files from provided URLs concurrently and saves them to the target folder.
    /// </summary>
    /// <param name="imageUrls">A sequence of image content URLs.</param>
    /// <param name="outputFolder">The destination folder.</param>
    /// <param name="filePrefix">The output file prefix. Defaults to <c>image</c>.</param>
    /// <param name="cancellationToken">A cancellation token to stop execution.</param>
    /// <returns>An asynchronous operation representing a list of saved file paths.</returns>
    public async Task<IReadOnlyList<string>> DownloadImagesAsync(
        IEnumerable<string> imageUrls,
        string outputFolder,
        string filePrefix = "image",
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(imageUrls);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputFolder);

        Directory.CreateDirectory(outputFolder);

        // Select runs the lambda once per URL at this point, so all downloads start together and
        // run concurrently; the index is the position in the input sequence, making the numbering
        // follow URL order, not completion order.
        var downloadTasks = imageUrls.Select(async (url, index) =>
        {
            // A URL that is not absolute throws here, failing that download.
            var uri = new Uri(url);
            var extension = Path.GetExtension(uri.AbsolutePath);
            if (string.IsNullOrWhiteSpace(extension))
            {
                extension = ".png";
            }

            // Numbering starts at 1, e.g. the third URL with a ".jpg" path becomes "image_3.jpg".
            var fileName = $"{filePrefix}_{index + 1}{extension}";
            var filePath = Path.Combine(outputFolder, fileName);

            // Reading headers first lets the body stream straight to disk instead of buffering the
            // whole image in memory.
            using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();

            // File.Create overwrites an existing file with the same name.
            await using var streamToSave = File.Create(filePath);
            await response.Content.CopyToAsync(streamToSave, cancellationToken);
            return filePath;
        });

        // WhenAll waits for every download and rethrows if any fails, so one bad URL fails the
        // whole call even though other files may already be written to disk.
        var paths = await Task.WhenAll(downloadTasks);
        return paths.AsReadOnly();
    }
}
