/*
 * Drives AIStreamingService end to end for each AI service type and checks what its events report.
 * AskAsync builds a service from test secrets and config, records every chunk, completion and
 * error in a Reply, and sends one system message and one user message. It then asserts that the
 * service is no longer responding once the call returns. The tests check a joined streamed answer,
 * an unauthorized reply when keys are missing, retries against a local server that never answers,
 * and cancellation after the first chunk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AlneVia.Services;
using AlneVia.Services.Enums;
using AlneVia.Utilities;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace AlneVia.Tests
{
    public class AiStreamingTests
    {
        private const string Question = "What time does the pool open on Sunday mornings?";

        private sealed class Reply
        {
            public readonly StringBuilder Text = new StringBuilder();
            public int Chunks;
            public int Completed;
            public readonly List<Exception> Errors = new List<Exception>();
        }

        /// <summary>
        /// onFirstChunk runs inside the chunk handler, once, when the first chunk arrives, so a
        /// test can act on the service in the middle of a reply. When config is given, it replaces
        /// the default configuration.
        /// </summary>
        private static async Task<Reply> AskAsync(AIServiceType serviceType, bool withKeys, Action<AIStreamingService> onFirstChunk = null, AppConfig config = null)
        {
            var reply = new Reply();
            using (var service = new AIStreamingService(NullLogger<AIStreamingService>.Instance,
                TestEnvironment.CreateSecrets(withKeys), config ?? TestEnvironment.CreateConfig()))
            {
                service.ResponseChunkReceived += (s, chunk) =>
                {
                    reply.Text.Append(chunk);
                    if (++reply.Chunks == 1)
                        onFirstChunk?.Invoke(service);
                };
                service.ResponseCompleted += (s, e) => reply.Completed++;
                service.ResponseError += (s, ex) => reply.Errors.Add(ex);

                var messages = new List<MessageInfo>
                {
                    new MessageInfo { Role = "system", Content = "You are a helpful assistant." },
                    new MessageInfo { Role = "user", Content = Question }
                };
                await service.SendQueryWithStreamingResponseAsync(messages, serviceType);
                // The await must leave IsResponding false on every outcome: completion, error or
                // cancellation.
                Assert.False(service.IsResponding);
            }
            return reply;
        }

        [Theory]
        [InlineData(AIServiceType.GPT, "POST /openai/v1/chat/completions")]
        [InlineData(AIServiceType.Claude, "POST /claude/v1/messages")]
        [InlineData(AIServiceType.Gemini, "POST /gemini/v1beta/models/gemini-pro:streamGenerateContent?key=test-key")]
        [InlineData(AIServiceType.Grok, "POST /grok/v1/chat/completions")]
        public async Task StreamedReply_JoinsToTheAnswer_AndCompletesOnce(AIServiceType serviceType, string request)
        {
            var reply = await AskAsync(serviceType, withKeys: true);

            Assert.Empty(reply.Errors);
            // Chunks are appended in arrival order, so the joined text must equal the question
            // exactly; the test expects the answer to repeat the user message, and more than one
            // chunk shows it arrived in pieces.
            Assert.Equal(Question, reply.Text.ToString());
            Assert.True(reply.Chunks > 1);
            Assert.Equal(1, reply.Completed);
            // The trailing space marks where the logged path ends, so a longer path or extra query
            // text after it would not match.
            Assert.Contains(request + " ", TestEnvironment.Requests);
        }

        [Theory]
        [InlineData(AIServiceType.GPT)]
        [InlineData(AIServiceType.Claude)]
        [InlineData(AIServiceType.Gemini)]
        [InlineData(AIServiceType.Grok)]
        public async Task MissingKey_RaisesTheServicesError_AndNoCompletion(AIServiceType serviceType)
        {
            var reply = await AskAsync(serviceType, withKeys: false);

            // A rejected request must end the reply with exactly one error, and with neither
            // chunks nor ResponseCompleted.
            var error = Assert.Single(reply.Errors);
            Assert.StartsWith("API Error (Unauthorized): ", error.Message);
            Assert.Equal(0, reply.Chunks);
            Assert.Equal(0, reply.Completed);
        }

        [Fact]
        public async Task RequestThatGetsNoAnswer_IsRetried_ThenRaisesOneError()
        {
            // A server that reads each request and closes the connection without an answer
            int attempts = 0;
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint when
            // the endpoint is configured.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                _ = Task.Run(async () =>
                {
                    while (true)
                    {
                        using (var client = await listener.AcceptTcpClientAsync())
                        using (var reader = new StreamReader(client.GetStream()))
                        {
                            Interlocked.Increment(ref attempts);
                            int length = 0;
                            string line;
                            // Headers end at the first empty line. The body is then read up to its
                            // Content-Length, so the whole request is consumed before the using
                            // blocks close the connection without a reply. Substring(15) skips the
                            // 15 characters of "Content-Length:", and int.Parse accepts the space
                            // that follows.
                            while ((line = reader.ReadLine()) != "")
                                if (line.StartsWith("Content-Length:"))
                                    length = int.Parse(line.Substring(15));
                            reader.ReadBlock(new char[length], 0, length);
                        }
                    }
                });
                var config = TestEnvironment.CreateConfig();
                config.SetValue("Endpoints.OpenAI", $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/v1/chat/completions");
                // A one-unit initial delay keeps the waits between retries short.
                config.SetValue("Retry.InitialDelay", 1);

                var reply = await AskAsync(AIServiceType.GPT, withKeys: true, config: config);

                // Four connections in total: the first request and three more attempts, after
                // which exactly one error is raised and nothing completes.
                Assert.Equal(4, attempts);
                Assert.Single(reply.Errors);
                Assert.Equal(0, reply.Completed);
            }
            finally
            {
                // Stopping the listener makes the pending accept throw, which ends the otherwise
                // endless accept loop.
                listener.Stop();
            }
        }

        [Fact]
        public async Task CancelDuringAReply_RaisesNeitherCompletionNorError()
        {
            // Cancelling from inside the first chunk handler must stop any further chunks and
            // suppress both the completion event and the error event.
            var reply = await AskAsync(AIServiceType.GPT, withKeys: true, service => service.CancelCurrentOperation());

            Assert.Equal(1, reply.Chunks);
            Assert.Equal(0, reply.Completed);
            Assert.Empty(reply.Errors);
        }
    }
}
