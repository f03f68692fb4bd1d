/*
 * Fluent request builder: each Get, Post, Patch, Delete or With call returns an IApiClient, so
 * calls chain until SendAsync sends the request. The generic SendAsync limits T to reference
 * types, and the cancellation token is optional.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Lorrinia.Entities.Services
{
    public interface IApiClient : IDisposable
    {
        IApiClient Get(string url);
        IApiClient Post(string url);
        IApiClient Patch(string url);
        IApiClient Delete(string url);

        IApiClient WithAuthorizationToken(string token);
        IApiClient WithHeader(string name, string value);
        IApiClient WithJsonBody(object jsonObject);

        Task<HttpResponseMessage> SendAsync(CancellationToken? cancellationToken = null, bool detailedLogs = false);
        Task<T> SendAsync<T>(CancellationToken? cancellationToken = null) where T : class;
    }
}
