// NetGSM stand-in for this machine: takes POST /sms/rest/v2/send as the service sends it, checks the
// Basic credentials and the batch, appends each accepted message to the outbox file and answers in
// the provider's JSON. Arguments: user password [port] [outbox file].
using System.Net;
using System.Text;
using System.Text.Json;

string user = args[0], password = args[1];
string port = args.Length > 2 ? args[2] : "8080";
string outbox = args.Length > 3 ? args[3] : "netgsm-outbox.txt";
long jobId = DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond;

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"NetGSM listening on 127.0.0.1:{port}");
while (true)
{
    var ctx = listener.GetContext();
    string code = "00", description = "queued", job = null;
    if (ctx.Request.HttpMethod != "POST" || ctx.Request.Url.AbsolutePath != "/sms/rest/v2/send")
    {
        ctx.Response.StatusCode = 404;
        ctx.Response.Close();
        continue;
    }
    var auth = ctx.Request.Headers["Authorization"] ?? "";
    string credential = auth.StartsWith("Basic ") ? Encoding.ASCII.GetString(Convert.FromBase64String(auth.Substring(6))) : "";
    try
    {
        using var body = JsonDocument.Parse(new StreamReader(ctx.Request.InputStream).ReadToEnd());
        var root = body.RootElement;
        var messages = root.TryGetProperty("messages", out var m) && m.ValueKind == JsonValueKind.Array ? m.EnumerateArray().ToList() : new();
        if (credential != user + ":" + password) (code, description) = ("30", "invalid credentials");
        else if (string.IsNullOrWhiteSpace(root.TryGetProperty("msgheader", out var h) ? h.GetString() : null)) (code, description) = ("40", "empty message header");
        else if (messages.Count == 0) (code, description) = ("50", "no messages");
        else if (messages.Any(x => string.IsNullOrWhiteSpace(x.GetProperty("no").GetString()) || string.IsNullOrWhiteSpace(x.GetProperty("msg").GetString())))
            (code, description) = ("20", "message without number or text");
        else
        {
            job = (++jobId).ToString();
            // Accepted messages are only appended to the outbox file, one tab-separated line of
            // job id, number and text each, and nothing is delivered, unlike NetGSM, which sends
            // them as SMS.
            File.AppendAllLines(outbox, messages.Select(x => $"{job}\t{x.GetProperty("no").GetString()}\t{x.GetProperty("msg").GetString()}"));
        }
    }
    catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
    {
        (code, description) = ("70", "invalid request: " + e.Message);
    }
    var answer = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { code, jobid = job, description }));
    ctx.Response.ContentType = "application/json";
    ctx.Response.OutputStream.Write(answer);
    ctx.Response.Close();
}
