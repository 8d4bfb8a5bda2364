// Loopback stand-in for the services GachaOps talks to: the Bark and ntfy push servers, a QQ bot's
// OneBot v11 HTTP API and QQ Mail's SMTP server, and the release API and site that tool updates
// read. It delivers nothing: it prints each message it receives. A repository's releases are the
// folders stubs/releases/<owner>/<repo>/<tag>/, the newest tag last; an archive is such a folder,
// zipped. HTTP listens on 127.0.0.1:5080 and SMTP on 127.0.0.1:2525 (arguments: HTTP port, SMTP port).
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var httpPort = args.Length > 0 ? int.Parse(args[0]) : 5080;
var smtpPort = args.Length > 1 ? int.Parse(args[1]) : 2525;
var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls($"http://127.0.0.1:{httpPort}");
var app = builder.Build();

app.MapPost("/push", async (HttpRequest request) =>
{
    var message = await ReadJsonAsync(request);
    Print("Bark", $"{message["device_key"]}: {message["title"]} | {message["body"]}");
    return Results.Json(new JsonObject { ["code"] = 200, ["message"] = "success" });
});
app.MapPost("/", async (HttpRequest request) =>
{
    var message = await ReadJsonAsync(request);
    Print("ntfy", $"{message["topic"]}: {message["title"]} | {message["message"]}");
    // The real ntfy server answers a JSON publish with the whole message, its id and time
    // included, while this stub returns only the topic.
    return Results.Json(new JsonObject { ["topic"] = message["topic"]?.ToString() });
});
app.MapPost("/send_private_msg", async (HttpRequest request) =>
{
    var message = await ReadJsonAsync(request);
    Print("QQ", $"{message["user_id"]}: {message["message"]}");
    return Results.Json(new JsonObject { ["status"] = "ok", ["retcode"] = 0, ["data"] = new JsonObject { ["message_id"] = 1 } });
});

var releases = Path.Combine(SourceDirectory(), "..", "releases");
app.MapGet("/repos/{owner}/{repo}/releases/latest", (string owner, string repo) =>
{
    var tags = Directory.Exists(Path.Combine(releases, owner, repo)) ? Directory.GetDirectories(Path.Combine(releases, owner, repo)).Select(Path.GetFileName).Order().ToArray() : [];
    // The newest tag here is the last folder name in ordinal order, while the real release API
    // returns the most recently published release, whatever its tag.
    return tags.Length == 0 ? Results.NotFound() : Results.Json(new JsonObject { ["tag_name"] = tags[^1] });
});
app.MapGet("/{owner}/{repo}/releases/download/{tag}/{asset}", (string owner, string repo, string tag, string asset) =>
{
    var folder = Path.Combine(releases, owner, repo, tag);
    if (!Directory.Exists(folder)) return Results.NotFound();
    var archive = new MemoryStream();
    // Whatever asset is named, the zipped tag folder is served, while a real release serves only
    // the file uploaded under that name.
    ZipFile.CreateFromDirectory(folder, archive);
    Print("发布站点", $"{owner}/{repo} {tag} → {asset}");
    return Results.File(archive.ToArray(), "application/zip", asset);
});

var smtp = new TcpListener(IPAddress.Loopback, smtpPort);
smtp.Start();
_ = Task.Run(async () =>
{
    while (true) _ = ServeSmtpAsync(await smtp.AcceptTcpClientAsync());
});
Console.WriteLine($"stand-in server: HTTP http://127.0.0.1:{httpPort}/, SMTP 127.0.0.1:{smtpPort}");
app.Run();

static string SourceDirectory([System.Runtime.CompilerServices.CallerFilePath] string path = "") => Path.GetDirectoryName(path)!;

static async Task<JsonNode> ReadJsonAsync(HttpRequest request)
    => JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()) ?? new JsonObject();

static void Print(string channel, string text) => Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {channel} ← {text}");

// Just enough SMTP for one client: greeting, EHLO, AUTH LOGIN, MAIL, RCPT, DATA and QUIT.
static async Task ServeSmtpAsync(TcpClient client)
{
    using var _ = client;
    var stream = client.GetStream();
    var reader = new StreamReader(stream, Encoding.UTF8);
    var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
    await writer.WriteLineAsync("220 127.0.0.1 stand-in SMTP");
    string? from = null, line;
    while ((line = await reader.ReadLineAsync()) is not null)
    {
        var command = line.Split(' ')[0].ToUpperInvariant();
        if (command is "EHLO" or "HELO") await writer.WriteLineAsync("250-127.0.0.1\r\n250-8BITMIME\r\n250 AUTH LOGIN PLAIN");
        else if (command == "AUTH" && line.Split(' ').Length == 2)
        {
            await writer.WriteLineAsync("334 VXNlcm5hbWU6");
            await reader.ReadLineAsync();
            await writer.WriteLineAsync("334 UGFzc3dvcmQ6");
            await reader.ReadLineAsync();
            // Any credentials are accepted, while a real SMTP server checks them.
            await writer.WriteLineAsync("235 Authentication succeeded");
        }
        else if (command == "AUTH") await writer.WriteLineAsync("235 Authentication succeeded");
        else if (command == "MAIL") { from = line[10..]; await writer.WriteLineAsync("250 OK"); }
        else if (command == "DATA")
        {
            await writer.WriteLineAsync("354 End data with <CR><LF>.<CR><LF>");
            var data = new StringBuilder();
            while ((line = await reader.ReadLineAsync()) is not null and not ".") data.Append(line).Append('\n');
            Print("QQ 邮件", $"{from}: {Readable(data.ToString())}");
            await writer.WriteLineAsync("250 OK");
        }
        else if (command == "QUIT") { await writer.WriteLineAsync("221 Bye"); return; }
        else await writer.WriteLineAsync("250 OK");
    }
}

// The subject and body arrive MIME-encoded (RFC 2047 words, base64); this shows them as text.
static string Readable(string data)
{
    var parts = data.Split("\n\n", 2);
    var subject = Regex.Match(parts[0], @"^Subject: (.*(?:\n[ \t].*)*)", RegexOptions.Multiline).Groups[1].Value;
    subject = Regex.Replace(subject, @"=\?utf-8\?B\?([^?]*)\?=\s*", m => Encoding.UTF8.GetString(Convert.FromBase64String(m.Groups[1].Value)), RegexOptions.IgnoreCase);
    var body = parts.Length > 1 ? parts[1].Trim() : "";
    if (parts[0].Contains("Content-Transfer-Encoding: base64", StringComparison.OrdinalIgnoreCase))
        body = Encoding.UTF8.GetString(Convert.FromBase64String(body.Replace("\n", "")));
    return $"{subject.Trim()} | {body}";
}
