using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Lorrinia.Entities.Services;
using Lorrinia.Infrastructure.Constants;
using Lorrinia.Infrastructure.Utilities;
using Lorrinia.Infrastructure.Utilities.API;

namespace Lorrinia.Services;

/// <summary>
/// Builds one request against the API base (App.URLsApi) and sends it. Instances are made per
/// request by ApiClientFactory; the HTTP connection pool is shared.
/// </summary>
public class ApiClient(ILogger logger) : IApiClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(ApplicationConstants.ApiRequestTimeoutSeconds) };
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly ILogger _logger = logger;
    private HttpRequestMessage? _request;

    public IApiClient Get(string url) => Request(HttpMethod.Get, url);
    public IApiClient Post(string url) => Request(HttpMethod.Post, url);
    public IApiClient Patch(string url) => Request(HttpMethod.Patch, url);
    public IApiClient Delete(string url) => Request(HttpMethod.Delete, url);

    public IApiClient WithAuthorizationToken(string token)
    {
        CurrentRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return this;
    }

    public IApiClient WithHeader(string name, string value)
    {
        CurrentRequest.Headers.TryAddWithoutValidation(name, value);
        return this;
    }

    public IApiClient WithJsonBody(object jsonObject)
    {
        CurrentRequest.Content = JsonContent.Create(jsonObject, jsonObject.GetType(), options: JsonOptions);
        return this;
    }

    public async Task<HttpResponseMessage> SendAsync(CancellationToken? cancellationToken = null, bool detailedLogs = false)
    {
        var request = CurrentRequest;
        if (detailedLogs)
            await _logger.LogInfoAsync($"API: {request.Method} {request.RequestUri}");

        var response = await Http.SendAsync(request, cancellationToken ?? CancellationToken.None);

        if (detailedLogs || !response.IsSuccessStatusCode)
            await _logger.LogInfoAsync($"API: {request.Method} {request.RequestUri} -> {(int)response.StatusCode}");
        return response;
    }

    /// <summary>
    /// The response body as T; null when the request fails or the body doesn't parse.
    /// </summary>
    public async Task<T> SendAsync<T>(CancellationToken? cancellationToken = null) where T : class
    {
        try
        {
            using var response = await SendAsync(cancellationToken);
            return response.IsSuccessStatusCode ? (await JsonDeserializer.DeserializeAsync<T>(response))! : null!;
        }
        catch (Exception e)
        {
            await _logger.LogErrorAsync($"API: {_request?.RequestUri} failed: {e.Message}");
            return null!;
        }
    }

    public void Dispose() => _request?.Dispose();

    private HttpRequestMessage CurrentRequest => _request ?? throw new InvalidOperationException("No request started");

    private IApiClient Request(HttpMethod method, string url)
    {
        _request?.Dispose();
        _request = new HttpRequestMessage(method, App.URLsApi + url);
        return this;
    }
}

/// <summary>
/// Hands out a new ApiClient per request; the caller disposes it.
/// </summary>
public class ApiClientFactory(IServiceProvider provider) : IApiClientFactory
{
    /// <summary>
    /// Made outside the provider, which would otherwise keep every disposable client until exit.
    /// </summary>
    public IApiClient Create() => ActivatorUtilities.CreateInstance<ApiClient>(provider);
}
