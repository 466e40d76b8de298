/*
 * Checks how ConversationHistoryManager turns stored messages into the messages sent to a model. A
 * system prompt comes first, taken from a FAQ context provider over a vector store; the provider
 * gives a generic prompt for an empty store and a FAQ prompt once the store holds chunks. After
 * the system prompt come the newest messages, oldest first, limited both in count and in total
 * characters. The tests also check last-message lookups and clearing.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using AlneVia.Models;
using AlneVia.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace AlneVia.Tests
{
    public class ConversationHistoryTests
    {
        /// <summary>
        /// The store passed in decides which system prompt the history gets, because the provider
        /// reads it.
        /// </summary>
        private static ConversationHistoryManager CreateHistory(VectorStore store) =>
            new ConversationHistoryManager(NullLogger<ConversationHistoryManager>.Instance,
                new FaqAiContextProvider(NullLogger<FaqAiContextProvider>.Instance, store, TestEnvironment.CreateConfig()));

        /// <summary>
        /// AddMessage returns the stored message, so its timestamp can be overwritten; the minute
        /// then sets the time order no matter the order of the calls.
        /// </summary>
        private static void Add(ConversationHistoryManager history, int minute, string role, string content) =>
            history.AddMessage(role, content).Timestamp = new DateTime(2026, 1, 1, 12, minute, 0);

        [Fact]
        public async Task ContextMessages_StartWithTheGenericPrompt_WhenThereIsNoContext()
        {
            var history = CreateHistory(VectorStoreAndContextTests.CreateStore());
            // With no messages at all, not even a system prompt is returned.
            Assert.Empty(await history.GetContextMessages("hello"));

            history.AddMessage("user", "hello");
            var messages = await history.GetContextMessages("hello");

            Assert.Equal(new[] { "system", "user" }, messages.Select(m => m.Role));
            Assert.Equal("You are a helpful assistant. Please provide useful information to help the user.", messages[0].Content);
        }

        [Fact]
        public async Task ContextMessages_StartWithTheFaqPrompt_WhenTheStoreHoldsChunks()
        {
            var history = CreateHistory(await VectorStoreAndContextTests.CreateStoreWithDocumentAsync());
            history.AddMessage("user", "When is breakfast served?");

            var system = (await history.GetContextMessages("When is breakfast served?"))[0];

            Assert.Equal("system", system.Role);
            Assert.Contains("RELEVANT INFORMATION", system.Content);
        }

        [Fact]
        public async Task ContextMessages_KeepTheTenNewestOldestFirst_WithinTheCharacterBudget()
        {
            var history = CreateHistory(VectorStoreAndContextTests.CreateStore());
            // Messages are added newest first, so the expected oldest-first result shows the
            // output is ordered by timestamp and not by insertion.
            for (int i = 11; i >= 0; i--)
                Add(history, i, i % 2 == 0 ? "user" : "assistant", "message " + i);

            var messages = await history.GetContextMessages("message 11");
            // Twelve messages go in and only minutes 2 to 11 come back after the system message at
            // index 0.
            Assert.Equal(Enumerable.Range(2, 10).Select(i => "message " + i), messages.Skip(1).Select(m => m.Content));

            // The walk from the newest stops at the first message that would pass the budget
            history.ClearHistory();
            // Working back from the newest, "short" (5 characters) and the 2000-character reply
            // fit the budget, while the 15000-character message would pass it, so the walk stops
            // there.
            Add(history, 0, "user", new string('a', 15000));
            Add(history, 1, "assistant", new string('b', 2000));
            Add(history, 2, "user", "short");
            var kept = await history.GetContextMessages("short");
            Assert.Equal(new[] { "system", "assistant", "user" }, kept.Select(m => m.Role));
            Assert.Equal("short", kept[2].Content);
        }

        [Fact]
        public void LastUserAndAssistantMessages_AreTheNewest_AndClearHistoryEmptiesIt()
        {
            var history = CreateHistory(VectorStoreAndContextTests.CreateStore());
            Add(history, 3, "user", "newest question");
            Add(history, 1, "user", "older question");
            Add(history, 2, "assistant", "an answer");

            // The newest user message is found by timestamp: minute 3, although it was added
            // first.
            Assert.Equal("newest question", history.GetLastUserMessage().Content);
            Assert.Equal("an answer", history.GetLastAssistantMessage().Content);
            // Unlike the user lookup, the last message is the one added last (minute 2), not the
            // one with the newest timestamp.
            Assert.Equal("an answer", history.GetLastMessage().Content);

            history.ClearHistory();
            Assert.Empty(history.Messages);
            // After clearing, the lookups return null rather than throwing.
            Assert.Null(history.GetLastUserMessage());
        }
    }
}
