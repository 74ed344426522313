// Stand-in server for the tray client, not the real message hub or web system: a SignalR hub and the
// few HTTP endpoints the client calls, holding in memory the notices it is sent. Start it on loopback:
//   dotnet run --project stubs/MessageServer -- --urls http://localhost:5080
using System.Net;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.SignalR;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSignalR();
var app = builder.Build();

app.MapHub<MessageHub>("/messageHub");

// Stores a notice (ename, rcode, dcode, ozt, vtext, sid, uabc) as it is sent, answers its new id,
// and tells all clients of the change.
app.MapPost("/notices", async (JsonObject notice, IHubContext<MessageHub> hub) =>
{
    int id;
    lock (MessageHub.Notices)
    {
        id = MessageHub.Notices.Count + 1;
        notice["id"] = id;
        notice["tipped"] = false;
        MessageHub.Notices.Add(notice);
    }
    await hub.Clients.All.SendAsync("DatabaseChanged", notice["vtext"]?.ToString() ?? "", DateTime.Now);
    return id;
});

// The stored notices with their tipped state.
app.MapGet("/notices", () =>
{
    lock (MessageHub.Notices)
    {
        return new JsonArray(MessageHub.Notices.Select(n => n.DeepClone()).ToArray());
    }
});

// Sends a live message to all clients.
app.MapPost("/messages", async (string sender, string message, IHubContext<MessageHub> hub) =>
{
    await hub.Clients.All.SendAsync("接收消息:", sender, message, DateTime.Now);
    return Results.Ok();
});

app.MapPost("/CbMessage/UpdateMessageTip", (string? id) =>
{
    lock (MessageHub.Notices)
    {
        JsonObject? notice = MessageHub.Find(id);
        if (notice != null)
        {
            notice["tipped"] = true;
        }
    }
    return Results.Ok();
});

app.MapPost("/CbMessage/QueryMessage", (string? id) =>
{
    lock (MessageHub.Notices)
    {
        JsonObject? notice = MessageHub.Find(id);
        return new { d = notice == null ? "" : new JsonObject { ["sid"] = notice["sid"]?.DeepClone(), ["uabc"] = notice["uabc"]?.DeepClone(), ["id"] = notice["id"]?.DeepClone() }.ToJsonString() };
    }
});

app.MapGet("/NoticeApi.htm", (HttpRequest request) =>
    Results.Content("<html><body><h1>NoticeApi</h1><ul>"
        + string.Concat(request.Query.Select(q => $"<li>{WebUtility.HtmlEncode(q.Key)} = {WebUtility.HtmlEncode(q.Value.ToString())}</li>"))
        + "</ul></body></html>", "text/html"));

app.Run();

class MessageHub : Hub
{
    public static readonly List<JsonObject> Notices = new();

    public static JsonObject? Find(string? id)
    {
        lock (Notices)
        {
            return Notices.FirstOrDefault(n => n["id"]!.ToString() == id);
        }
    }

    // Sends the caller the notices not yet tipped.
    public override async Task OnConnectedAsync()
    {
        JsonObject[] pending;
        lock (Notices)
        {
            pending = Notices.Where(n => !(bool)n["tipped"]!).Select(n => (JsonObject)n.DeepClone()).ToArray();
        }
        await Clients.Caller.SendAsync("DatabaseInitialData", pending);
    }
}
