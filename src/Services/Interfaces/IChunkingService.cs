using AlneVia.Models;
using System.Collections.Generic;

namespace AlneVia.Services.Interfaces
{
    /// <summary>
    /// Interface for chunking services.
    /// </summary>
    public interface IChunkingService
    {
        /// <summary>
        /// Chunks a document into a list of document chunks.
        /// </summary>
        /// <param name="filePath">The path to the document file.</param>
        /// <param name="options">Options for chunking.</param>
        /// <returns>A list of document chunks.</returns>
        List<DocumentChunk> ChunkDocument(string filePath, ChunkingOptions options);

        /// <summary>
        /// Chunks a text string into a list of document chunks.
        /// </summary>
        /// <param name="text">The text to chunk.</param>
        /// <param name="source">The source identifier.</param>
        /// <param name="options">Options for chunking.</param>
        /// <returns>A list of document chunks.</returns>
        List<DocumentChunk> ChunkText(string text, string source, ChunkingOptions options);
    }
}
