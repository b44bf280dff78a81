// Stand-in for CydeDor's three web services, on one HttpListener at http://127.0.0.1:{port}/:
// the account sign-in service (/_desktop/…), the update download server (/downloads/…) and the
// usage statistics endpoint (/api/desktop-usage/…).
//
//   CydeDor.Services.exe --port N --member EMAIL --downloads FOLDER [--store-session]
//
// --member names the member signed in on the website, whom a browser visit to the sign-in link
// authorizes. --store-session signs that member in on this PC at start, storing the session where
// LoopPair keeps it, as a finished browser sign-in would. Relay plans are billing: every member is
// on the Free plan until a line "plan EMAIL PLAN" on standard input sets one ("plan EMAIL" alone
// takes it back). Each usage report is printed as one line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;

static class Program
{
    static readonly object Gate = new object();
    static readonly Dictionary<string, Start> Starts = new Dictionary<string, Start>();
    static readonly Dictionary<string, string> Sessions = new Dictionary<string, string>();
    static readonly Dictionary<string, string> Plans = new Dictionary<string, string>();
    static string member = "member@example.com";
    static string downloads = ".";

    static void Main(string[] args)
    {
        var port = 0;
        var storeSession = false;
        for (var index = 0; index < args.Length; index++)
        {
            if (args[index] == "--port") port = int.Parse(args[++index]);
            else if (args[index] == "--member") member = args[++index];
            else if (args[index] == "--downloads") downloads = args[++index];
            else if (args[index] == "--store-session") storeSession = true;
        }
        if (storeSession) StoreSession(NewSession(member));
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.WriteLine("listening on http://127.0.0.1:" + port + "/ as " + member);
        Task.Run(() => Accept(listener));
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            var words = line.Split(' ');
            if (words.Length >= 2 && words[0] == "plan")
                lock (Gate) Plans[words[1]] = words.Length > 2 ? words[2] : null;
        }
        // With its input closed it serves on until it is stopped.
        System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
    }

    static async Task Accept(HttpListener listener)
    {
        while (listener.IsListening)
        {
            var context = await listener.GetContextAsync();
            var _ = Task.Run(() => Handle(context));
        }
    }

    static void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url.AbsolutePath;
        string body;
        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
        try
        {
            if (path.StartsWith("/_desktop/", StringComparison.Ordinal)) Account(context, request.HttpMethod + " " + path.Substring(10), body);
            else if (path.StartsWith("/downloads/", StringComparison.Ordinal) && request.HttpMethod == "GET") Download(context, path.Substring(11));
            else if (path.StartsWith("/api/desktop-usage/", StringComparison.Ordinal) && request.HttpMethod == "POST")
            {
                Console.WriteLine("usage " + path.Substring(19) + " session=" + request.Headers["X-CydeDor-Usage-Session"] + " email=" + Uri.UnescapeDataString(request.Headers["X-CydeDor-Usage-Email"] ?? "") + " body=" + body);
                Reply(context, 200, "{}");
            }
            else Reply(context, 404, "{}");
        }
        catch (SerializationException) { Reply(context, 400, "{}"); }
    }

    static void Account(HttpListenerContext context, string route, string body)
    {
        var bearer = (context.Request.Headers["Authorization"] ?? "").Replace("Bearer ", "");
        string email;
        lock (Gate)
        {
            Sessions.TryGetValue(bearer, out email);
            switch (route)
            {
                case "POST start":
                    var start = Read<Start>(body);
                    var id = Random(16);
                    Starts[id] = start;
                    Reply(context, 200, "{\"id\":\"" + id + "\",\"expiresIn\":300}");
                    return;
                case "GET link":
                    // The browser's visit: the member signed in on the website authorizes the PC.
                    Start visited;
                    if (!Starts.TryGetValue(context.Request.QueryString["id"] ?? "", out visited)) { Reply(context, 404, "{}"); return; }
                    visited.Code = Random(32);
                    context.Response.Redirect("http://127.0.0.1:" + visited.Port + "/looppair/callback?state=" + visited.State + "&code=" + visited.Code);
                    context.Response.Close();
                    return;
                case "POST exchange":
                    var exchange = Read<Start>(body);
                    Start started;
                    if (exchange.Id == null || !Starts.TryGetValue(exchange.Id, out started) || started.Code == null || started.Code != exchange.Code) { Reply(context, 404, "{}"); return; }
                    if (Sha256(exchange.Verifier ?? "") != started.Challenge) { Reply(context, 400, "{}"); return; }
                    Starts.Remove(exchange.Id);
                    Reply(context, 200, "{\"token\":\"" + NewSession(member) + "\",\"member\":" + Member(member) + "}");
                    return;
            }
            if (email == null) { Reply(context, 401, "{}"); return; }
            switch (route)
            {
                case "GET session":
                    Reply(context, 200, "{\"member\":" + Member(email) + "}");
                    return;
                case "DELETE session":
                    Sessions.Remove(bearer);
                    Reply(context, 200, "{}");
                    return;
                case "GET relay-summary":
                    string plan;
                    Plans.TryGetValue(email, out plan);
                    Reply(context, 200, "{\"monthlySubscription\":false,\"subscriptionPlan\":" + (plan == null ? "null" : "\"" + plan + "\"") + ",\"redeemedMinutes\":0,\"testPassActive\":false,\"testPassDays\":0,\"passDays\":0}");
                    return;
            }
        }
        Reply(context, 404, "{}");
    }

    static void Download(HttpListenerContext context, string name)
    {
        var file = Path.Combine(downloads, Path.GetFileName(Uri.UnescapeDataString(name)));
        if (!File.Exists(file)) { Reply(context, 404, "{}"); return; }
        var bytes = File.ReadAllBytes(file);
        context.Response.ContentType = name.EndsWith(".json", StringComparison.Ordinal) ? "application/json" : "application/octet-stream";
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }

    static string NewSession(string email)
    {
        var token = Random(16) + "." + Random(32);
        lock (Gate) Sessions[token] = email;
        return token;
    }

    /// <summary>
    /// Stores a session as LoopPair does: DPAPI-protected bytes under HKCU\Software\CydeDor.
    /// </summary>
    static void StoreSession(string token)
    {
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\CydeDor"))
            key.SetValue("DesktopSession", ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser), RegistryValueKind.Binary);
    }

    static string Member(string email)
    {
        return "{\"id\":\"member-" + Sha256(email).Substring(0, 8) + "\",\"email\":\"" + email + "\"}";
    }

    static void Reply(HttpListenerContext context, int status, string json)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }

    static T Read<T>(string json)
    {
        using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
    }

    static string Random(int bytes)
    {
        var value = new byte[bytes];
        using (var generator = RandomNumberGenerator.Create()) generator.GetBytes(value);
        return Hex(value);
    }

    static string Sha256(string text)
    {
        using (var hash = SHA256.Create()) return Hex(hash.ComputeHash(Encoding.UTF8.GetBytes(text)));
    }

    static string Hex(byte[] value) { return BitConverter.ToString(value).Replace("-", "").ToLowerInvariant(); }

    /// <summary>
    /// A sign-in in progress, and the fields of the start and exchange requests.
    /// </summary>
    [DataContract]
    sealed class Start
    {
        [DataMember(Name = "challenge")] public string Challenge { get; set; }
        [DataMember(Name = "state")] public string State { get; set; }
        [DataMember(Name = "port")] public int Port { get; set; }
        [DataMember(Name = "id")] public string Id { get; set; }
        [DataMember(Name = "verifier")] public string Verifier { get; set; }
        [DataMember(Name = "code")] public string Code { get; set; }
    }
}
