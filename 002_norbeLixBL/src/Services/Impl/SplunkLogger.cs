using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace norbeLix.BL.Services.Impl;

/// <summary>
/// Sends log entries as events to a Splunk HTTP Event Collector. A failed send is dropped, because
/// callers log from async void methods and must not be broken by telemetry.
/// </summary>
public class SplunkLogger : IExternalLogger
{
    private static readonly HttpClient _httpClient = new();
    private readonly Uri _endpoint;
    private readonly string _token;
    private readonly string _index;

    public SplunkLogger(string url, string token, string index)
    {
        _endpoint = new Uri(new Uri(url), "/services/collector/event");
        _token = token;
        _index = index;
    }

    public async Task LogAsync(string message, string level, string source)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint)
            {
                Content = JsonContent.Create(new
                {
                    @event = new { message, level },
                    source,
                    index = _index
                })
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Splunk", _token);
            using var response = await _httpClient.SendAsync(request);
        }
        catch (Exception)
        {
            // Telemetry is best effort.
        }
    }

    public Task Information(string message, string source) => LogAsync(message, "INFO", source);

    public Task Error(string message, string source) => LogAsync(message, "ERROR", source);
}
