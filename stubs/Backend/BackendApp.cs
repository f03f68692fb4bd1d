// Stand-in for the Lorrinia backend: the REST routes of the backend contract, the sign-in and sign-up
// pages, the gateway probe and the device websocket, plus /stub/events and /stub/state for tests.
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;

namespace Lorrinia.Stubs.Backend
{
    /// <summary>
    /// Builds the stand-in; the caller runs it (Program) or starts and stops it in-process (tests).
    /// Settings come from the environment or the arguments: --urls, STUB_SIGN_OUT_CODE, STUB_AGENT_VERSION.
    /// </summary>
    public static class BackendApp
    {
        private sealed record RefreshRequest(string? RefreshToken);

        private sealed record StatusRequest(string? Status);

        private sealed record CodeRequest(string? Code);

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = args,
                ApplicationName = typeof(BackendApp).Assembly.GetName().Name
            });
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            var state = new BackendState(
                builder.Configuration["STUB_SIGN_OUT_CODE"] ?? "123456",
                builder.Configuration["STUB_AGENT_VERSION"] ?? "1.0.0.0");
            var hub = new StompHub();
            var app = builder.Build();
            app.UseWebSockets();

            // Routes that need a valid bearer token.
            var api = app.MapGroup("").AddEndpointFilter(async (context, next) =>
                state.IsValid(Bearer(context.HttpContext)) ? await next(context) : Results.Unauthorized());

            api.MapGet("/networks/me", () => state.Networks);
            api.MapGet("/users/me/ip", (HttpContext context) =>
            {
                var ip = context.Connection.RemoteIpAddress!;
                return Results.Text((ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip).ToString());
            });
            api.MapGet("/networks/{networkId}/gateways/{gatewayId}/config", (string networkId, string gatewayId, string? protocol) =>
            {
                var gateway = state.FindGateway(networkId, gatewayId);
                if (gateway is not { Status: "ACTIVE" })
                {
                    return Results.NotFound();
                }
                var config = state.VpnConfig(networkId, gateway, protocol);
                return config == null ? Results.BadRequest() : Results.Text(config);
            });
            api.MapGet("/networks/{networkId}/gateways/{gatewayId}/private-ip", (string networkId, string gatewayId) =>
                state.FindGateway(networkId, gatewayId) is { } gateway ? Results.Text(gateway.PrivateIp) : Results.NotFound());
            api.MapGet("/posture-checks/me", () => state.PostureProfile);
            api.MapGet("/posture-checks/constants", () => state.PostureConstants);
            api.MapPatch("/devices/{serial}/posture", (string serial, [FromBody] JsonElement report) =>
            {
                state.Devices.GetOrAdd(serial, _ => new DeviceState()).Posture = report.Clone();
                return Results.NoContent();
            });
            api.MapPatch("/devices/{serial}/status", (string serial, StatusRequest request) =>
            {
                state.Devices.GetOrAdd(serial, _ => new DeviceState()).Status = request.Status;
                return Results.NoContent();
            });
            api.MapPost("/sessions", ([FromBody] JsonElement session) =>
            {
                state.Sessions.Enqueue(session.Clone());
                return Results.StatusCode(StatusCodes.Status201Created);
            });
            api.MapGet("/users/me/config", () => state.UserConfig);
            api.MapPost("/auth/sign-out", (HttpContext context) =>
            {
                state.Revoke(Bearer(context)!);
                return Results.NoContent();
            });
            api.MapPost("/auth/sign-out-code", (CodeRequest request) =>
                request.Code == state.SignOutCode ? Results.NoContent() : Results.StatusCode(StatusCodes.Status403Forbidden));

            // Routes without a token.
            app.MapGet("/agent-versions/latest", (HttpRequest request, string? platform) => new
            {
                version = state.AgentVersion,
                extension = "msi",
                url = $"{request.Scheme}://{request.Host}/agent-versions/files/Lorrinia-{state.AgentVersion}.msi"
            });
            app.MapGet("/agent-versions/files/{name}", (string name) =>
                name == $"Lorrinia-{state.AgentVersion}.msi" ? Results.File(state.AgentFile, "application/octet-stream") : Results.NotFound());
            app.MapPost("/auth/refresh", (RefreshRequest request) =>
                state.Refresh(request.RefreshToken) is { } pair ? Results.Ok(pair) : Results.Unauthorized());
            app.MapGet("/sign-in/workspace", async (HttpContext context) =>
            {
                var pair = state.Issue();
                var user = state.User;
                var query = new[]
                {
                    ("accessToken", pair.AccessToken), ("refreshToken", pair.RefreshToken), ("workspace", user.Workspace),
                    ("userId", user.Id), ("email", user.Email), ("firstName", user.FirstName), ("lastName", user.LastName)
                }.Select(p => $"{p.Item1}={Uri.EscapeDataString(p.Item2)}");
                var link = "lorrinia://sign-in?" + string.Join("&", query);
                context.Response.StatusCode = StatusCodes.Status302Found;
                context.Response.Headers.Location = link;
                context.Response.ContentType = "text/html; charset=utf-8";
                await context.Response.WriteAsync(
                    $"<!DOCTYPE html><html><body><p>Signed in. <a href=\"{WebUtility.HtmlEncode(link)}\">Open Lorrinia</a></p></body></html>");
            });
            app.MapGet("/sign-up", () => Results.Content(
                "<!DOCTYPE html><html><body><h1>Sign up</h1><p>Ask your workspace administrator for an invitation.</p></body></html>",
                "text/html; charset=utf-8"));
            app.Map("/probe", () => Results.Ok());

            // The device socket: STOMP over a websocket, token checked on the upgrade.
            app.Map("/user/lorrinia", async (HttpContext context) =>
            {
                if (!state.IsValid(Bearer(context)))
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
                if (!context.WebSockets.IsWebSocketRequest)
                {
                    context.Response.StatusCode = StatusCodes.Status400BadRequest;
                    return;
                }
                using var socket = await context.WebSockets.AcceptWebSocketAsync();
                using var stop = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, app.Lifetime.ApplicationStopping);
                await hub.RunAsync(socket, stop.Token);
            });

            // For tests and manual checks: push one event to the devices, read what devices reported.
            app.MapPost("/stub/events", async ([FromBody] JsonElement evt) =>
                Results.Accepted(null, new { sent = await hub.BroadcastAsync(JsonSerializer.Serialize(evt)) }));
            app.MapGet("/stub/state", () => new
            {
                signOutCode = state.SignOutCode,
                subscribedDevices = hub.SubscribedCount,
                devices = state.Devices,
                sessions = state.Sessions
            });

            return app;
        }

        private static string? Bearer(HttpContext context)
        {
            var header = context.Request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
        }
    }
}
