/*
 * Calls OpenAI for three things: it turns text into embedding vectors, rewrites search queries and
 * reorders search results by relevance. All requests go through PostOpenAiAsync, which adds the
 * key, raises an error on a non-success status and retries. Failures of expansion and reranking
 * fall back to the unchanged input, while failures of embedding reach the caller. Embedding
 * requests share a cancellation source that CancelEmbedding swaps out, while chat requests cannot
 * be cancelled. CosineSimilarity runs locally and compares the vectors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AlneVia.Models;
using AlneVia.Services.Interfaces;
using AlneVia.Utilities;

namespace AlneVia.Services
{
    /// <summary>
    /// Embeds text through the OpenAI embeddings API and asks the chat model to expand queries
    /// and rerank search results
    /// </summary>
    public class EmbeddingService : IEmbeddingService
    {
        private readonly ILogger<EmbeddingService> _logger;
        private readonly ISecretManager _secretManager;
        private readonly IAppConfig _appConfig;
        private readonly HttpClient _client;
        /// <summary>
        /// This source is replaced, not reset, on each cancellation. A request keeps the token it
        /// read when it started.
        /// </summary>
        private CancellationTokenSource _embeddingCancellation = new CancellationTokenSource();

        public EmbeddingService(
            ILogger<EmbeddingService> logger,
            ISecretManager secretManager,
            IAppConfig appConfig)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _secretManager = secretManager ?? throw new ArgumentNullException(nameof(secretManager));
            _appConfig = appConfig ?? throw new ArgumentNullException(nameof(appConfig));

            _client = new HttpClient();
            // HttpClient.Timeout limits each send, so every retry attempt gets the full configured
            // time, 30000 ms unless set.
            _client.Timeout = TimeSpan.FromMilliseconds(_appConfig.GetValue<int>("API.Timeout", 30000));
        }

        /// <summary>
        /// Cancels the embedding requests under way; later requests run as usual
        /// </summary>
        public void CancelEmbedding()
        {
            _logger.LogInformation("Cancelling embedding requests");
            // The fresh source is put in place before the old one is cancelled. Requests already
            // holding the old token stop, and any request that starts afterwards reads the new,
            // uncancelled token.
            var previous = Interlocked.Exchange(ref _embeddingCancellation, new CancellationTokenSource());
            previous.Cancel();
        }

        /// <summary>
        /// Gets the embedding vector of the text from the OpenAI embeddings API
        /// </summary>
        public async Task<List<float>> GetEmbeddingAsync(string input)
        {
            // Empty or whitespace-only text is rejected before any request is sent.
            if (string.IsNullOrWhiteSpace(input))
                throw new ArgumentException("Input cannot be empty", nameof(input));

            // The token is read once up front, so a CancelEmbedding during the request or during
            // its retries still cancels this call.
            var cancellationToken = _embeddingCancellation.Token;
            var body = new JObject
            {
                ["model"] = _appConfig.GetValue<string>("Models.Embedding", "text-embedding-3-small"),
                ["input"] = input
            };

            var response = await PostOpenAiAsync(
                _appConfig.GetValue<string>("Endpoints.Embeddings", "https://api.openai.com/v1/embeddings"),
                body, cancellationToken);
            // Only one input string is sent, so only the first entry of "data" is read.
            return response["data"][0]["embedding"].ToObject<List<float>>();
        }

        /// <summary>
        /// Cosine of the angle between the two vectors: 1 for the same direction, 0 when either
        /// is empty or zero
        /// </summary>
        public double CosineSimilarity(List<float> a, List<float> b)
        {
            // Null or empty vectors give 0 before the length check, so an empty vector against a
            // full one returns 0 rather than throwing.
            if (a == null || b == null || a.Count == 0 || b.Count == 0)
                return 0;
            if (a.Count != b.Count)
                throw new ArgumentException("Vectors must have the same length");

            double dot = 0, normA = 0, normB = 0;
            for (int i = 0; i < a.Count; i++)
            {
                dot += a[i] * b[i];
                normA += a[i] * a[i];
                normB += b[i] * b[i];
            }

            if (normA == 0 || normB == 0)
                return 0;
            // For a = [1, 0] and b = [1, 1]: dot = 1, normA = 1 and normB = 2, so the result is 1
            // / (1 × 1.414) ≈ 0.707. Results range from -1 to 1.
            return dot / (Math.Sqrt(normA) * Math.Sqrt(normB));
        }

        /// <summary>
        /// Asks the OpenAI chat model once, without streaming, and returns its reply
        /// </summary>
        public async Task<string> AskOpenAiAsync(string systemPrompt, string userQuery, List<ConversationMessage> conversationHistory = null)
        {
            // The messages go in the order system prompt, then history, then the user query, so
            // the query is always the last message.
            var messages = new List<Message> { new Message { role = "system", content = systemPrompt } };
            if (conversationHistory != null)
                messages.AddRange(conversationHistory.Select(m => new Message { role = m.Role, content = m.Content }));
            messages.Add(new Message { role = "user", content = userQuery });

            var request = new AICommonTextRequest
            {
                model = _appConfig.GetValue<string>("Models.OpenAI", "gpt-4o-2024-05-13"),
                messages = messages,
                stream = false
            };

            // No cancellation token is passed, so CancelEmbedding does not affect these chat
            // requests; only the client timeout and the retry limit bound them.
            var response = await PostOpenAiAsync(
                _appConfig.GetValue<string>("Endpoints.OpenAI", "https://api.openai.com/v1/chat/completions"),
                JObject.FromObject(request), CancellationToken.None);
            return (string)response["choices"][0]["message"]["content"];
        }

        /// <summary>
        /// Asks the model for a richer version of the query; the query itself stands when the
        /// answer can't be used
        /// </summary>
        public async Task<string> ExpandQueryAsync(string query)
        {
            try
            {
                var expanded = await AskOpenAiAsync(
                    "Rewrite the user's search query for a semantic search: keep its meaning and add synonyms and closely related terms. Reply with the expanded query only.",
                    query);
                // A blank answer keeps the original query, and any other answer is trimmed.
                return string.IsNullOrWhiteSpace(expanded) ? query : expanded.Trim();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Query expansion failed, using the original query");
                return query;
            }
        }

        /// <summary>
        /// Asks the model to order the results by relevance to the query; the given order, cut to
        /// topK, stands when the answer can't be used
        /// </summary>
        public async Task<List<DocumentChunk>> RerankResultsAsync(string query, List<DocumentChunk> initialResults, int topK)
        {
            // With zero or one result there is nothing to order, so no request is made; a null
            // list gives an empty one.
            if (initialResults == null || initialResults.Count <= 1)
                return initialResults?.Take(topK).ToList() ?? new List<DocumentChunk>();

            try
            {
                var passages = new StringBuilder();
                passages.AppendLine("Query: " + query);
                for (int i = 0; i < initialResults.Count; i++)
                {
                    passages.AppendLine();
                    // Passages are numbered from 1, which the parsing below maps back to 0-based
                    // indexes.
                    passages.AppendLine($"[{i + 1}] {initialResults[i].Text}");
                }

                var answer = await AskOpenAiAsync(
                    "Rank the numbered passages by their relevance to the query. Reply with the passage numbers only, most relevant first, separated by commas.",
                    passages.ToString());

                // Every number in the answer is read, whatever text surrounds it. With three
                // results, the answer "3, 1, 3, 9" gives indexes 2, 0, 2 and 8. Index 8 is out of
                // range and the repeated 2 is dropped, leaving 2 and 0. The result left out, index
                // 1, is then appended, so the order is third, first, second. A number too large
                // for int becomes -1 and is filtered out.
                var ranked = Regex.Matches(answer ?? string.Empty, @"\d+")
                    .Cast<Match>()
                    .Select(m => int.TryParse(m.Value, out var n) ? n - 1 : -1)
                    .Where(i => i >= 0 && i < initialResults.Count)
                    .Distinct()
                    .Select(i => initialResults[i])
                    .ToList();

                // An answer with no usable number keeps the given order.
                if (ranked.Count == 0)
                    return initialResults.Take(topK).ToList();

                // Passages the answer leaves out follow the ranked ones in their given order
                return ranked.Concat(initialResults.Except(ranked)).Take(topK).ToList();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Reranking failed, keeping the original order");
                return initialResults.Take(topK).ToList();
            }
        }

        public void Dispose()
        {
            _logger.LogDebug("Disposing EmbeddingService");
            // Pending embedding requests are cancelled before their source and the client are
            // disposed.
            _embeddingCancellation?.Cancel();
            _embeddingCancellation?.Dispose();
            _client?.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Posts a JSON body to an OpenAI address with the OpenAI key, retrying transient failures
        /// </summary>
        private async Task<JObject> PostOpenAiAsync(string url, JObject body, CancellationToken cancellationToken)
        {
            // Unless configured otherwise, there are up to 3 retries with waits of 200, 400 and
            // 800 ms, each capped at 2000 ms.
            return await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                {
                    // A new request message is built on each attempt because HttpClient can't send
                    // the same message twice. The key is also read from the secret store on each
                    // attempt.
                    using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _secretManager.GetSecret("OpenAI.ApiKey"));
                        request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");

                        using (var response = await _client.SendAsync(request, cancellationToken))
                        {
                            // The body is read before the status check so that an error response
                            // can be logged in full.
                            var content = await response.Content.ReadAsStringAsync();
                            if (!response.IsSuccessStatusCode)
                            {
                                _logger.LogError("API Error: {ErrorResponse}", content);
                                // Any non-success status, a 4xx included, becomes an
                                // HttpRequestException, which IsTransientException accepts, so
                                // such errors are retried as well.
                                throw new HttpRequestException($"API Error ({response.StatusCode}): {content}");
                            }
                            return JObject.Parse(content);
                        }
                    }
                },
                _appConfig.GetValue<int>("Retry.Count", 3),
                _appConfig.GetValue<int>("Retry.InitialDelay", 200),
                _appConfig.GetValue<int>("Retry.MaxDelay", 2000),
                RetryHelper.IsTransientException,
                _logger,
                cancellationToken);
        }
    }
}
