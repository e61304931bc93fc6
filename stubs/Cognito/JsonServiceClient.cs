/*
 * Posts each call unsigned as JSON 1.1 to one URL, taken from AWS_ENDPOINT_URL when that is set,
 * and throws a plain AmazonServiceException on failure, whereas the SDK signs calls and throws
 * typed exceptions.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

// Stand-in: the base of the Cognito replacement clients, unsigned JSON 1.1 calls over HTTP.
namespace Amazon.Runtime
{
    public abstract class JsonServiceConfig
    {
        public RegionEndpoint RegionEndpoint { get; set; } = null!;
        public string? ProxyHost { get; set; }
        public int ProxyPort { get; set; }
        public ICredentials? ProxyCredentials { get; set; }
    }

    public abstract class JsonServiceClient : IDisposable
    {
        private readonly HttpClient _httpClient;
        private readonly Uri _serviceUrl;
        private readonly string _targetPrefix;

        protected JsonServiceClient(JsonServiceConfig config, string service, string targetPrefix)
        {
            var handler = new HttpClientHandler();
            if (!string.IsNullOrEmpty(config.ProxyHost))
            {
                handler.Proxy = new WebProxy(config.ProxyHost, config.ProxyPort) { Credentials = config.ProxyCredentials };
            }
            _httpClient = new HttpClient(handler);
            _serviceUrl = new Uri(Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL") ?? $"https://{service}.{config.RegionEndpoint.SystemName}.amazonaws.com/");
            _targetPrefix = targetPrefix;
        }

        // A failed call is thrown with the service's message.
        internal async Task<TResponse> CallAsync<TResponse>(string action, object request)
        {
            var message = new HttpRequestMessage(HttpMethod.Post, _serviceUrl)
            {
                Content = new StringContent(JsonSerializer.Serialize(request), new MediaTypeHeaderValue("application/x-amz-json-1.1")),
            };
            message.Headers.Add("X-Amz-Target", $"{_targetPrefix}.{action}");
            var response = await _httpClient.SendAsync(message);
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw new AmazonServiceException($"{action}: {(int)response.StatusCode} {body}");
            }
            return JsonSerializer.Deserialize<TResponse>(body)!;
        }

        public void Dispose()
        {
            _httpClient.Dispose();
        }
    }
}
