// Stand-in for the radio service that the Broadcaster client talks to (a server that can't be had
// here): the HTTP API /mapp-listener/<function>, a websocket per station (/live/<id>) for
// broadcasting and listening, the stations' MP3 streams, their logos and the update installer.
// Users, stations and the latest version come from data/data.json; the rest is kept in memory.
// Start: dotnet run --project stubs/server -- --urls http://127.0.0.1:5080 [--recordings DIR] [--data DIR]
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
string strDataDir = app.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data");
string strRecordings = app.Configuration["recordings"] ?? "recordings";
var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(Path.Combine(strDataDir, "data.json")))!;

var salts = new ConcurrentDictionary<string, string>();                          // salt -> station of the socket
var mediaLogins = new ConcurrentDictionary<string, (string login, string hash)>(); // salt -> what the socket's login must present
var broadcasting = new ConcurrentDictionary<string, bool>();                     // stations on air

bool Auth(string? login, string? pw) => data.users.Any(u => u.login == login && u.hash == pw);
Station? Find(string? id) => data.stations.FirstOrDefault(s => s.id == id);
string Logo(HttpRequest req, Station s) => $"http://{req.Host}/logos/{s.logo}";
IResult Ok(object? fields = null)
{
    var json = JsonSerializer.SerializeToNode(fields ?? new { })!.AsObject();
    json["result"] = "OK";
    return Results.Text(json.ToJsonString(), "application/json");
}
IResult Fail(string strError) => Results.Json(new { result = strError });

app.UseWebSockets();

app.MapGet("/mapp-listener/get_auth_info", (string? login, string? pw) =>
    Auth(login, pw) ? Ok() : Fail("Wrong login or password"));

app.MapGet("/mapp-listener/get_user_channels", (HttpRequest req, string? login, string? pw) =>
    !Auth(login, pw) ? Fail("Wrong login or password") : Ok(new
    {
        channels = data.stations.Where(s => s.owner == login).Select(s => new
        {
            s.id, s.title, s.lang, s.listeners, logo_url = Logo(req, s), s.mark, online = broadcasting.ContainsKey(s.id), s.desc
        })
    }));

app.MapGet("/mapp-listener/get_channel_params", (HttpRequest req, string? id) =>
    Find(id) is Station s ? Ok(new { url = $"ws://{req.Host}/live/{s.id}", s.bit_rate, s.channels }) : Fail("Station not found"));

app.MapGet("/mapp-listener/media_login", (string? id, string? salt, string? login, string? pw) =>
{
    if (!Auth(login, pw) || Find(id)?.owner != login)
        return Fail("Wrong login or password");
    if (salt == null || !salts.TryGetValue(salt, out var strStation) || strStation != id)
        return Fail("Wrong salt");
    string strHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(salt + pw))).ToLowerInvariant();
    mediaLogins[salt] = (login!, strHash);
    return Ok(new { login, password = strHash });
});

app.MapGet("/mapp-listener/check_app_version", (HttpRequest req, string? version) =>
    Version.TryParse(version, out var v) && Version.Parse(data.version) > v
        ? Ok(new { data.version, link = $"http://{req.Host}/update/Update.exe" })
        : Fail("No update"));

app.MapGet("/mapp-listener/get_channels", (HttpRequest req, int position, int count, int genre_id) =>
    Ok(new
    {
        channels = data.stations.Where(s => genre_id == 0 || s.genre == genre_id).Skip(position).Take(count)
            .Select(s => new { s.id, s.title, logo_url = Logo(req, s) })
    }));

app.MapGet("/logos/{file}", (string file) => Results.File(Path.Combine(strDataDir, Path.GetFileName(file)), "image/png"));

// a live station: its file's first 32768 bytes at once (a live server's burst), then the file over and
// over at its bit rate (64 kbit/s, server.csproj) until the listener goes away
app.MapGet("/stream/{file}", async (HttpContext ctx, string file) =>
{
    if (Find(Path.GetFileNameWithoutExtension(file)) is not Station s)
    {
        ctx.Response.StatusCode = 404;
        return;
    }
    byte[] mp3 = File.ReadAllBytes(Path.Combine(strDataDir, s.mp3));
    ctx.Response.ContentType = "audio/mpeg";
    try
    {
        await ctx.Response.Body.WriteAsync(mp3.AsMemory(0, 32768), ctx.RequestAborted);
        for (int nPos = 32768, nCount; ; nPos = (nPos + nCount) % mp3.Length)
        {
            nCount = Math.Min(2000, mp3.Length - nPos);
            await Task.Delay(250, ctx.RequestAborted);
            await ctx.Response.Body.WriteAsync(mp3.AsMemory(nPos, nCount), ctx.RequestAborted);
        }
    }
    catch (Exception e) when (e is OperationCanceledException || e is IOException)
    {
        // the listener went away
    }
});

app.MapGet("/update/Update.exe", () => Results.File(Path.Combine(AppContext.BaseDirectory, "update", "Update.exe"), "application/octet-stream"));

app.Map("/live/{id}", async (HttpContext ctx, string id) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest || Find(id) is not Station station)
    {
        ctx.Response.StatusCode = 400;
        return;
    }
    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    string? strSalt = null;
    bool bLoggedIn = false;
    FileStream? recording = null;
    Task Send(object message) =>
        ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
    void StopRecording()
    {
        recording?.Dispose();
        recording = null;
        broadcasting.TryRemove(id, out _);
    }

    var buffer = new byte[65536];
    try
    {
        while (ws.State == WebSocketState.Open)
        {
            var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await ws.ReceiveAsync(buffer, CancellationToken.None);
                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage && result.MessageType != WebSocketMessageType.Close);
            if (result.MessageType == WebSocketMessageType.Close)
                break;

            if (result.MessageType == WebSocketMessageType.Binary)
            {
                if (recording != null)
                {
                    recording.Write(message.ToArray());
                    recording.Flush();
                    await Send(new { cmd = "ping_on_receive" });
                }
                continue;
            }

            var command = JsonNode.Parse(message.ToArray());
            switch ((string?)command?["cmd"])
            {
                case "init_connection":
                    strSalt = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                    salts[strSalt] = id;
                    await Send(new { cmd = "set_salt", salt = strSalt });
                    break;
                case "login":
                    bLoggedIn = strSalt != null && mediaLogins.TryGetValue(strSalt, out var expected)
                        && expected.login == (string?)command!["login"] && expected.hash == (string?)command["hash"];
                    await Send(new { cmd = "login", status = bLoggedIn ? "OK" : "Wrong login or password" });
                    break;
                case "start_mic":
                    if (!bLoggedIn)
                    {
                        await Send(new { cmd = "start_stream", status = "Not logged in" });
                        break;
                    }
                    StopRecording();
                    Directory.CreateDirectory(strRecordings);
                    recording = new FileStream(Path.Combine(strRecordings, id + ".ogg"), FileMode.Append);
                    broadcasting[id] = true;
                    await Send(new { cmd = "start_stream", status = "OK" });
                    break;
                case "stop_mic":
                    StopRecording();
                    break;
                case "add_player":
                    if (station.status != "offline")
                        await Send(new { cmd = "start", url = $"http://{ctx.Request.Host}/stream/{id}.mp3" });
                    await Send(new { cmd = "set_desc", desc = new { station.status, music = new[] { new { title = station.track } } } });
                    break;
            }
        }
    }
    catch (WebSocketException)
    {
        // the client went away
    }
    finally
    {
        StopRecording();
        if (strSalt != null)
        {
            salts.TryRemove(strSalt, out _);
            mediaLogins.TryRemove(strSalt, out _);
        }
    }
});

app.Run();

record User(string login, string hash);
record Station(string id, string owner, string title, string lang, string desc, string mark, int listeners,
    string logo, string mp3, string track, string status, int bit_rate, int channels, int genre);
record Data(string version, User[] users, Station[] stations);
