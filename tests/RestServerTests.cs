using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Core.Cheats;
using Core.Console;
using Newtonsoft.Json.Linq;
using Owlcat.Runtime.Core.Logging;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // The test does the host's part once: it adds its cheats, loads a map and starts the server from RL_REST_PORT.
    public class RestServerTests
    {
        private static readonly int Port = FreePort();
        private static readonly HttpClient Client = new HttpClient { BaseAddress = new Uri($"http://localhost:{Port}/") };
        private static string _mode = "fast";

        static RestServerTests()
        {
            CheatsManager.Instance.AddCheat("say", "say <words>: logs the words", args =>
            {
                SimpleLog.Log(string.Join(" ", args), "Test");
                return args.Length;
            });
            CheatsManager.Instance.AddCheat("sum", "sum <a> <b>", args => int.Parse(args[0]) + int.Parse(args[1]));
            CheatsManager.AddVariable("game", "mode", () => _mode, value => _mode = value);
            EventBus.CheatsByKeyBindings["F5"] = "say quick save";
            SceneManager.LoadScene("Assets/Maps/Test.unity");
            Environment.SetEnvironmentVariable("RL_REST_PORT", Port.ToString());
            RestServerInitializer.RuntimeInit();
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static async Task<(HttpStatusCode Status, string Body)> Send(string path, string body = null)
        {
            var response = body == null
                ? await Client.GetAsync(path)
                : await Client.PostAsync(path, new StringContent(body));
            return (response.StatusCode, await response.Content.ReadAsStringAsync());
        }

        private static async Task<string> Logs() => (await Send("logs", Guid.NewGuid().ToString())).Body;

        [Fact]
        public async Task StatusFromEnvironmentPort()
        {
            var status = JObject.Parse((await Send("status")).Body);
            Assert.NotEqual(Guid.Empty, (Guid)status["Guid"]);
            Assert.False((bool)status["IsEditor"]);
            Assert.True((bool)status["IsPlaying"]);
            Assert.False((bool)status["IsHeadless"]);
            Assert.Equal(new[] { "Assets/Maps/Test.unity" }, status["LoadedMaps"].ToObject<string[]>());
            Assert.Equal(Environment.ProcessId, (int)status["ProcessID"]);
        }

        [Fact]
        public async Task StartFromCommandLineOfHeadlessPlayer()
        {
            var port = FreePort();
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            foreach (var argument in new[] { Path.Combine(AppContext.BaseDirectory, "Example.dll"), "-nographics", "-RL_REST_PORT", port.ToString() })
                start.ArgumentList.Add(argument);
            start.Environment.Remove("RL_REST_PORT");
            using var example = Process.Start(start);
            try
            {
                Assert.Equal($"[RestServer] REST server is launched at :{port}!", await example.StandardOutput.ReadLineAsync());
                using var client = new HttpClient();
                var status = JObject.Parse(await client.GetStringAsync($"http://localhost:{port}/status"));
                Assert.True((bool)status["IsHeadless"]);
                Assert.Equal(example.Id, (int)status["ProcessID"]);
            }
            finally
            {
                example.Kill();
            }
        }

        [Fact]
        public async Task StartWithoutPortOrWithBadPortIsDisabledAndSecondStartIsRefused()
        {
            try
            {
                foreach (var port in new[] { null, "abc" })
                {
                    Environment.SetEnvironmentVariable("RL_REST_PORT", port);
                    RestServerInitializer.RuntimeInit();
                }
                Environment.SetEnvironmentVariable("RL_REST_PORT", FreePort().ToString());
                RestServerInitializer.RuntimeInit();
            }
            finally
            {
                Environment.SetEnvironmentVariable("RL_REST_PORT", Port.ToString());
            }

            var logs = await Logs();
            Assert.Equal(2, logs.Split("REST server is ***disabled***!").Length - 1);
            Assert.Contains("REST server was ***already running***!", logs);
            Assert.Equal(HttpStatusCode.OK, (await Send("status")).Status);
        }

        [Fact]
        public async Task LogsHoldLaunchAndCheatLinesOnlyForAGuid()
        {
            Assert.Equal("2", (await Send("issue", "{\"Cheat\":\"SAY hello there\"}")).Body);
            var logs = JArray.Parse(await Logs());
            Assert.Contains(logs, e => (string)e["Message"] == $"REST server is launched at :{Port}!");
            Assert.Contains(logs, e => (string)e["Message"] == "hello there" && (string)e["Channel"] == "Test");

            Assert.Equal((HttpStatusCode.OK, ""), await Send("logs", "not a guid"));
        }

        [Fact]
        public async Task IssueRunsTheNamedCheatOrAnswers500()
        {
            Assert.Equal("7", (await Send("issue", "{\"Cheat\":\"sum 3 4\"}")).Body);

            var unknown = await Send("issue", "{\"Cheat\":\"fly 10\"}");
            Assert.Equal(HttpStatusCode.InternalServerError, unknown.Status);
            Assert.Contains("Unknown cheat 'fly'", (string)JObject.Parse(unknown.Body)["Message"]);
            Assert.Equal(HttpStatusCode.InternalServerError, (await Send("issue", "{\"Cheat\":\"  \"}")).Status);

            var fromPage = new HttpRequestMessage(HttpMethod.Post, "issue") { Content = new StringContent("{\"Cheat\":\"say from a page\"}") };
            fromPage.Headers.Add("Origin", "http://example.com");
            Assert.Equal(HttpStatusCode.Forbidden, (await Client.SendAsync(fromPage)).StatusCode);
            Assert.DoesNotContain("from a page", await Logs());
        }

        [Fact]
        public async Task KnownAutocompleteAndBindingsListTheHostsCheats()
        {
            Assert.Equal("[{\"Name\":\"say\",\"Description\":\"say <words>: logs the words\"},{\"Name\":\"sum\",\"Description\":\"sum <a> <b>\"}]",
                (await Send("known")).Body);
            Assert.Equal(new[] { "sum" }, JArray.Parse((await Send("autocomplete", "SU")).Body).Select(c => (string)c["Name"]));
            Assert.Equal("[\"F5\"]", (await Send("bindings")).Body);
        }

        [Fact]
        public async Task SetVarChangesWhatGetVarReads()
        {
            Assert.Equal("{\"Message\":\"fast\"}", (await Send("getVar", "{\"Command\":\"game\",\"Name\":\"mode\"}")).Body);
            Assert.Equal("{\"Message\":\"mode is now slow\"}",
                (await Send("setVar", "{\"Command\":\"game\",\"Name\":\"mode\",\"Value\":\"slow\"}")).Body);
            Assert.Equal("{\"Message\":\"slow\"}", (await Send("getVar", "{\"Command\":\"game\",\"Name\":\"mode\"}")).Body);
            Assert.Equal(HttpStatusCode.InternalServerError, (await Send("getVar", "{\"Command\":\"game\",\"Name\":\"speed\"}")).Status);
        }

        [Fact]
        public async Task ExternalReturnsTheProgramsOutput()
        {
            Assert.Equal("\"hello\\n\"", (await Send("external", "{\"CommandLine\":\"echo hello\"}")).Body);
            Assert.Equal(HttpStatusCode.InternalServerError, (await Send("external", "{\"CommandLine\":\"no-such-program\"}")).Status);
        }
    }
}
