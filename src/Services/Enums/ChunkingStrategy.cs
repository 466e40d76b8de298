namespace AlneVia.Services.Enums
{
    /// <summary>
    /// Defines the available strategies for chunking text content.
    /// </summary>
    public enum ChunkingStrategy
    {
        /// <summary>
        /// Chunk by line breaks.
        /// </summary>
        ByLine,

        /// <summary>
        /// Chunk by paragraphs.
        /// </summary>
        ByParagraph,

        /// <summary>
        /// Chunk by sentences.
        /// </summary>
        BySentence,

        /// <summary>
        /// Chunk by fixed character count.
        /// </summary>
        ByCharacterCount
    }
}
