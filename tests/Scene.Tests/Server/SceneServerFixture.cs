/*
 * Runs the test server in the same process on loopback and lets tests call its endpoints and read
 * its state. The constructor builds the app with one account and port 0, so a free port is picked,
 * starts it synchronously, and then reads back the real base URL. Send fetches a fresh bearer
 * token before each authenticated request by posting the account's credentials to
 * /account/authorize, and Get and Post turn any status other than 200 into an exception. Dispose
 * closes the HTTP client, then stops and disposes the app.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using SceneServer;

namespace Scene.Tests.Server
{
    /// <summary>
    /// Starts the stand-in server in-process on a free loopback port, with one account, and reads
    /// what it holds through its own endpoints (with a token of its own, so the client's tokens stay
    /// untouched).
    /// </summary>
    public sealed class SceneServerFixture : IDisposable
    {
        public const string Email = "a@example.com";
        public const string Password = "password1";

        public readonly WebApplication App;
        public readonly string Url;
        private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public SceneServerFixture()
        {
            App = SceneServerApp.Build(new[] { "--urls", "http://127.0.0.1:0", "--account", Email + ":" + Password });
            App.StartAsync().GetAwaiter().GetResult();
            Url = SceneServerApp.BaseUrl(App);
        }

        public ServerState State
        {
            get { return SceneServerApp.State(App); }
        }

        public (int Status, JsonElement Body) Send(HttpMethod method, string path, HttpContent content = null, bool auth = true,
            string deviceId = null)
        {
            // Paths starting with "http" are used as they are; any other path is appended to the
            // base URL.
            var request = new HttpRequestMessage(method, path.StartsWith("http") ? path : Url + path) { Content = content };
            if (auth)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token());
            if (deviceId != null)
                request.Headers.Add("X-SCENE-UNIQUE-DEVICE-ID", deviceId);
            using (var response = _http.Send(request))
            {
                string text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                // An empty body gives a default JsonElement; otherwise the root is cloned so it
                // stays usable apart from the parsed document.
                var body = text.Length == 0 ? default(JsonElement) : JsonDocument.Parse(text).RootElement.Clone();
                return ((int)response.StatusCode, body);
            }
        }

        public JsonElement Get(string path, string deviceId = null)
        {
            var (status, body) = Send(HttpMethod.Get, path, deviceId: deviceId);
            // The message carries method, path, status and body, so a failing test shows what the
            // server answered.
            if (status != 200) throw new InvalidOperationException("GET " + path + " -> " + status + " " + body);
            return body;
        }

        public JsonElement Post(string path, HttpContent content)
        {
            var (status, body) = Send(HttpMethod.Post, path, content);
            if (status != 200) throw new InvalidOperationException("POST " + path + " -> " + status + " " + body);
            return body;
        }

        private string Token()
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "password", ["username"] = Email, ["password"] = Password,
            });
            // auth is false here, so Token does not call itself again.
            return Send(HttpMethod.Post, "/account/authorize", form, false).Body.GetProperty("access_token").GetString();
        }

        public void Dispose()
        {
            _http.Dispose();
            App.StopAsync().GetAwaiter().GetResult();
            ((IDisposable)App).Dispose();
        }
    }
}
