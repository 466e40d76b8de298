using AlneVia.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlneVia.Services.Interfaces
{
    /// <summary>
    /// Interface for vector store operations.
    /// </summary>
    public interface IVectorStore
    {
        /// <summary>
        /// Cancels the current search operation.
        /// </summary>
        void CancelSearch();
        /// <summary>
        /// Adds a document chunk to the vector store.
        /// </summary>
        /// <param name="chunk">The document chunk to add.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        Task AddChunkAsync(DocumentChunk chunk);
        
        /// <summary>
        /// Adds multiple document chunks to the vector store.
        /// </summary>
        /// <param name="chunks">The document chunks to add.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        Task AddChunksAsync(IEnumerable<DocumentChunk> chunks);
        
        /// <summary>
        /// Searches for document chunks similar to the query.
        /// </summary>
        /// <param name="query">The search query.</param>
        /// <param name="topK">The maximum number of results to return.</param>
        /// <param name="filter">Optional metadata filter.</param>
        /// <returns>A list of the most similar document chunks.</returns>
        Task<List<DocumentChunk>> SearchAsync(string query, int topK = 5, Dictionary<string, string> filter = null);
        
        /// <summary>
        /// Searches for document chunks similar to the query with advanced options.
        /// </summary>
        /// <param name="query">The search query.</param>
        /// <param name="options">Search options including reranking and expansion settings.</param>
        /// <returns>A list of the most similar document chunks.</returns>
        Task<List<DocumentChunk>> SearchAsync(string query, SearchOptions options);
        
        /// <summary>
        /// Clears all document chunks from the vector store.
        /// </summary>
        void Clear();
        
        /// <summary>
        /// Gets all document chunks from the vector store.
        /// </summary>
        /// <returns>A list of all document chunks.</returns>
        List<DocumentChunk> GetAllChunks();

        /// <summary>
        /// Returns the data-set name recorded by the last successful load; it can be null.
        /// </summary>
        string GetName();
        
        /// <summary>
        /// Saves all document chunks to a file.
        /// </summary>
        /// <param name="filePath">The path to save to.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        Task SaveToFileAsync(string filePath);
        
        /// <summary>
        /// Loads document chunks from JSON data.
        /// </summary>
        /// <param name="json">The JSON data to load.</param>
        /// <returns>True if the data was loaded, otherwise false.</returns>
        bool LoadFromFile(string json);
    }
}
