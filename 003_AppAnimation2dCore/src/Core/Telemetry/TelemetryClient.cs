namespace AppAnimation2d.Core.Telemetry;

/// <summary>Sends opted-in telemetry events to the self-hosted Matomo.</summary>
public sealed class TelemetryClient
{
    private readonly HttpClient _http;

    public Uri Endpoint { get; }

    /// <summary>Posts to the fixed endpoint, or to an http(s) URL in <c>APPANIMATION2D_TELEMETRY_URL</c>.</summary>
    public TelemetryClient() : this(new HttpClient(),
        Uri.TryCreate(Environment.GetEnvironmentVariable("APPANIMATION2D_TELEMETRY_URL"), UriKind.Absolute, out var url)
            && url.Scheme is "http" or "https"
            ? url
            : new Uri("https://api.telemetry.example/v1/event")) { }

    public TelemetryClient(HttpClient http, Uri endpoint)
    {
        _http = http;
        Endpoint = endpoint;
    }

    /// <summary>Transmits one event. We send, never receive, so the response is not read.</summary>
    public async Task<bool> SendAsync(IReadOnlyDictionary<string, string> fields,
                                      CancellationToken token = default)
    {
        try
        {
            using var content = new FormUrlEncodedContent(fields);
            // Linked, so either the caller's token or the five-second timeout ends the post.
            using var cancel = CancellationTokenSource.CreateLinkedTokenSource(token);
            cancel.CancelAfter(Timeout);
            using var response = await _http.PostAsync(Endpoint, content, cancel.Token).ConfigureAwait(false);
            // Only the status code is read, and the body is disposed with the response.
            return response.IsSuccessStatusCode;
        }
        catch (Exception)
        {
            // Every failure, including cancellation by the caller, is reported as false rather
            // than thrown.
            return false;
        }
    }

    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
}
