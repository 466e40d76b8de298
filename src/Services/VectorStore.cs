using AlneVia.Models;
using AlneVia.Services.Interfaces;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlneVia.Services
{
    /// <summary>
    /// Options for searching the vector store
    /// </summary>
    public class SearchOptions
    {
        /// <summary>
        /// The maximum number of results to return
        /// </summary>
        public int TopK { get; set; } = 5;

        /// <summary>
        /// Metadata that every result must match
        /// </summary>
        public Dictionary<string, string> Filter { get; set; }

        /// <summary>
        /// Whether the query is expanded by the model before it is embedded
        /// </summary>
        public bool EnableQueryExpansion { get; set; }

        /// <summary>
        /// Whether keyword matches add to the semantic score
        /// </summary>
        public bool EnableHybridSearch { get; set; }

        /// <summary>
        /// Whether the model reorders the results
        /// </summary>
        public bool EnableReranking { get; set; }
    }

    /// <summary>
    /// Vector store implementation for storing and retrieving document chunks using embeddings.
    /// </summary>
    public class VectorStore : IVectorStore
    {
        /// <summary>
        /// Keyed by ChunkId, so a later chunk with the same id replaces the earlier one rather than
        /// adding a duplicate.
        /// </summary>
        private readonly ConcurrentDictionary<string, DocumentChunk> _chunks = new ConcurrentDictionary<string, DocumentChunk>();
        private readonly IEmbeddingService _embeddingService;
        private readonly ILogger<VectorStore> _logger;
        private string _nameSupport;
        /// <summary>
        /// Initializes a new instance of the VectorStore class.
        /// </summary>
        /// <param name="logger">The logger instance.</param>
        /// <param name="embeddingService">The embedding service.</param>
        public VectorStore(ILogger<VectorStore> logger, IEmbeddingService embeddingService)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _embeddingService = embeddingService ?? throw new ArgumentNullException(nameof(embeddingService));
        }

        /// <summary>
        /// Adds a document chunk to the vector store.
        /// </summary>
        /// <param name="chunk">The document chunk to add.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        public async Task AddChunkAsync(DocumentChunk chunk)
        {
            // Get embedding if not already set
            if (chunk.Embedding == null)
            {
                // A chunk that arrives with an embedding keeps it, so loaded or precomputed
                // vectors cost no service call here.
                chunk.Embedding = await _embeddingService.GetEmbeddingAsync(chunk.Text);
            }

            // Indexer assignment overwrites any chunk with the same ChunkId; a null ChunkId
            // throws.
            _chunks[chunk.ChunkId] = chunk;
        }

        /// <summary>
        /// Adds multiple document chunks to the vector store.
        /// </summary>
        /// <param name="chunks">The document chunks to add.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        public async Task AddChunksAsync(IEnumerable<DocumentChunk> chunks)
        {
            // Chunks are embedded one after another, so the total time is roughly the sum of each
            // embedding call.
            foreach (var chunk in chunks)
            {
                await AddChunkAsync(chunk);
            }
        }

        /// <summary>
        /// Searches for document chunks similar to the query.
        /// </summary>
        /// <param name="query">The search query.</param>
        /// <param name="topK">The maximum number of results to return.</param>
        /// <param name="filter">Optional metadata filter.</param>
        /// <returns>A list of the most similar document chunks.</returns>
        public async Task<List<DocumentChunk>> SearchAsync(string query, int topK = 5, Dictionary<string, string> filter = null)
        {
            // Query expansion, hybrid scoring and reranking all stay off on this path, so only
            // cosine similarity decides the order.
            return await SearchAsync(query, new SearchOptions { TopK = topK, Filter = filter });
        }

        /// <summary>
        /// Searches for document chunks similar to the query with advanced options.
        /// </summary>
        /// <param name="query">The search query.</param>
        /// <param name="options">Search options including reranking and expansion settings.</param>
        /// <returns>A list of the most similar document chunks.</returns>
        public async Task<List<DocumentChunk>> SearchAsync(string query, SearchOptions options)
        {
            // Get the query embedding
            var queryEmbedding = await _embeddingService.GetEmbeddingAsync(query);

            // Filter chunks based on metadata if a filter is provided
            var filteredChunks = _chunks.Values.AsEnumerable();

            // Each filter pair adds another Where, so a chunk must match every key and value
            // exactly (AND, case-sensitive); a null or empty filter keeps all chunks.
            if (options.Filter != null && options.Filter.Count > 0)
            {
                foreach (var filter in options.Filter)
                {
                    filteredChunks = filteredChunks.Where(c =>
                        c.Metadata.ContainsKey(filter.Key) && c.Metadata[filter.Key] == filter.Value);
                }
            }

            // Use the original query embedding unless query expansion is enabled
            var expandedQueryEmbedding = queryEmbedding;
            if (options.EnableQueryExpansion)
            {
                // The expanded text is used only for the semantic score; hybrid keyword matching
                // and reranking still use the original query.
                var expandedQuery = await _embeddingService.ExpandQueryAsync(query);
                expandedQueryEmbedding = await _embeddingService.GetEmbeddingAsync(expandedQuery);
            }

            // Calculate similarity scores for all filtered chunks with expanded query
            var initialResults = filteredChunks
                .Select(c => new DocumentChunk
                {
                    // Each search scores its own copy of a stored chunk, so concurrent searches
                    // keep their own scores.
                    ChunkId = c.ChunkId,
                    Text = c.Text,
                    Embedding = c.Embedding,
                    Metadata = c.Metadata,
                    RelevanceScore = _embeddingService.CosineSimilarity(expandedQueryEmbedding, c.Embedding)
                })
                .OrderByDescending(c => c.RelevanceScore)
                .Take(options.TopK * 2) // Get more results to potentially rerank
                .ToList();

            // Apply hybrid search if enabled (combines semantic and keyword-based search)
            if (options.EnableHybridSearch)
            {
                // Simple keyword matching for hybrid search
                foreach (var chunk in initialResults)
                {
                    // Splitting on single spaces leaves punctuation attached, so "refund?" will
                    // not match "refund" in the text.
                    var keywords = query.ToLower().Split(' ');
                    double keywordScore = 0;

                    foreach (var keyword in keywords)
                    {
                        // Words of three letters or fewer are ignored; repeated words in the query
                        // each add another 0.1.
                        if (keyword.Length > 3 && chunk.Text.ToLower().Contains(keyword))
                        {
                            // Example: 3 matching words give 0.3, which adds 0.06 after the 20%
                            // weight; a semantic score of 0.75 becomes 0.6 + 0.06 = 0.66.
                            keywordScore += 0.1; // Simple scoring
                        }
                    }

                    // Combine with semantic similarity (80% semantic, 20% keyword)
                    chunk.RelevanceScore = (chunk.RelevanceScore * 0.8) + (keywordScore * 0.2);
                }

                // Re-sort based on combined score
                initialResults = initialResults.OrderByDescending(c => c.RelevanceScore).ToList();
            }

            // Apply advanced reranking if enabled
            if (options.EnableReranking)
            {
                // initialResults already holds at most TopK*2 items, so this passes the reranker
                // up to twice the requested count.
                var topChunksForReranking = initialResults.Take(Math.Min(options.TopK * 2, initialResults.Count)).ToList();
                // The reranker decides how many results come back and in what order; it receives
                // TopK as the target.
                return await _embeddingService.RerankResultsAsync(query, topChunksForReranking, options.TopK);
            }

            // Return top K results if reranking is not enabled
            return initialResults.Take(options.TopK).ToList();
        }

        /// <summary>
        /// Clears all document chunks from the vector store.
        /// </summary>
        public void Clear()
        {
            _chunks.Clear();
        }

        /// <summary>
        /// Gets all document chunks from the vector store.
        /// </summary>
        /// <returns>A list of all document chunks.</returns>
        public List<DocumentChunk> GetAllChunks()
        {
            return _chunks.Values.ToList();
        }

        /// <summary>
        /// Holds the data-set name from the last successful LoadFromFile; it is null until then and
        /// is not reset by Clear.
        /// </summary>
        public string GetName()
        {
            return _nameSupport;
        }

        /// <summary>
        /// Saves all document chunks to a file.
        /// </summary>
        /// <param name="filePath">The path to save to.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        public async Task SaveToFileAsync(string filePath)
        {
            // The snapshot is taken before the background write, so chunks added during the write
            // are not saved.
            var data = _chunks.Values.ToList();
            await Task.Run(() =>
            {
                File.WriteAllText(filePath, JsonConvert.SerializeObject(new SupportData { Name = _nameSupport, List = data }));
            });
        }

        /// <summary>
        /// Loads document chunks from JSON data.
        /// </summary>
        /// <param name="json">The JSON data to load.</param>
        /// <returns>True if the data was loaded, otherwise false.</returns>
        public bool LoadFromFile(string json)
        {
            // Any exception from parsing or iteration is logged and turned into false; it does not
            // propagate.
            try
            {
                if (string.IsNullOrEmpty(json))
                {
                    _logger.LogWarning("Empty JSON");
                    return false;
                }

                // Try to parse as the new SupportData format with list property
                if (!string.IsNullOrEmpty(json))
                {
                    // The argument is JSON text, not a path, despite the method name.
                    var data = JsonConvert.DeserializeObject<SupportData>(json);
                    if (data == null) return false;
                    var chunks = data.List;
                    // A missing list or a chunk without an id fails the load before the name or
                    // the chunks change.
                    if (chunks == null || chunks.Any(c => c?.ChunkId == null)) return false;
                    _nameSupport = data.Name;

                    // The existing store is cleared only once parsing has succeeded, so invalid
                    // JSON leaves the previous chunks in place.
                    _chunks.Clear();
                    foreach (var chunk in chunks)
                    {
                        // Loaded chunks are stored as given with no embedding call, so they are
                        // expected to carry their vectors.
                        _chunks[chunk.ChunkId] = chunk;
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading FAQ data ");
                return false;
            }

            return false;
        }

        /// <summary>
        /// Reads the content of an embedded resource file
        /// </summary>
        /// <param name="resourceName">Name of the resource to read</param>
        /// <returns>The content of the resource file or null if not found</returns>
        private string ReadResourceFile(string resourceName)
        {
            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                // GetManifestResourceStream returns null for an unknown name rather than throwing,
                // which is why null is checked.
                using (var stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        _logger.LogWarning("Resource not found: {ResourceName}", resourceName);

                        // Log all available resources to help debug
                        var resources = assembly.GetManifestResourceNames();
                        // Lists every embedded resource name so a mistyped resource name can be
                        // spotted in the debug log.
                        _logger.LogDebug("Available resources: {Resources}", string.Join(", ", resources));

                        return null;
                    }

                    using (var reader = new StreamReader(stream))
                    {
                        var content = reader.ReadToEnd();
                        _logger.LogDebug("Successfully read {Length} characters from resource", content.Length);
                        return content;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error reading resource file: {ResourceName}", resourceName);
                return null;
            }
        }
        public void CancelSearch()
        {
            // Cancellation is left to the embedding service; the LINQ scoring in SearchAsync has
            // no cancellation check of its own.
            _embeddingService.CancelEmbedding();
        }
    }
}
