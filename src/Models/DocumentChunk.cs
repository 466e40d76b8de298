using System.Collections.Generic;

namespace AlneVia.Models
{
    /// <summary>
    /// A chunk of a document as the vector store holds it: the text and embedding of an
    /// EmbeddingChunk, with its id, metadata and the relevance score of the last search.
    /// </summary>
    public class DocumentChunk : EmbeddingChunk
    {
        /// <summary>
        /// Gets or sets the id of the chunk, unique within the store.
        /// </summary>
        public string ChunkId { get; set; }

        /// <summary>
        /// Gets or sets the metadata of the chunk (source, date, category).
        /// </summary>
        public Dictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Gets or sets the relevance score given by the last search.
        /// </summary>
        public double RelevanceScore { get; set; }
    }
}
