/*
 * Checks VectorStore together with EmbeddingService and FaqAiContextProvider against the local
 * test server. Chunks added to the store are embedded, then searched by cosine score with optional
 * metadata filters, hybrid search, query expansion and reranking. Expansion and reranking each
 * make one chat request. Without keys, embedding fails with the HTTP status in its message, while
 * expansion and reranking fall back to the query and the first results. The store also round-trips
 * through JSON. The provider builds a FAQ system prompt from the chunks that match a question.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlneVia.Models;
using AlneVia.Services;
using AlneVia.Services.Enums;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Xunit;

namespace AlneVia.Tests
{
    public class VectorStoreAndContextTests
    {
        /// <summary>
        /// Three short paragraphs, each under 80 characters, so paragraph chunking gives one chunk
        /// per paragraph; the pool paragraph is the one tagged "facilities".
        /// </summary>
        private const string Document =
            "Check-out time is eleven in the morning at the front desk.\n\n" +
            "Breakfast is served in the restaurant from seven until ten.\n\n" +
            "The swimming pool and the gym are open from six until ten.";

        /// <summary>
        /// Internal so the history tests can reuse it; embeddings come from the test server with
        /// every key set.
        /// </summary>
        internal static VectorStore CreateStore() =>
            new VectorStore(NullLogger<VectorStore>.Instance,
                new EmbeddingService(NullLogger<EmbeddingService>.Instance, TestEnvironment.CreateSecrets(), TestEnvironment.CreateConfig()));

        internal static async Task<VectorStore> CreateStoreWithDocumentAsync()
        {
            var store = CreateStore();
            var options = new ChunkingOptions { Strategy = ChunkingStrategy.ByParagraph, MaxChunkSize = 80 };
            // Categorization is on by default, so the chunks carry the category the filter test
            // relies on.
            await store.AddChunksAsync(new ChunkingService().ChunkText(Document, "hotel", options));
            return store;
        }

        [Fact]
        public async Task AddedChunks_AreEmbedded_AndSearchRanksTheSharedWordsFirst()
        {
            var store = await CreateStoreWithDocumentAsync();

            Assert.Equal(3, store.GetAllChunks().Count);
            // Every chunk gets a 256-value embedding from the test server.
            Assert.All(store.GetAllChunks(), c => Assert.Equal(256, c.Embedding.Count));

            // The breakfast paragraph shares the most words with the question, so it ranks first
            // with a strictly higher score.
            var results = await store.SearchAsync("When is breakfast served in the restaurant?", 2);
            Assert.Equal(2, results.Count);
            Assert.StartsWith("Breakfast is served", results[0].Text);
            Assert.True(results[0].RelevanceScore > results[1].RelevanceScore);

            // Another search leaves the scores of these results as they were
            var score = results[0].RelevanceScore;
            await store.SearchAsync("swimming pool and gym", 2);
            Assert.Equal(score, results[0].RelevanceScore);

            // The category filter leaves one chunk even though up to five are asked for.
            var filtered = await store.SearchAsync("open", 5, new Dictionary<string, string> { ["category"] = "facilities" });
            Assert.Equal("The swimming pool and the gym are open from six until ten.", Assert.Single(filtered).Text);
        }

        [Fact]
        public async Task HybridSearch_QueryExpansion_AndReranking_EachRun()
        {
            var store = await CreateStoreWithDocumentAsync();
            // The shared request log is read from here on to count only this test's chat requests.
            var before = TestEnvironment.Requests;

            // The test expects the pool paragraph first from the hybrid search.
            var hybrid = await store.SearchAsync("swimming pool hours", new SearchOptions { TopK = 2, EnableHybridSearch = true });
            Assert.StartsWith("The swimming pool", hybrid[0].Text);
            Assert.Equal(2, hybrid.Count);

            var expanded = await store.SearchAsync("breakfast", new SearchOptions { TopK = 1, EnableQueryExpansion = true });
            Assert.StartsWith("Breakfast", Assert.Single(expanded).Text);

            var reranked = await store.SearchAsync("front desk check-out", new SearchOptions { TopK = 2, EnableReranking = true });
            Assert.Equal(2, reranked.Count);
            // Reranking must not return the same chunk twice.
            Assert.Equal(2, reranked.Select(c => c.ChunkId).Distinct().Count());

            // Expansion and reranking each asked the chat model once, without streaming
            var asked = TestEnvironment.Requests.Substring(before.Length).Split('\n')
                .Where(l => l.StartsWith("POST /openai/v1/chat/completions ")).ToList();
            // Exactly two chat requests: one for expansion and one for reranking; the hybrid
            // search adds none.
            Assert.Equal(2, asked.Count);
            Assert.All(asked, l => Assert.Contains("\"stream\":false", l));
            // The rerank prompt numbers its candidates as "[1] " and on.
            Assert.Contains("[1] ", asked[1]);
        }

        [Fact]
        public async Task Embeddings_ScoreByCosine_AndExpansionAndReranking_FallBackWithoutTheModel()
        {
            var config = TestEnvironment.CreateConfig();
            // No retries, so the unauthorized reply caused by the missing keys fails at once.
            config.SetValue("Retry.Count", 0);
            using (var service = new EmbeddingService(NullLogger<EmbeddingService>.Instance, TestEnvironment.CreateSecrets(withKeys: false), config))
            {
                // (1,2) and (2,4) point the same way, so the score is 1; the perpendicular pair
                // scores 0; a zero vector gives 0 rather than a division by zero; unequal lengths
                // throw.
                Assert.Equal(1, service.CosineSimilarity(new List<float> { 1, 2 }, new List<float> { 2, 4 }), 6);
                Assert.Equal(0, service.CosineSimilarity(new List<float> { 1, 0 }, new List<float> { 0, 3 }), 6);
                Assert.Equal(0, service.CosineSimilarity(new List<float> { 0, 0 }, new List<float> { 1, 1 }));
                Assert.Throws<ArgumentException>(() => service.CosineSimilarity(new List<float> { 1 }, new List<float> { 1, 2 }));

                var error = await Assert.ThrowsAsync<System.Net.Http.HttpRequestException>(() => service.GetEmbeddingAsync("pool"));
                // The HTTP status name is part of the error message.
                Assert.StartsWith("API Error (Unauthorized): ", error.Message);

                // When the chat call fails, expansion returns the query unchanged.
                Assert.Equal("pool hours", await service.ExpandQueryAsync("pool hours"));
                var chunks = Enumerable.Range(0, 3).Select(i => new DocumentChunk { ChunkId = "c" + i, Text = "text " + i }).ToList();
                // When reranking fails, the first two chunks come back in their input order.
                Assert.Equal(chunks.Take(2), await service.RerankResultsAsync("pool hours", chunks, 2));
            }
        }

        [Fact]
        public async Task SavedStore_LoadsIntoANewStore_AndBadJsonKeepsTheChunks()
        {
            // The chunk carries its own embedding, so loading it needs no embedding call.
            var chunk = new DocumentChunk
            {
                ChunkId = "faq-0",
                Text = "Parking is free for guests.",
                Embedding = new List<float> { 0.6f, 0.8f },
                Metadata = new Dictionary<string, string> { ["source"] = "faq" }
            };
            var store = CreateStore();
            // LoadFromFile takes JSON text, not a path; the name and the chunk list come from a
            // serialized SupportData.
            Assert.True(store.LoadFromFile(JsonConvert.SerializeObject(new SupportData { Name = "Hotel FAQ", List = new List<DocumentChunk> { chunk } })));

            var file = Path.GetTempFileName();
            try
            {
                // SaveToFileAsync takes a path, so the round trip reads the file back as text.
                await store.SaveToFileAsync(file);
                var loaded = CreateStore();
                Assert.True(loaded.LoadFromFile(File.ReadAllText(file)));

                Assert.Equal("Hotel FAQ", loaded.GetName());
                var back = Assert.Single(loaded.GetAllChunks());
                Assert.Equal(chunk.ChunkId, back.ChunkId);
                Assert.Equal(chunk.Text, back.Text);
                Assert.Equal(chunk.Embedding, back.Embedding);
                Assert.Equal("faq", back.Metadata["source"]);

                // Empty or malformed JSON returns false and keeps the chunks already loaded.
                Assert.False(loaded.LoadFromFile(""));
                Assert.False(loaded.LoadFromFile("{ not json"));
                Assert.Equal("faq-0", Assert.Single(loaded.GetAllChunks()).ChunkId);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public async Task FaqSystemPrompt_HoldsTheRelevantChunks_TheDefaultAnswer_AndTheInstructions()
        {
            var config = TestEnvironment.CreateConfig();
            var store = CreateStore();
            var provider = new FaqAiContextProvider(NullLogger<FaqAiContextProvider>.Instance, store, config);
            // A provider over an empty store has no active context; adding chunks to the shared
            // store turns it on.
            Assert.False(provider.HasActiveContext());

            await store.AddChunksAsync(new ChunkingService().ChunkText(Document, "hotel", new ChunkingOptions { MaxChunkSize = 80 }));
            Assert.True(provider.HasActiveContext());

            var prompt = await provider.GetSystemPrompt("When is breakfast served in the restaurant?");
            // The prompt opens with the configured system prompt, then a section headed "RELEVANT
            // INFORMATION (Relevance: 0." with the chunk text starting on the next line, best
            // match first.
            Assert.StartsWith(config.GetValue<string>("Conversation.SystemPrompt"), prompt);
            var firstSection = prompt.IndexOf("RELEVANT INFORMATION (Relevance: 0.", StringComparison.Ordinal);
            Assert.True(firstSection > 0);
            Assert.StartsWith("Breakfast is served", prompt.Substring(prompt.IndexOf('\n', firstSection) + 1));
            // The default answer appears in the body and the important notice closes the prompt.
            Assert.Contains(provider.GetDefaultAnswer(), prompt);
            Assert.EndsWith(config.GetValue<string>("Prompt.ImportantNotice"), prompt);

            // The provider reads the setting on each call; with AIKnowledge on, the relevant
            // information remains but the "Important Instructions" block is left out.
            config.SetValue("Prompt.AIKnowledge", true);
            var withKnowledge = await provider.GetSystemPrompt("When is breakfast served in the restaurant?");
            Assert.Contains("RELEVANT INFORMATION", withKnowledge);
            Assert.DoesNotContain("Important Instructions", withKnowledge);
        }
    }
}
