using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Newtonsoft.Json;
using Core.Cheats;
using static Core.Cheats.CheatsManager;

namespace Core.Console
{
    /// <summary>
    /// Serves the console over local HTTP with JSON bodies: status, commands, variables, logs,
    /// bindings and autocomplete.
    /// </summary>
    public class RestServer : IDisposable
    {
        private const int DefaultPort = 55555;

        private static readonly JsonSerializer _jsonSerializer = new JsonSerializer()
        {
            MissingMemberHandling = MissingMemberHandling.Ignore
        };

        private readonly HttpListener _listener;
        private readonly CancellationTokenSource _cancellationTokenSource;
        private Guid _guid;
        private readonly Func<Guid, LogEntry[]> _logsGetter;
        private readonly CheatsManager _cheatsManager;

        public int Port { get; }
        private static readonly Queue<LogEntry> NullEntries = new Queue<LogEntry>();

        public struct ProcessStatus
        {
            public Guid Guid { get; set; }

            public bool IsEditor { get; set; }

            public bool IsPlaying { get; set; }

            public bool IsHeadless { get; set; }

            public string[] LoadedMaps { get; set; }

            public int ProcessID { get; set; }
        }

        internal RestServer(int port, Func<Guid, LogEntry[]> logGetter, CheatsManager cheatsManager)
        {
            Port = port;
            // This guid is new for each server instance and is reported by /status, so a client
            // can tell when the process has restarted.
            _guid = Guid.NewGuid();
            _logsGetter = logGetter;
            _cheatsManager = cheatsManager;
            _cancellationTokenSource = new CancellationTokenSource();
            _listener = new HttpListener();
            // Only requests addressed to the host name localhost match this prefix.
            _listener.Prefixes.Add($"http://localhost:{port}/");
            _listener.Start();

            // The task is discarded so the constructor returns once listening starts. Errors
            // thrown by the loop are not observed here.
            _ = Listen(_cancellationTokenSource.Token);
        }

        public void Dispose()
        {
            // Abort must come before Cancel. The loop is blocked in GetContextAsync, which takes
            // no token, so only stopping the listener ends that wait.
            _listener.Abort();
            _listener.Close();
            _cancellationTokenSource.Cancel();
            _cancellationTokenSource.Dispose();
        }

        private async Task Listen(CancellationToken cancellationToken)
        {
            // The token is checked only between requests.
            while (!cancellationToken.IsCancellationRequested)
            {
                var context = await _listener.GetContextAsync();

                // This call is not awaited, so requests run concurrently and a slow command does
                // not delay accepting the next one.
                ProcessRequest(context);
            }
        }

        /// <summary>
        /// This is async void, so nothing awaits it. Failures inside the switch are reported by the
        /// catch below, and disposing the response at the end sends it.
        /// </summary>
        private async void ProcessRequest(HttpListenerContext context)
        {
            using (var resp = context.Response)
            {
                resp.ContentType = "application/json";
                // Browsers attach Origin to cross-origin and most POST requests. Refusing any
                // request that carries it keeps browser pages from driving the console, while
                // tools that send no Origin are served.
                if (context.Request.Headers["Origin"] != null)
                {
                    resp.StatusCode = 403;
                    resp.KeepAlive = false;
                    return;
                }

                try
                {
                    // Unknown paths and /metric fall through with the default 200 status and an
                    // empty body.
                    switch (context.Request.Url.AbsolutePath)
                    {
                        case "/status":
                        {
                            Status(resp);
                            break;
                        }
                        case "/issue":
                        {
                            using var sr = new StreamReader(context.Request.InputStream);
                            using var jsonReader = new JsonTextReader(sr);
                            var info = _jsonSerializer.Deserialize<ExecuteCommandInfo>(jsonReader);
                            await IssueCommand(resp, info);
                            break;
                        }
                        case "/getVar":
                        {
                            using var sr = new StreamReader(context.Request.InputStream);
                            using var jsonReader = new JsonTextReader(sr);
                            var info = _jsonSerializer.Deserialize<GetVariableInfo>(jsonReader);
                            await GetVariable(resp, info);
                            break;
                        }
                        case "/setVar":
                        {
                            using var sr = new StreamReader(context.Request.InputStream);
                            using var jsonReader = new JsonTextReader(sr);
                            var info = _jsonSerializer.Deserialize<SetVariableInfo>(jsonReader);
                            await SetVariable(resp, info);
                            break;
                        }
                        case "/logs":
                        {
                            using var sr = new StreamReader(context.Request.InputStream);
                            // The body is the client's console guid as plain text. A body that
                            // does not parse leaves an empty 200 response.
                            string maybeGuid = await sr.ReadToEndAsync();
                            if (Guid.TryParse(maybeGuid, out Guid result) is false)
                                break;

                            SendLogs(resp, result);
                            break;
                        }
                        case "/known":
                        {
                            await GetKnown(context);
                            break;
                        }
                        case "/bindings":
                        {
                            await GetBindings(context);
                            break;
                        }
                        case "/external":
                        {
                            using var sr = new StreamReader(context.Request.InputStream);
                            using var jsonReader = new JsonTextReader(sr);
                            var info = _jsonSerializer.Deserialize<ExecuteExternalInfo>(jsonReader);
                            await IssueExternal(resp, info);
                            break;
                        }
                        case "/metric":
                        {
                            break;
                        }
                        case "/autocomplete":
                        {
                            using var sr = new StreamReader(context.Request.InputStream);
                            string command = await sr.ReadToEndAsync();
                            await Autocomplete(resp, command);
                            break;
                        }

                    }
                }
                catch(Exception e)
                {
                    // The exception itself is returned as JSON with status 500.
                    resp.StatusCode = 500;
                    using var streamWriter = new StreamWriter(resp.OutputStream);
                    using var jsonTextWriter = new JsonTextWriter(streamWriter);
                    _jsonSerializer.Serialize(jsonTextWriter, e);
                }
            }
        }

        private void SendLogs(HttpListenerResponse resp, Guid guid)
        {
            // The status has to be set before writing, because headers go out with the first body
            // bytes.
            resp.StatusCode = 200;
            using var writer = new StreamWriter(resp.OutputStream);
            _jsonSerializer.Serialize(writer, _logsGetter(guid));
        }

        private async Task IssueCommand(HttpListenerResponse resp, ExecuteCommandInfo info)
        {
            var res = await _cheatsManager.ExecCheat(info.Cheat);

            resp.StatusCode = 200;
            using var streamWriter = new StreamWriter(resp.OutputStream);
            using var jsonTextWriter = new JsonTextWriter(streamWriter);
            _jsonSerializer.Serialize(jsonTextWriter, res);
        }

        private async Task IssueExternal(HttpListenerResponse resp, ExecuteExternalInfo info)
        {
            var res = await _cheatsManager.ExecExternalCommand(info.CommandLine);

            resp.StatusCode = 200;
            using var streamWriter = new StreamWriter(resp.OutputStream);
            using var jsonTextWriter = new JsonTextWriter(streamWriter);
            _jsonSerializer.Serialize(jsonTextWriter, res);
        }

        private Task Autocomplete(HttpListenerResponse resp, string command)
        {
            var resultDescriptions = _cheatsManager.Autocomplete(command);
            resp.StatusCode = 200;
            using var streamWriter = new StreamWriter(resp.OutputStream);
            using var jsonTextWriter = new JsonTextWriter(streamWriter);
            _jsonSerializer.Serialize(jsonTextWriter, resultDescriptions);
            return Task.CompletedTask;
        }

        /// <summary>
        /// No status is set here, so the response goes out with the default 200.
        /// </summary>
        private Task GetKnown(HttpListenerContext context)
        {
            var descriptions = _cheatsManager.GetAll();
            using var streamWriter = new StreamWriter(context.Response.OutputStream);
            using var jsonTextWriter = new JsonTextWriter(streamWriter);
            _jsonSerializer.Serialize(jsonTextWriter, descriptions);
            return Task.CompletedTask;
        }

        private Task GetBindings(HttpListenerContext context)
        {
            // Only the binding keys are sent, not the cheats bound to them.
            var bindings = EventBus.CheatsByKeyBindings.Keys.ToArray();
            using var streamWriter = new StreamWriter(context.Response.OutputStream);
            using var jsonTextWriter = new JsonTextWriter(streamWriter);
            _jsonSerializer.Serialize(jsonTextWriter, bindings);
            return Task.CompletedTask;
        }

        private async Task GetVariable(HttpListenerResponse resp, GetVariableInfo data)
        {
            var variableValue = await CheatsManager.GetVariable(data.Command, data.Name);

            resp.StatusCode = 200;
            using var streamWriter = new StreamWriter(resp.OutputStream);
            using var jsonTextWriter = new JsonTextWriter(streamWriter);
            // The value is wrapped as {Message: value} so every variable reply has the same shape.
            _jsonSerializer.Serialize(jsonTextWriter, new {Message = variableValue});
        }

        private async Task SetVariable(HttpListenerResponse resp, SetVariableInfo data)
        {
            await CheatsManager.SetVariable(data.Command, data.Name, data.Value);

            resp.StatusCode = 200;
            using var streamWriter = new StreamWriter(resp.OutputStream);
            using var jsonTextWriter = new JsonTextWriter(streamWriter);
            _jsonSerializer.Serialize(jsonTextWriter, new {Message = $"{data.Name} is now {data.Value}"});
        }

        private string[] GetMaps()
        {
            // Scenes are read by index. Invalid scenes are dropped and each remaining scene is
            // reported by its path.
            int count = SceneManager.sceneCount;
            var scenes = new Scene[count];

            for (int i = 0; i < count; ++i)
            {
                scenes[i] = SceneManager.GetSceneAt(i);
            }

            return scenes.Where(s => s.IsValid())
                .Select(s => s.path).ToArray();
        }

        private ProcessStatus GetStatus()
        {
            return new ProcessStatus
            {
                Guid = _guid,
                IsEditor = Application.isEditor,
                IsPlaying = Application.isPlaying,
                IsHeadless = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null,
                LoadedMaps = GetMaps(),
                ProcessID = System.Diagnostics.Process.GetCurrentProcess().Id
            };
        }

        private void Status(HttpListenerResponse resp)
        {
            resp.StatusCode = 200;
            using var writer = new StreamWriter(resp.OutputStream);
            _jsonSerializer.Serialize(writer, GetStatus());
        }
    }
}
