// StravaAPI: links the rider's Strava account (OAuth in the browser, with the redirect caught on
// 127.0.0.1) and uploads finished activities to it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace SoltaRex
{
    public static class StravaAPI
    {
        private const string CLIENT_ID = "YOUR_CLIENT_ID";
        private const string CLIENT_SECRET = "YOUR_CLIENT_SECRET";
        /// <summary>
        /// One client is shared by the token requests and the API calls. Each call builds its own
        /// request, so authorization is set per request and not on the client.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();
        /// <summary>
        /// The listener of the latest Authenticate. Only one waits for a redirect at a time, and
        /// ReceiveCode closes it after one request.
        /// </summary>
        private static HttpListener redirectListener;

        /// <summary>
        /// Opens Strava's authorization page in the browser. When the rider allows access, Strava
        /// redirects to a local listener with a code, which is exchanged for the tokens kept in the ini.
        /// </summary>
        public static void Authenticate()
        {
            // An earlier listener still waiting is closed. Its pending wait then ends in
            // ReceiveCode's catch, which logs a failure.
            redirectListener?.Close();
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string redirectUri = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            redirectListener = new HttpListener();
            redirectListener.Prefixes.Add(redirectUri);
            redirectListener.Start();
            // Not awaited: the code is received in the background, and Authenticate returns as
            // soon as the browser is launched.
            _ = ReceiveCode(redirectListener);

            string url = $"{Config.StravaURL}/oauth/authorize?client_id={CLIENT_ID}&redirect_uri={Uri.EscapeDataString(redirectUri)}&response_type=code&scope=activity:write,read";
            try
            {
                // On .NET Framework, Process.Start with a URL opens the default browser. If it
                // fails, the logged URL lets the rider open the page by hand.
                Process.Start(url);
            }
            catch (Exception ex)
            {
                Log.Information($"Unable to open the browser ({ex.Message}). Open {url} to link Strava");
            }
        }

        /// <summary>
        /// Serves exactly one request on the listener. When it holds a code, the code is exchanged
        /// for tokens; when it has none, Strava's error parameter is logged.
        /// </summary>
        private static async Task ReceiveCode(HttpListener listener)
        {
            try
            {
                HttpListenerContext context = await listener.GetContextAsync();
                string code = context.Request.QueryString["code"];
                // The page is written and the response closed before the token exchange, so the
                // browser gets its answer without waiting for Strava.
                byte[] page = Encoding.UTF8.GetBytes(code != null ? "Strava linked. You can close this page." : "Strava not linked.");
                context.Response.ContentType = "text/plain; charset=utf-8";
                context.Response.OutputStream.Write(page, 0, page.Length);
                context.Response.Close();
                if (code != null)
                    await RequestTokens(new Dictionary<string, string> { { "grant_type", "authorization_code" }, { "code", code } });
                else
                    Log.Error($"Strava authorization refused: {context.Request.QueryString["error"]}");
            }
            catch (Exception ex)
            {
                Log.Error($"Strava authorization failed: {ex.Message}");
            }
            // Reached after success, refusal or exception alike, so the port is always released.
            listener.Close();
        }

        /// <summary>
        /// Asks /oauth/token for new tokens (from a code or the refresh token) and keeps them.
        /// </summary>
        private static async Task<bool> RequestTokens(Dictionary<string, string> grant)
        {
            // The client credentials are added to the caller's dictionary. This serves both the
            // authorization_code grant and the refresh_token grant.
            grant["client_id"] = CLIENT_ID;
            grant["client_secret"] = CLIENT_SECRET;
            using (HttpResponseMessage response = await httpClient.PostAsync(Config.StravaURL + "/oauth/token", new FormUrlEncodedContent(grant)))
            {
                string body = await response.Content.ReadAsStringAsync();
                // On failure the stored tokens are left as they were, and false is returned.
                if (!response.IsSuccessStatusCode)
                {
                    Log.Error($"Strava token request failed: {(int)response.StatusCode} {body}");
                    return false;
                }
                // A body without one of the three fields throws here. RequestTokens catches
                // nothing itself; ReceiveCode, CheckConnection and Upload catch and log such
                // errors.
                JObject tokens = JObject.Parse(body);
                // expires_at is in Unix seconds, the unit GetAccessToken compares it against.
                Config.SetStravaTokens((string)tokens["access_token"], (string)tokens["refresh_token"], (long)tokens["expires_at"]);
                Log.Information("Strava tokens received");
                return true;
            }
        }

        /// <summary>
        /// The access token, refreshed first when it has expired; null when no account is linked.
        /// </summary>
        private static async Task<string> GetAccessToken()
        {
            // An empty refresh token means no account has been linked.
            if (Config.StravaRefreshToken == "")
                return null;
            // A token counts as expired once its expiry second is reached: expires_at 1000 at time
            // 1000 triggers a refresh. A failed refresh gives null, which callers treat as not
            // linked.
            if (Config.StravaTokenExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                && !await RequestTokens(new Dictionary<string, string> { { "grant_type", "refresh_token" }, { "refresh_token", Config.StravaRefreshToken } }))
                return null;
            // After a refresh, RequestTokens has already stored the new access token in Config.
            return Config.StravaAccessToken;
        }

        private static async Task<HttpResponseMessage> Send(HttpMethod method, string path, string accessToken, HttpContent content = null)
        {
            HttpRequestMessage request = new HttpRequestMessage(method, Config.StravaURL + path) { Content = content };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            return await httpClient.SendAsync(request);
        }

        /// <summary>
        /// Checks that the linked account answers, and tells the menu.
        /// </summary>
        public static async Task CheckConnection()
        {
            // Any failure, including an exception, reports not connected. The menu is told in
            // every case.
            bool connected = false;
            try
            {
                string accessToken = await GetAccessToken();
                if (accessToken != null)
                {
                    // The athlete endpoint is used only as a probe; any success status counts as
                    // connected.
                    using (HttpResponseMessage response = await Send(HttpMethod.Get, "/api/v3/athlete", accessToken))
                        connected = response.IsSuccessStatusCode;
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Strava connection check failed: {ex.Message}");
            }
            Log.Information($"Strava connected: {connected}");
            UI.Menus.StravaConnected(connected);
        }

        /// <summary>
        /// Uploads a FIT activity file to the linked account. Nothing is sent without a file or an account.
        /// </summary>
        public static async Task Upload(string file, string name, string description)
        {
            if (file == null)
                return;
            try
            {
                string accessToken = await GetAccessToken();
                if (accessToken == null)
                {
                    Log.Information($"Strava not linked, {file} not uploaded");
                    return;
                }
                using (MultipartFormDataContent content = new MultipartFormDataContent())
                {
                    // The whole file is read into memory and sent under its own file name. A null
                    // name or description is sent as an empty field.
                    content.Add(new ByteArrayContent(File.ReadAllBytes(file)), "file", Path.GetFileName(file));
                    content.Add(new StringContent(name ?? ""), "name");
                    content.Add(new StringContent(description ?? ""), "description");
                    content.Add(new StringContent("fit"), "data_type");
                    using (HttpResponseMessage response = await Send(HttpMethod.Post, "/api/v3/uploads", accessToken, content))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            Log.Information($"{file} uploaded to Strava");
                            GTA.UI.Notification.PostTicker(Utils.Format(Properties.Strings.SuccessfulStravaUpload), true, true);
                        }
                        else
                        {
                            Log.Error($"Strava upload of {file} failed: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from reading the file or from the network are logged and not rethrown, so
                // the returned task always completes normally.
                Log.Error($"Strava upload of {file} failed: {ex.Message}");
            }
        }
    }
}
