/*
 * Exercises DashScopeClient's two jobs, generating image URLs and downloading them, through a
 * handler that logs each request with its body and answers with a canned response, so no network
 * is used. Each test builds a client with a fixed key and a base address ending in a slash, then
 * checks the outgoing requests, the returned list or the exception. The generation tests cover
 * reply parsing, an error status, a blank prompt and waiting on the permit limit. The download
 * tests cover file naming and contents, the absence of an Authorization header and failure on a
 * 404.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Galvaza.Shared.ImageAI.Tests;

/// <summary>
/// Runs both jobs of <see cref="DashScopeClient"/> over an HttpClient whose handler records each
/// request and answers as the test says.
/// </summary>
public class DashScopeClientTests
{
    /// <summary>
    /// This is the smallest reply that parses: its choices array is empty, so generation returns an
    /// empty list without needing a real payload.
    /// </summary>
    private const string EmptyReply = """{"request_id":"r","output":{"choices":[]}}""";

    /// <summary>
    /// The body is read into a string at send time so tests can parse it after the call returns.
    /// The lock keeps the list consistent if several requests arrive at once.
    /// </summary>
    private sealed class RecordingHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<(HttpRequestMessage Request, string Body)> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
            lock (Requests)
            {
                Requests.Add((request, body));
            }
            return answer(request);
        }
    }

    /// <summary>
    /// Every request gets the same status and JSON body, whatever its URL.
    /// </summary>
    private static RecordingHandler Answering(HttpStatusCode status, string body) =>
        new(_ => new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });

    private static DashScopeClient ClientFor(HttpMessageHandler handler, int permitLimit = 10) =>
        new("test-key", permitLimit, 60, new HttpClient(handler) { BaseAddress = new Uri("http://service.test/base/") });

    [Fact]
    public async Task Generate_PostsPromptAndParameters_AndReturnsImageUrlsInReplyOrder()
    {
        // Each choice mixes an image part and a text part in a different order, so the expected
        // list shows that text parts are skipped and images are collected choice by choice.
        var handler = Answering(HttpStatusCode.OK, """
            {"request_id":"r","output":{"choices":[
              {"finish_reason":"stop","message":{"role":"assistant","content":[{"image":"http://img.test/1.png"},{"text":"a caption"}]}},
              {"finish_reason":"stop","message":{"role":"assistant","content":[{"text":"more"},{"image":"http://img.test/2.png"}]}}]}}
            """);
        using var client = ClientFor(handler);

        var urls = await client.GenerateSequentialImagesAsync("a red fox", 3, "1K", enableSequential: false);

        Assert.Equal(["http://img.test/1.png", "http://img.test/2.png"], urls);
        var (request, body) = Assert.Single(handler.Requests);
        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal("http://service.test/base/api/v1/services/aigc/multimodal-generation/generation", request.RequestUri!.ToString());
        Assert.Equal("Bearer test-key", request.Headers.Authorization!.ToString());
        var json = JsonDocument.Parse(body).RootElement;
        Assert.Equal("wan2.7-image-pro", json.GetProperty("model").GetString());
        var message = json.GetProperty("input").GetProperty("messages")[0];
        Assert.Equal("user", message.GetProperty("role").GetString());
        // Comparing the raw text pins the exact shape, a single text part holding the prompt.
        Assert.Equal("""[{"text":"a red fox"}]""", message.GetProperty("content").GetRawText());
        var parameters = json.GetProperty("parameters");
        Assert.False(parameters.GetProperty("enable_sequential").GetBoolean());
        Assert.Equal(3, parameters.GetProperty("n").GetInt32());
        Assert.Equal("1K", parameters.GetProperty("size").GetString());
    }

    [Fact]
    public async Task Generate_ReplyWithoutChoicesGivesEmptyList_AndErrorStatusThrows()
    {
        // An empty choices array and a reply with no output at all must both give an empty list
        // rather than throw.
        foreach (var reply in new[] { EmptyReply, """{"request_id":"r"}""" })
        {
            using var client = ClientFor(Answering(HttpStatusCode.OK, reply));
            Assert.Empty(await client.GenerateSequentialImagesAsync("a red fox"));
        }

        using var failing = ClientFor(Answering(HttpStatusCode.InternalServerError, "{}"));
        // The 500 status alone decides the failure, since the body is valid JSON.
        await Assert.ThrowsAsync<HttpRequestException>(() => failing.GenerateSequentialImagesAsync("a red fox"));
    }

    [Fact]
    public async Task Generate_BlankPrompt_ThrowsWithoutSending()
    {
        var handler = Answering(HttpStatusCode.OK, EmptyReply);
        using var client = ClientFor(handler);

        await Assert.ThrowsAsync<ArgumentException>(() => client.GenerateSequentialImagesAsync("  "));
        // No request was recorded, so the prompt is checked before anything is sent.
        Assert.Empty(handler.Requests);
    }

    [Fact]
    public async Task Generate_OverThePermitLimit_WaitsInQueueUntilCancelled()
    {
        var handler = Answering(HttpStatusCode.OK, EmptyReply);
        using var client = ClientFor(handler, permitLimit: 1);
        // With a limit of 1, this call uses the only permit. The second call, which has a
        // cancellable token, must then stay pending, and the 200 ms delay gives it time to show
        // that.
        await client.GenerateSequentialImagesAsync("first");

        using var cancellation = new CancellationTokenSource();
        var second = client.GenerateSequentialImagesAsync("second", cancellationToken: cancellation.Token);
        await Task.Delay(200);
        Assert.False(second.IsCompleted);
        cancellation.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => second);
        // Only the first request reached the handler, so a cancelled waiter never sends.
        Assert.Single(handler.Requests);
    }

    [Fact]
    public async Task Download_SavesServedBytesInUrlOrder_WithPngWhereThePathHasNoExtension()
    {
        // Each response body is the request path, so a saved file's contents show which URL it
        // came from.
        var handler = new RecordingHandler(request => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent(request.RequestUri!.AbsolutePath)
        });
        using var client = ClientFor(handler);
        var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var folder = Path.Combine(root, "images");

        try
        {
            var paths = await client.DownloadImagesAsync(["http://cdn.test/a/first.jpg", "http://cdn.test/b/second"], folder, "shot");

            // A file name is the prefix, an underscore, a 1-based index and the URL's extension,
            // or .png when the path has none: first.jpg gives shot_1.jpg, and second gives
            // shot_2.png. The images folder did not exist beforehand.
            Assert.Equal([Path.Combine(folder, "shot_1.jpg"), Path.Combine(folder, "shot_2.png")], paths);
            Assert.Equal("/a/first.jpg", File.ReadAllText(paths[0]));
            Assert.Equal("/b/second", File.ReadAllText(paths[1]));
            // Image fetches carry no Authorization header, so the API key is not sent to image
            // hosts.
            Assert.All(handler.Requests, sent => Assert.Null(sent.Request.Headers.Authorization));
        }
        finally
        {
            // Deleting root also removes the images folder beneath it.
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public async Task Download_UrlAnsweringNotFound_Throws()
    {
        using var client = ClientFor(Answering(HttpStatusCode.NotFound, ""));
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        try
        {
            await Assert.ThrowsAsync<HttpRequestException>(() => client.DownloadImagesAsync(["http://cdn.test/gone.png"], folder));
        }
        finally
        {
            // Directory.Delete throws if the folder is missing, so this cleanup relies on the
            // download having created the folder before the 404 was raised.
            Directory.Delete(folder, recursive: true);
        }
    }
}
