using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using AlneVia.Services;
using AlneVia.Services.Enums;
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

        private static async Task<Reply> AskAsync(AIServiceType serviceType, bool withKeys, Action<AIStreamingService> onFirstChunk = null)
        {
            var reply = new Reply();
            using (var service = new AIStreamingService(NullLogger<AIStreamingService>.Instance,
                TestEnvironment.CreateSecrets(withKeys), TestEnvironment.CreateConfig()))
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
            Assert.Equal(Question, reply.Text.ToString());
            Assert.True(reply.Chunks > 1);
            Assert.Equal(1, reply.Completed);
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

            var error = Assert.Single(reply.Errors);
            Assert.StartsWith("API Error (Unauthorized): ", error.Message);
            Assert.Equal(0, reply.Chunks);
            Assert.Equal(0, reply.Completed);
        }

        [Fact]
        public async Task CancelDuringAReply_RaisesNeitherCompletionNorError()
        {
            var reply = await AskAsync(AIServiceType.GPT, withKeys: true, service => service.CancelCurrentOperation());

            Assert.Equal(1, reply.Chunks);
            Assert.Equal(0, reply.Completed);
            Assert.Empty(reply.Errors);
        }
    }
}
