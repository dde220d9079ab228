// Stand-in for the party and heard-log service, for local runs and tests.
// Rooms live in memory until the leader disbands them; heard-log batches are kept in memory and printed.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);   // keep the console to one line per heard batch
var app = builder.Build();
app.UseWebSockets();

var rooms = new ConcurrentDictionary<string, Room>();
var wrong = new Dictionary<string, List<DateTime>>();   // remote address -> times of wrong codes
var heard = new List<JsonElement>();

app.MapPost("/api/party", (JsonElement b) => {
    var room = new Room { Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)), Tool = Str(b, "tool"), Strength = Str(b, "strength") };
    do room.Code = RandomNumberGenerator.GetInt32(10000).ToString("D4"); while (!rooms.TryAdd(room.Code, room));
    return new { code = room.Code, token = room.Token };
});

app.Map("/api/party/{code}", async (HttpContext ctx, string code) => {
    if (!ctx.WebSockets.IsWebSocketRequest) return Results.BadRequest();
    var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    string ip = ctx.Connection.RemoteIpAddress?.ToString() ?? "";
    if (code.Length != 4 || !code.All(char.IsAsciiDigit)) { await Refuse(ws, 4400); return Results.Empty; }
    lock (wrong) {
        if (!wrong.TryGetValue(ip, out var list)) wrong[ip] = list = new List<DateTime>();
        list.RemoveAll(t => DateTime.UtcNow - t > TimeSpan.FromMinutes(10));
        if (list.Count >= 5) code = null;
        else if (!rooms.ContainsKey(code)) { list.Add(DateTime.UtcNow); code = ""; }
    }
    if (code == null) { await Refuse(ws, 4429); return Results.Empty; }
    if (!rooms.TryGetValue(code, out var room)) { await Refuse(ws, 4404); return Results.Empty; }

    var me = new Member { Ws = ws, Leader = ctx.Request.Query["token"] == room.Token };
    int refuse = 0;
    await room.Gate.WaitAsync();
    try {
        if (room.Gone) refuse = 4404;
        else if (room.Members.Count >= 8) refuse = 4403;
        else { room.Members.Add(me); await Broadcast(room); }
    } finally { room.Gate.Release(); }
    if (refuse != 0) { await Refuse(ws, refuse); return Results.Empty; }

    try {
        var buf = new byte[8192];
        while (true) {
            var ms = new MemoryStream();
            WebSocketReceiveResult r;
            do {
                r = await ws.ReceiveAsync(buf, CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) break;
                ms.Write(buf, 0, r.Count);
            } while (!r.EndOfMessage);
            if (r.MessageType == WebSocketMessageType.Close) break;
            JsonElement m;
            try { m = JsonDocument.Parse(ms.ToArray()).RootElement; } catch { continue; }
            if (m.ValueKind != JsonValueKind.Object) continue;
            await Handle(rooms, room, me, m);
        }
    } catch {
    } finally {
        await room.Gate.WaitAsync();
        try { room.Members.Remove(me); if (!room.Gone) await Broadcast(room); } finally { room.Gate.Release(); }
    }
    return Results.Empty;
});

app.MapGet("/api/heard/mine", () => new { on = true });

app.MapPost("/api/heard", (JsonElement b) => {
    var events = b.TryGetProperty("events", out var e) && e.ValueKind == JsonValueKind.Array ? e.EnumerateArray().ToList() : new List<JsonElement>();
    lock (heard) heard.AddRange(events);
    Console.WriteLine($"heard: {events.Count} event(s), first raw: {(events.Count > 0 ? Str(events[0], "raw") : "")}");
    return new { ok = true };
});

app.Run();

static async Task Handle(ConcurrentDictionary<string, Room> rooms, Room room, Member me, JsonElement m) {
    string type = Str(m, "type");
    if (type == "ping") {
        await Send(me, new { type = "pong", c = m.TryGetProperty("c", out var c) ? (object)c : null, s = (DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds });
        return;
    }
    await room.Gate.WaitAsync();
    try {
        if (room.Gone) return;
        if (room.Mode == "leader" && !me.Leader && type is "press" or "reset" or "say") {
            await Send(me, new { type = "error", code = "leader-only" });
            return;
        }
        if (!me.Leader && type is "tool" or "strength" or "mode" or "disband") return;
        switch (type) {
            case "press":
                room.Events.Add(new Ev(Str(m, "key"), m.TryGetProperty("t", out var t) && t.ValueKind == JsonValueKind.Number ? t.GetDouble() : (DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds));
                break;
            case "reset": room.Events.Clear(); break;
            case "tool": room.Tool = Str(m, "tool"); room.Strength = Str(m, "strength"); room.Events.Clear(); break;
            case "strength": room.Strength = Str(m, "strength"); break;
            case "mode":
                if (Str(m, "mode") is not ("leader" or "all")) return;
                room.Mode = Str(m, "mode");
                break;
            case "say":
                string id = Str(m, "id");
                int n = 0;
                foreach (var o in room.Members)
                    if (o != me && await Send(o, new { type = "say", id })) n++;
                await Send(me, new { type = "said", id, n });
                return;
            case "disband":
                room.Gone = true;
                rooms.TryRemove(room.Code, out _);
                foreach (var o in room.Members) {
                    await o.Lock.WaitAsync();
                    try { await o.Ws.CloseOutputAsync((WebSocketCloseStatus)4410, null, CancellationToken.None); } catch { } finally { o.Lock.Release(); }
                }
                return;
            default: return;
        }
        await Broadcast(room);
    } finally { room.Gate.Release(); }
}

// Caller holds room.Gate, so every member sees states in the order the changes happened.
static async Task Broadcast(Room room) {
    foreach (var o in room.Members)
        await Send(o, new { type = "state", tool = room.Tool, strength = room.Strength, mode = room.Mode, members = room.Members.Count, leader = o.Leader, events = room.Events });
}

static async Task<bool> Send(Member to, object msg) {
    byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(msg);
    await to.Lock.WaitAsync();
    try {
        if (to.Ws.State != WebSocketState.Open) return false;
        await to.Ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
        return true;
    } catch { return false; } finally { to.Lock.Release(); }
}

static async Task Refuse(WebSocket ws, int code) {
    try { await ws.CloseAsync((WebSocketCloseStatus)code, null, new CancellationTokenSource(3000).Token); } catch { }
}

static string Str(JsonElement o, string name) {
    if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(name, out var v)) return "";
    return v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText();
}

class Room {
    public string Code, Token, Tool, Strength, Mode = "all";
    public bool Gone;
    public readonly List<Ev> Events = new();
    public readonly List<Member> Members = new();
    public readonly SemaphoreSlim Gate = new(1, 1);
}

class Member {
    public WebSocket Ws;
    public bool Leader;
    public readonly SemaphoreSlim Lock = new(1, 1);
}

record Ev(string key, double t);
