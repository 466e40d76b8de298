using System.Collections.Generic;

namespace AlneVia.Models
{
    /// <summary>
    /// Represents a chunk of text with its corresponding embedding vector.
    /// </summary>
    public class EmbeddingChunk
    {
        /// <summary>
        /// Gets or sets the text content of the chunk.
        /// </summary>
        public string Text { get; set; }
        
        /// <summary>
        /// Gets or sets the embedding vector.
        /// </summary>
        public List<float> Embedding { get; set; }
    }
}
