using AlneVia.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlneVia.Services.Interfaces
{
    /// <summary>
    /// Supplies the vectors, similarity scores, query expansion and reranking that VectorStore
    /// depends on.
    /// </summary>
    public interface IEmbeddingService : IDisposable
    {
        /// <summary>
        /// Cancels any ongoing embedding operations for search queries.
        /// </summary>
        void CancelEmbedding();
        
        /// <summary>
        /// Gets the embedding vector for the specified input.
        /// </summary>
        /// <param name="input">The input text to get the embedding for.</param>
        /// <returns>The embedding vector.</returns>
        Task<List<float>> GetEmbeddingAsync(string input);
        
        /// <summary>
        /// Calculates the cosine similarity between two vectors.
        /// </summary>
        /// <param name="a">The first vector.</param>
        /// <param name="b">The second vector.</param>
        /// <returns>The cosine similarity.</returns>
        double CosineSimilarity(List<float> a, List<float> b);
        
        /// <summary>
        /// Queries the OpenAI API with a system prompt and user query.
        /// </summary>
        /// <param name="systemPrompt">The system prompt (context).</param>
        /// <param name="userQuery">The user query.</param>
        /// <param name="conversationHistory">Optional list of previous conversation messages</param>
        /// <returns>The API response.</returns>
        Task<string> AskOpenAiAsync(string systemPrompt, string userQuery, List<ConversationMessage> conversationHistory = null);

        /// <summary>
        /// Expands a search query to improve semantic matching.
        /// </summary>
        /// <param name="query">The original query.</param>
        /// <returns>The expanded query.</returns>
        Task<string> ExpandQueryAsync(string query);
        
        /// <summary>
        /// Reranks search results using more advanced relevance scoring.
        /// </summary>
        /// <param name="query">The search query.</param>
        /// <param name="initialResults">Initial search results to rerank.</param>
        /// <param name="topK">Number of results to return.</param>
        /// <returns>Reranked search results.</returns>
        Task<List<DocumentChunk>> RerankResultsAsync(string query, List<DocumentChunk> initialResults, int topK);
    }
}
