using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Threading;
using AlneVia.Utilities;
using ApiStandIn;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

// The tests share the settings folder, the secrets file and standard error
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlneVia.Tests
{
    /// <summary>
    /// The API stand-in hosted for the tests, settings pointed at it and the keys it wants
    /// </summary>
    public static class TestEnvironment
    {
        private static readonly Lazy<StandInServer> Server = new Lazy<StandInServer>(StartServer);
        private static readonly StringWriter RequestLog = new StringWriter();
        private static readonly Lazy<Dispatcher> UiDispatcher = new Lazy<Dispatcher>(Program.StartDispatcher);

        public static readonly string[] KeyNames = { "OpenAI.ApiKey", "Claude.ApiKey", "Gemini.ApiKey", "Grok.ApiKey", "ElevenLabs.ApiKey" };

        public static string BaseAddress => Server.Value.BaseAddress;

        /// <summary>
        /// The requests the stand-in got, one a line
        /// </summary>
        public static string Requests
        {
            get { lock (RequestLog) return RequestLog.ToString(); }
        }

        /// <summary>
        /// Default settings with every service's base address replaced by the stand-in's
        /// </summary>
        public static AppConfig CreateConfig()
        {
            var config = new AppConfig(NullLogger<AppConfig>.Instance);
            foreach (var name in new[] { "OpenAI", "Claude", "Gemini", "Grok", "ElevenLabs", "ElevenLabsVoices", "Embeddings" })
                config.SetValue("Endpoints." + name, PointAtStandIn(config.GetValue<string>("Endpoints." + name)));
            return config;
        }

        public static string PointAtStandIn(string text)
        {
            return text
                .Replace("https://api.openai.com/", BaseAddress + "openai/")
                .Replace("https://api.anthropic.com/", BaseAddress + "claude/")
                .Replace("https://generativelanguage.googleapis.com/", BaseAddress + "gemini/")
                .Replace("https://api.xai.com/", BaseAddress + "grok/")
                .Replace("https://api.elevenlabs.io/", BaseAddress + "elevenlabs/");
        }

        /// <summary>
        /// A secret manager holding every key, or none
        /// </summary>
        public static SecretManager CreateSecrets(bool withKeys = true)
        {
            var secrets = new SecretManager();
            foreach (var name in KeyNames)
            {
                if (withKeys)
                    secrets.SetSecret(name, "test-key");
                else
                    secrets.DeleteSecret(name);
            }
            return secrets;
        }

        /// <summary>
        /// The dispatcher the program starts for the audio queue
        /// </summary>
        public static Dispatcher Dispatcher => UiDispatcher.Value;

        /// <summary>
        /// Waits until the condition holds, or fails after the timeout
        /// </summary>
        public static void WaitUntil(Func<bool> condition, string what, int timeoutMs = 20000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException("Timed out waiting for " + what);
                Thread.Sleep(20);
            }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static StandInServer StartServer()
        {
            var server = new StandInServer(new LockedWriter(RequestLog));
            server.Start(FreePort());
            return server;
        }

        /// <summary>
        /// Writes to the request log under the lock that Requests reads it with
        /// </summary>
        private class LockedWriter : StringWriter
        {
            private readonly StringWriter _inner;

            public LockedWriter(StringWriter inner) => _inner = inner;

            public override void Write(char value) { lock (_inner) _inner.Write(value); }

            public override void Write(string value) { lock (_inner) _inner.Write(value); }

            public override void WriteLine(string value) { lock (_inner) _inner.WriteLine(value); }
        }
    }

    /// <summary>
    /// Captures standard error, where the audio device stand-in names each playback
    /// </summary>
    public sealed class StandardErrorCapture : IDisposable
    {
        private readonly TextWriter _original = Console.Error;
        private readonly StringWriter _captured = new StringWriter();

        public StandardErrorCapture()
        {
            Console.SetError(TextWriter.Synchronized(_captured));
        }

        public string Text
        {
            get { lock (_captured) return _captured.ToString(); }
        }

        public void Dispose()
        {
            Console.SetError(_original);
        }
    }
}
