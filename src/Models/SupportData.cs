using System.Collections.Generic;

namespace AlneVia.Models
{
    /// <summary>
    /// Represents a list of document chunks with metadata, used for storing and loading from JSON.
    /// </summary>
    public class SupportData
    {
        /// <summary>
        /// Gets or sets the name of the data set.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the list of document chunks.
        /// </summary>
        public List<DocumentChunk> List { get; set; }
    }
}
