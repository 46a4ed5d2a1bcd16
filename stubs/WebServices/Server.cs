// Stand-in for the mod's web servers: a file host (courses, workouts, versions file), the log server,
// the telemetry server and a plain Strava sign-in and upload service, on 127.0.0.1 only.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;

namespace WebServices
{
    /// <summary>
    /// Serves the files of a root folder and stores what is posted to it under root/received/.
    /// </summary>
    public class Server
    {
        const string ATHLETE = "{\"id\":1,\"firstname\":\"Test\",\"lastname\":\"Rider\"}";
        const int TOKEN_LIFETIME = 21600;
        static readonly Dictionary<string, string> ContentTypes = new Dictionary<string, string>
        {
            { ".json", "application/json" }, { ".txt", "text/plain; charset=utf-8" }, { ".xml", "application/xml" },
            { ".zwo", "application/xml" }, { ".html", "text/html; charset=utf-8" }, { ".png", "image/png" },
            { ".jpg", "image/jpeg" },
        };

        HttpListener listener;
        string root;
        string received;
        // Issued Strava codes, refresh tokens and access tokens (value: expiry in unix seconds, 0 for none).
        readonly Dictionary<string, long> codes = new Dictionary<string, long>();
        readonly Dictionary<string, long> refreshTokens = new Dictionary<string, long>();
        readonly Dictionary<string, long> accessTokens = new Dictionary<string, long>();

        /// <summary>
        /// Port listened on (the free port picked when Start was given 0).
        /// </summary>
        public int Port { get; private set; }

        /// <summary>
        /// Starts serving root on http://127.0.0.1:port/ (port 0 picks a free port).
        /// </summary>
        public void Start(string root, int port)
        {
            this.root = Path.GetFullPath(root);
            received = Path.Combine(this.root, "received");
            Directory.CreateDirectory(Path.Combine(received, "strava"));
            var tokensFile = Path.Combine(received, "strava", "tokens.txt");
            if (File.Exists(tokensFile))
            {
                foreach (var f in File.ReadAllLines(tokensFile).Select(l => l.Split(' ')).Where(f => f.Length == 3))
                {
                    Tokens(f[0])[f[1]] = long.Parse(f[2]);
                }
            }
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Port = port;
            listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            new Thread(Run) { IsBackground = true, Name = "WebServices" }.Start();
        }

        /// <summary>
        /// Stops listening.
        /// </summary>
        public void Stop()
        {
            listener.Close();
        }

        void Run()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                var req = ctx.Request;
                int status = 500;
                try
                {
                    status = Handle(req, ctx.Response);
                    ctx.Response.Close();
                }
                catch (Exception e)
                {
                    Console.WriteLine("[web] error " + e.Message);
                    try
                    {
                        Reply(ctx.Response, 500, "text/plain", e.Message);
                        ctx.Response.Close();
                    }
                    catch (Exception)
                    {
                        // The client has gone, or the reply had already begun.
                        ctx.Response.Abort();
                    }
                }
                Console.WriteLine($"[web] {req.HttpMethod} {req.Url.AbsolutePath} {status}");
            }
        }

        int Handle(HttpListenerRequest req, HttpListenerResponse res)
        {
            var path = "/" + string.Join("/", req.Url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
            byte[] body;
            using (var ms = new MemoryStream())
            {
                req.InputStream.CopyTo(ms);
                body = ms.ToArray();
            }
            // The server redirects at once with a fresh code. It shows no sign-in or consent page
            // and checks neither client_id nor response_type, unlike Strava's authorize endpoint.
            if (req.HttpMethod == "GET" && path == "/oauth/authorize")
            {
                var q = req.QueryString;
                if (string.IsNullOrEmpty(q["redirect_uri"]))
                {
                    return Reply(res, 400, "text/plain", "redirect_uri missing");
                }
                var code = Issue("code", 0);
                res.RedirectLocation = q["redirect_uri"] + (q["redirect_uri"].Contains("?") ? "&" : "?") + "state=" + Uri.EscapeDataString(q["state"] ?? "")
                    + "&code=" + code + "&scope=" + Uri.EscapeDataString(q["scope"] ?? "");
                return Reply(res, 302, "text/plain", "");
            }
            if (req.HttpMethod == "GET" && path == "/api/v3/athlete")
            {
                // The reply is always the same fixed athlete, whichever valid token is sent,
                // unlike Strava, which returns the athlete the token belongs to.
                return Authorized(req) ? Reply(res, 200, "application/json", ATHLETE) : Unauthorized(res);
            }
            if (req.HttpMethod == "GET")
            {
                var file = Path.Combine(new[] { root }.Concat(path.Split('/').Skip(1).Select(Uri.UnescapeDataString)).ToArray());
                if (!File.Exists(file))
                {
                    return Reply(res, 404, "text/plain", "not found");
                }
                ContentTypes.TryGetValue(Path.GetExtension(file).ToLowerInvariant(), out var type);
                return Reply(res, 200, type ?? "application/octet-stream", File.ReadAllBytes(file));
            }
            if (req.HttpMethod != "POST")
            {
                return Reply(res, 405, "text/plain", "method not allowed");
            }
            if (path == "/wp-json/cyclelogs/v1/receive_logs")
            {
                var part = Multipart.Parse(req.ContentType, body).FirstOrDefault(p => p.Name == "logfile" && p.FileName != null);
                if (part == null)
                {
                    return Reply(res, 400, "text/plain", "logfile missing");
                }
                Store("logs", BaseName(part.FileName), part.Data);
                return Reply(res, 200, "application/json", "{\"result\":\"ok\"}");
            }
            if (path == "/api/LogTelemetryData")
            {
                var dir = Path.Combine(received, "telemetry");
                Directory.CreateDirectory(dir);
                Store("telemetry", (Directory.GetFiles(dir, "*.json").Length + 1) + ".json", body);
                return Reply(res, 200, "text/plain", "");
            }
            // client_id and client_secret are never checked, and a code stays usable after it has
            // been exchanged, unlike Strava, where a code can be exchanged only once.
            if (path == "/oauth/token")
            {
                var form = Form(req, body);
                var grant = form["grant_type"] == "refresh_token" ? form["refresh_token"] : form["code"];
                if (grant == null || !(form["grant_type"] == "refresh_token" ? refreshTokens : codes).ContainsKey(grant))
                {
                    return Reply(res, 400, "application/json", "{\"message\":\"Bad Request\",\"errors\":[{\"resource\":\"Application\",\"field\":\"grant\",\"code\":\"invalid\"}]}");
                }
                var refresh = form["grant_type"] == "refresh_token" ? grant : Issue("refresh", 0);
                var expires = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + TOKEN_LIFETIME;
                var access = Issue("access", expires);
                return Reply(res, 200, "application/json", $"{{\"token_type\":\"Bearer\",\"access_token\":\"{access}\",\"refresh_token\":\"{refresh}\","
                    + $"\"expires_at\":{expires},\"expires_in\":{TOKEN_LIFETIME},\"athlete\":{ATHLETE}}}");
            }
            // The uploaded file is only stored, never parsed or checked, and the reply always says
            // it is still being processed.
            if (path == "/api/v3/uploads")
            {
                if (!Authorized(req))
                {
                    return Unauthorized(res);
                }
                var parts = Multipart.Parse(req.ContentType, body);
                var file = parts.FirstOrDefault(p => p.Name == "file");
                if (file == null)
                {
                    return Reply(res, 400, "application/json", "{\"message\":\"Bad Request\",\"errors\":[{\"resource\":\"Upload\",\"field\":\"file\",\"code\":\"empty\"}]}");
                }
                var id = Directory.GetFiles(Path.Combine(received, "strava")).Count(f => Path.GetFileName(f) != "tokens.txt") + 1;
                // A missing data_type is accepted here and the file is named upload.fit. Otherwise
                // the data_type value becomes the file extension.
                var type = parts.FirstOrDefault(p => p.Name == "data_type");
                Store("strava", id + "-" + (file.FileName != null ? BaseName(file.FileName) : "upload." + (type != null ? Encoding.UTF8.GetString(type.Data) : "fit")), file.Data);
                return Reply(res, 201, "application/json", $"{{\"id\":{id},\"external_id\":null,\"error\":null,\"status\":\"Your activity is still being processed.\",\"activity_id\":null}}");
            }
            return Reply(res, 404, "text/plain", "not found");
        }

        Dictionary<string, long> Tokens(string kind)
        {
            return kind == "code" ? codes : kind == "refresh" ? refreshTokens : accessTokens;
        }

        /// <summary>
        /// Makes a new random code or token and records it in tokens.txt.
        /// </summary>
        string Issue(string kind, long expires)
        {
            var value = Guid.NewGuid().ToString("N");
            Tokens(kind)[value] = expires;
            File.AppendAllText(Path.Combine(received, "strava", "tokens.txt"), $"{kind} {value} {expires}\n");
            return value;
        }

        bool Authorized(HttpListenerRequest req)
        {
            var auth = req.Headers["Authorization"] ?? "";
            return auth.StartsWith("Bearer ") && accessTokens.TryGetValue(auth.Substring(7).Trim(), out var expires)
                && expires > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        static int Unauthorized(HttpListenerResponse res)
        {
            return Reply(res, 401, "application/json", "{\"message\":\"Authorization Error\",\"errors\":[{\"resource\":\"Athlete\",\"field\":\"access_token\",\"code\":\"invalid\"}]}");
        }

        /// <summary>
        /// Query string fields, plus the fields of a url-encoded or multipart body.
        /// </summary>
        static NameValueCollection Form(HttpListenerRequest req, byte[] body)
        {
            var form = new NameValueCollection(req.QueryString);
            if ((req.ContentType ?? "").StartsWith("multipart/form-data"))
            {
                foreach (var p in Multipart.Parse(req.ContentType, body))
                {
                    form[p.Name] = Encoding.UTF8.GetString(p.Data);
                }
            }
            else
            {
                form.Add(HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body)));
            }
            return form;
        }

        /// <summary>
        /// File name without its folder, for Windows or Unix paths.
        /// </summary>
        static string BaseName(string name)
        {
            return name.Substring(name.LastIndexOfAny(new[] { '\\', '/' }) + 1);
        }

        void Store(string folder, string name, byte[] data)
        {
            var dir = Path.Combine(received, folder);
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, name), data);
            Console.WriteLine($"[web] stored {(folder == "logs" ? "log" : folder)} {Path.Combine(dir, name)}");
        }

        static int Reply(HttpListenerResponse res, int status, string type, string text)
        {
            return Reply(res, status, type, Encoding.UTF8.GetBytes(text));
        }

        static int Reply(HttpListenerResponse res, int status, string type, byte[] data)
        {
            res.StatusCode = status;
            res.ContentType = type;
            res.ContentLength64 = data.Length;
            res.OutputStream.Write(data, 0, data.Length);
            return status;
        }
    }
}
