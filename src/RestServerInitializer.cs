using System;
using Owlcat.Runtime.Core.Logging;
using UnityEngine;
using Core.Cheats;
using static Core.Cheats.CheatsManager;

namespace Core.Console
{
    public static class RestServerInitializer
    {
        private static RestServer _server;

        /// <summary>
        /// A zero, negative or unparsable port disables the server. A second call leaves the
        /// running server alone.
        /// </summary>
        private static void Init()
        {
            // The sink is created first but registered only when a server actually starts.
            var logSink = new ConsoleLogSink();

            var port = ParseDefaultPort();
            if (port <= 0)
            {
                SimpleLog.Log("REST server is ***disabled***!", nameof(RestServer));
                return;
            }

            if (_server != null)
            {
                SimpleLog.Log("REST server was ***already running***!", nameof(RestServer));
                return;
            }

            LogChannelFactory.AddLogSink(logSink);
            // Poll is passed as the log getter, so /logs reads and drains this sink.
            _server = new RestServer(port, logSink.Poll, CheatsManager.Instance);

            SimpleLog.Log($"REST server is launched at :{port}!", nameof(RestServer));
        }

        public static async void RuntimeInit()
        {
            try
            {
                Init();
                await UniTaskAwaiters.WaitUntilInitialized();
            }
            catch (Exception e)
            {
                Debug.LogError($"{nameof(RestServerInitializer)}::{nameof(RuntimeInit)} Failed. More:\n\n{e}");
            }
        }

        private static async void EditorTimeInit()
        {
            try
            {
                Init();
                await UniTaskAwaiters.WaitUntilInitialized();
            }
            catch (Exception e)
            {
                Debug.LogError($"{nameof(RestServerInitializer)}::{nameof(EditorTimeInit)} Failed. More:\n\n{e}");
            }
        }

        private static int ParseDefaultPort()
        {
            // The environment variable takes precedence over the command line.
            var port = Environment.GetEnvironmentVariable("RL_REST_PORT");
            if (port == null)
            {
                var args = Environment.GetCommandLineArgs();
                // The match is a case-insensitive substring and the value is the following
                // argument. The last argument is skipped because nothing follows it.
                for (int i = 0; i < args.Length - 1; ++i)
                {
                    if (args[i].IndexOf("-RL_REST_PORT", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        port = args[i + 1].Trim();
                        break;
                    }
                }
            }
            // A missing or non-numeric value yields -1, which disables the server.
            return int.TryParse(port, out var restPort) ? restPort : -1;
        }
    }
}
