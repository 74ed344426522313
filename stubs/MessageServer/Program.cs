// Stand-in server for the tray client, not the real message hub or web system: a SignalR hub and the
// few HTTP endpoints the client calls, holding in memory the notices it is sent. Start it on loopback:
//   dotnet run --project stubs/MessageServer -- --urls http://localhost:5080
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSignalR();
var app = builder.Build();

app.MapHub<MessageHub>("/messageHub");

// Stores a notice for the clients to fetch on connect, answers its id, and tells all clients of the change.
app.MapPost("/notices", async (Notice notice, IHubContext<MessageHub> hub) =>
{
    lock (MessageHub.Notices)
    {
        notice.Id = MessageHub.Notices.Count + 1;
        MessageHub.Notices.Add(notice);
    }
    await hub.Clients.All.SendAsync("DatabaseChanged", notice.Vtext, DateTime.Now);
    return notice.Id;
});

// The stored notices with their tipped state.
app.MapGet("/notices", () => MessageHub.Notices.ToArray());

// Sends a live message to all clients.
app.MapPost("/messages", async (string sender, string message, IHubContext<MessageHub> hub) =>
{
    await hub.Clients.All.SendAsync("接收消息:", sender, message, DateTime.Now);
    return Results.Ok();
});

app.MapPost("/CbMessage/UpdateMessageTip", (string? id) =>
{
    Notice? notice = MessageHub.Find(id);
    if (notice != null)
    {
        notice.Tipped = true;
    }
    return Results.Ok();
});

app.MapPost("/CbMessage/QueryMessage", (string? id) =>
{
    Notice? notice = MessageHub.Find(id);
    return new { d = notice == null ? "" : JsonSerializer.Serialize(new { sid = notice.Sid, uabc = notice.Uabc, id = notice.Id }) };
});

app.MapGet("/NoticeApi.htm", (HttpRequest request) =>
    Results.Content("<html><body><h1>NoticeApi</h1><ul>"
        + string.Concat(request.Query.Select(q => $"<li>{System.Net.WebUtility.HtmlEncode(q.Key)} = {System.Net.WebUtility.HtmlEncode(q.Value.ToString())}</li>"))
        + "</ul></body></html>", "text/html"));

app.Run();

class MessageHub : Hub
{
    public static readonly List<Notice> Notices = new();

    public static Notice? Find(string? id)
    {
        lock (Notices)
        {
            return Notices.FirstOrDefault(n => n.Id.ToString() == id);
        }
    }

    // Sends the caller the notices not yet tipped.
    public override async Task OnConnectedAsync()
    {
        Notice[] pending;
        lock (Notices)
        {
            pending = Notices.Where(n => !n.Tipped).ToArray();
        }
        await Clients.Caller.SendAsync("DatabaseInitialData", pending);
    }
}

class Notice
{
    public int Id { get; set; }
    public string Ename { get; set; } = "";
    public string Rcode { get; set; } = "";
    public string? Dcode { get; set; }
    public string Ozt { get; set; } = "";
    public string Vtext { get; set; } = "";
    public string Sid { get; set; } = "";
    public string Uabc { get; set; } = "";
    public bool Tipped { get; set; }
}
