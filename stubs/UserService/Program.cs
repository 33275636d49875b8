// Stand-in for the user service, which can't be had here. It keeps its state in memory and does
// what the WebSocket client library and its example need: it exchanges the API key for session
// keys, serves workspace-created notices at /niuser/v2/websocket and creates workspaces.
// Settings: --ApiKey, the one API key it accepts, and --SessionKeyLifetimeSeconds, after which a
// socket that connected with that key is closed with a close frame (without it, keys do not expire).
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
var apiKey = app.Configuration["ApiKey"]
    ?? throw new InvalidOperationException("Give the API key to accept with --ApiKey <key>.");
var sessionKeyLifetimeSeconds = app.Configuration.GetValue<double?>("SessionKeyLifetimeSeconds");
// Each session key with the time it expires; DateTime.MaxValue when keys do not expire.
var sessionKeys = new ConcurrentDictionary<string, DateTime>();
// Each subscribed socket with the lock that keeps its sends one at a time.
var subscribers = new ConcurrentDictionary<WebSocket, SemaphoreSlim>();

app.UseWebSockets();

// The API key comes in x-ni-api-key and the policies asked for in the body; the session key is
// answered as plain text.
app.MapPost("/niuser/v1/session-keys", (HttpRequest request) =>
{
    if (request.Headers["x-ni-api-key"] != apiKey)
    {
        return Results.Unauthorized();
    }

    var sessionKey = Guid.NewGuid().ToString("N");
    sessionKeys[sessionKey] = sessionKeyLifetimeSeconds is double seconds
        ? DateTime.UtcNow.AddSeconds(seconds)
        : DateTime.MaxValue;
    return Results.Text(sessionKey);
});

app.MapPost("/niuser/v1/workspaces", async (HttpRequest request) =>
{
    var body = await JsonNode.ParseAsync(request.Body);
    var workspace = new JsonObject
    {
        ["id"] = Guid.NewGuid().ToString(),
        ["name"] = body?["name"]?.GetValue<string>(),
        ["enabled"] = true,
        ["default"] = false
    };
    var message = new JsonObject
    {
        ["Action"] = "UserWorkspacesCreatedRoutedMessage",
        ["Workspace"] = workspace.DeepClone()
    }.ToJsonString();

    foreach (var (socket, sendLock) in subscribers)
    {
        try
        {
            await SendLockedAsync(sendLock, () => SendTextAsync(socket, message));
        }
        catch (Exception error) when (error is WebSocketException or ObjectDisposedException)
        {
            subscribers.TryRemove(socket, out _);
        }
    }

    return Results.Text(workspace.ToJsonString(), "application/json");
});

app.Map("/niuser/v2/websocket", async (HttpContext context) =>
{
    if (!sessionKeys.TryGetValue(context.Request.Headers["x-ni-api-key"].ToString(), out var expires) ||
        expires <= DateTime.UtcNow)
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
    var sendLock = new SemaphoreSlim(1);
    var receiving = ReceiveAsync(socket, sendLock);
    var expiry = expires == DateTime.MaxValue
        ? Task.Delay(Timeout.Infinite)
        : Task.Delay(TimeSpan.FromTicks(Math.Max(0, (expires - DateTime.UtcNow).Ticks)));
    try
    {
        if (await Task.WhenAny(receiving, expiry) == expiry)
        {
            await SendLockedAsync(sendLock, () => socket.CloseOutputAsync(
                WebSocketCloseStatus.PolicyViolation, "Session key expired", CancellationToken.None));
        }
    }
    finally
    {
        subscribers.TryRemove(socket, out _);
    }
});

app.Run();

// Answers the subscribe request and makes the socket a subscriber; answers the client's close.
async Task ReceiveAsync(WebSocket socket, SemaphoreSlim sendLock)
{
    var buffer = new byte[4096];
    while (true)
    {
        using var message = new MemoryStream();
        ValueWebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer.AsMemory(), CancellationToken.None);
            message.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);

        if (result.MessageType == WebSocketMessageType.Close)
        {
            await SendLockedAsync(sendLock, () => socket.CloseOutputAsync(
                WebSocketCloseStatus.NormalClosure, null, CancellationToken.None));
            return;
        }

        if (JsonNode.Parse(message.ToArray())?["Action"]?.GetValue<string>() == "UserAsyncWorkspacesSubscribeRequest")
        {
            await SendLockedAsync(sendLock,
                () => SendTextAsync(socket, "{\"Action\":\"UserAsyncWorkspacesSubscribeResponse\"}"));
            subscribers[socket] = sendLock;
        }
    }
}

async Task SendLockedAsync(SemaphoreSlim sendLock, Func<Task> send)
{
    await sendLock.WaitAsync();
    try
    {
        await send();
    }
    finally
    {
        sendLock.Release();
    }
}

Task SendTextAsync(WebSocket socket, string text)
{
    return socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
}
