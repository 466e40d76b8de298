using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using AlneVia.Models;
using AlneVia.Services.Enums;
using AlneVia.Services.Interfaces;

namespace AlneVia.Services
{
    /// <summary>
    /// Options for document chunking
    /// </summary>
    public class ChunkingOptions
    {
        /// <summary>
        /// The chunking strategy to use
        /// </summary>
        public ChunkingStrategy Strategy { get; set; } = ChunkingStrategy.ByParagraph;
        
        /// <summary>
        /// Maximum size of each chunk in characters
        /// </summary>
        public int MaxChunkSize { get; set; } = 1000;
        
        /// <summary>
        /// Overlap between chunks to maintain context
        /// </summary>
        public int OverlapSize { get; set; } = 100;
        
        /// <summary>
        /// Whether to categorize chunks automatically
        /// </summary>
        public bool EnableCategorization { get; set; } = true;
    }

    /// <summary>
    /// Service for chunking documents into smaller, manageable pieces
    /// </summary>
    public class ChunkingService : IChunkingService
    {
        /// <summary>
        /// Chunks a document file into smaller pieces
        /// </summary>
        public List<DocumentChunk> ChunkDocument(string filePath, ChunkingOptions options)
        {
            // Read the file
            string text = File.ReadAllText(filePath);
            
            // Get the source file name
            string source = Path.GetFileName(filePath);
            
            // Chunk the text
            return ChunkText(text, source, options);
        }

        /// <summary>
        /// Chunks text into smaller pieces
        /// </summary>
        public List<DocumentChunk> ChunkText(string text, string source, ChunkingOptions options)
        {
            // Every branch below replaces this list.
            List<DocumentChunk> chunks = new List<DocumentChunk>();
            
            switch (options.Strategy)
            {
                case ChunkingStrategy.ByParagraph:
                    chunks = ChunkByParagraphs(text, source, options);
                    break;
                case ChunkingStrategy.ByCharacterCount:
                    chunks = ChunkByCharacterCount(text, source, options);
                    break;
                case ChunkingStrategy.BySentence:
                    chunks = ChunkBySentences(text, source, options);
                    break;
                // Any strategy value not named above falls back to line chunking.
                default:
                    // Default to line-by-line chunking
                    chunks = ChunkByLines(text, source, options);
                    break;
            }
            
            // Add metadata to chunks
            foreach (var chunk in chunks)
            {
                // Dictionary.Add throws if the key already exists. Every strategy creates chunks
                // with a new, empty dictionary.
                chunk.Metadata.Add("source", source);
                chunk.Metadata.Add("date", DateTime.Now.ToString("yyyy-MM-dd"));
                
                // Auto-categorize if enabled
                if (options.EnableCategorization)
                {
                    // In AddCategories each later matching rule overwrites the category, so the
                    // last match wins. "room price" ends as "billing". Matches are substrings, so
                    // "coffee" contains "fee" and "space" contains "spa".
                    AddCategories(chunk);
                }
            }
            
            return chunks;
        }
        
        /// <summary>
        /// Chunks text by lines
        /// </summary>
        private List<DocumentChunk> ChunkByLines(string text, string source, ChunkingOptions options)
        {
            // "\r\n" is listed first so a Windows line ending counts as one break and not two.
            string[] lines = text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            
            List<DocumentChunk> chunks = new List<DocumentChunk>();
            StringBuilder currentChunk = new StringBuilder();
            int chunkIndex = 0;
            
            // Combine content lines but respect document structure
            foreach (string line in lines)
            {
                // Skip empty lines at chunk boundaries
                if (string.IsNullOrWhiteSpace(line))
                {
                    // A blank line closes the current chunk whatever its size. Consecutive blank
                    // lines add nothing more.
                    if (currentChunk.Length > 0)
                    {
                        // Save the chunk
                        chunks.Add(new DocumentChunk
                        {
                            Text = currentChunk.ToString().Trim(),
                            ChunkId = $"{source}-{chunkIndex++}",
                            Metadata = new Dictionary<string, string>()
                        });
                        currentChunk.Clear();
                    }
                    continue;
                }
                
                // Add the line to the current chunk
                if (currentChunk.Length > 0)
                    currentChunk.AppendLine();
                currentChunk.Append(line);
                
                // Check if we've reached the maximum chunk size
                if (currentChunk.Length >= options.MaxChunkSize)
                {
                    chunks.Add(new DocumentChunk
                    {
                        Text = currentChunk.ToString().Trim(),
                        ChunkId = $"{source}-{chunkIndex++}",
                        Metadata = new Dictionary<string, string>()
                    });
                    
                    // Handle overlap by keeping some content
                    if (options.OverlapSize > 0 && options.OverlapSize < currentChunk.Length)
                    {
                        // The last OverlapSize chars are carried over, possibly starting mid-word.
                        // For a 1050-char chunk with overlap 100, chars 950 to 1049 start the next
                        // chunk and count toward its size.
                        string lastPart = currentChunk.ToString().Substring(currentChunk.Length - options.OverlapSize);
                        currentChunk.Clear();
                        currentChunk.Append(lastPart);
                    }
                    else
                    {
                        currentChunk.Clear();
                    }
                }
            }
            
            // Add any remaining content
            if (currentChunk.Length > 0)
            {
                chunks.Add(new DocumentChunk
                {
                    Text = currentChunk.ToString().Trim(),
                    ChunkId = $"{source}-{chunkIndex++}",
                    Metadata = new Dictionary<string, string>()
                });
            }
            
            return chunks;
        }
        
        /// <summary>
        /// Chunks text by paragraphs
        /// </summary>
        private List<DocumentChunk> ChunkByParagraphs(string text, string source, ChunkingOptions options)
        {
            // Split by double newlines to identify paragraphs
            string[] paragraphs = text.Split(new[] { "\r\n\r\n", "\n\n" }, StringSplitOptions.RemoveEmptyEntries);
            
            List<DocumentChunk> chunks = new List<DocumentChunk>();
            int chunkIndex = 0;
            StringBuilder currentChunk = new StringBuilder();
            
            foreach (string paragraph in paragraphs)
            {
                string trimmedParagraph = paragraph.Trim();
                
                // Skip empty paragraphs
                if (string.IsNullOrWhiteSpace(trimmedParagraph))
                    continue;
                
                // If adding this paragraph would exceed max size, save the current chunk
                if (currentChunk.Length > 0 && currentChunk.Length + trimmedParagraph.Length + 2 > options.MaxChunkSize)
                {
                    chunks.Add(new DocumentChunk
                    {
                        Text = currentChunk.ToString().Trim(),
                        ChunkId = $"{source}-{chunkIndex++}",
                        Metadata = new Dictionary<string, string>()
                    });
                    
                    // Handle overlap by keeping some content
                    if (options.OverlapSize > 0 && options.OverlapSize < currentChunk.Length)
                    {
                        string[] words = currentChunk.ToString().Split(' ');
                        // The overlap is OverlapSize / 5 words. An overlap of 100 keeps the last
                        // 20 space-separated words. Line breaks stay inside those words because
                        // the split is on spaces only.
                        int wordsToKeep = Math.Min(words.Length, options.OverlapSize / 5); // Approximate words for overlap
                        
                        currentChunk.Clear();
                        for (int i = words.Length - wordsToKeep; i < words.Length; i++)
                        {
                            currentChunk.Append(words[i] + " ");
                        }
                    }
                    else
                    {
                        currentChunk.Clear();
                    }
                }
                
                // Add paragraph to current chunk
                if (currentChunk.Length > 0)
                    currentChunk.AppendLine().AppendLine();
                currentChunk.Append(trimmedParagraph);
            }
            
            // Add the last chunk if there's anything left
            if (currentChunk.Length > 0)
            {
                chunks.Add(new DocumentChunk
                {
                    Text = currentChunk.ToString().Trim(),
                    ChunkId = $"{source}-{chunkIndex++}",
                    Metadata = new Dictionary<string, string>()
                });
            }
            
            return chunks;
        }
        
        /// <summary>
        /// Chunks text by sentences
        /// </summary>
        private List<DocumentChunk> ChunkBySentences(string text, string source, ChunkingOptions options)
        {
            // Simple sentence splitting
            string[] sentences = System.Text.RegularExpressions.Regex.Split(text, @"(?<=[.!?])\s+(?=[A-Z])");
            
            List<DocumentChunk> chunks = new List<DocumentChunk>();
            int chunkIndex = 0;
            StringBuilder currentChunk = new StringBuilder();
            
            foreach (string sentence in sentences)
            {
                string trimmedSentence = sentence.Trim();
                
                // Skip empty sentences
                if (string.IsNullOrWhiteSpace(trimmedSentence))
                    continue;
                
                // If adding this sentence would exceed max size, save the current chunk
                if (currentChunk.Length > 0 && currentChunk.Length + trimmedSentence.Length + 1 > options.MaxChunkSize)
                {
                    chunks.Add(new DocumentChunk
                    {
                        Text = currentChunk.ToString().Trim(),
                        ChunkId = $"{source}-{chunkIndex++}",
                        Metadata = new Dictionary<string, string>()
                    });
                    
                    // Handle overlap by keeping some content
                    if (options.OverlapSize > 0 && options.OverlapSize < currentChunk.Length)
                    {
                        string[] words = currentChunk.ToString().Split(' ');
                        int wordsToKeep = Math.Min(words.Length, options.OverlapSize / 5); // Approximate words for overlap
                        
                        currentChunk.Clear();
                        for (int i = words.Length - wordsToKeep; i < words.Length; i++)
                        {
                            currentChunk.Append(words[i] + " ");
                        }
                    }
                    else
                    {
                        currentChunk.Clear();
                    }
                }
                
                // Add sentence to current chunk
                if (currentChunk.Length > 0)
                    currentChunk.Append(" ");
                currentChunk.Append(trimmedSentence);
            }
            
            // Add the last chunk if there's anything left
            if (currentChunk.Length > 0)
            {
                chunks.Add(new DocumentChunk
                {
                    Text = currentChunk.ToString().Trim(),
                    ChunkId = $"{source}-{chunkIndex++}",
                    Metadata = new Dictionary<string, string>()
                });
            }
            
            return chunks;
        }
        
        /// <summary>
        /// Chunks text by character counts
        /// </summary>
        private List<DocumentChunk> ChunkByCharacterCount(string text, string source, ChunkingOptions options)
        {
            List<DocumentChunk> chunks = new List<DocumentChunk>();
            int chunkIndex = 0;
            // The step is at least 1. With the defaults, 1000 - 100 gives windows at 0, 900, 1800,
            // each up to 1000 chars. If the overlap is at least MaxChunkSize, the window moves one
            // char at a time.
            int step = Math.Max(1, options.MaxChunkSize - options.OverlapSize);
            
            for (int i = 0; i < text.Length; i += step)
            {
                int length = Math.Min(options.MaxChunkSize, text.Length - i);
                // Trimming can make the text shorter than the window. Whitespace-only windows are
                // skipped, and since chunkIndex advances only on Add, ids stay contiguous.
                string chunkText = text.Substring(i, length).Trim();
                
                if (!string.IsNullOrWhiteSpace(chunkText))
                {
                    chunks.Add(new DocumentChunk
                    {
                        Text = chunkText,
                        ChunkId = $"{source}-{chunkIndex++}",
                        Metadata = new Dictionary<string, string>()
                    });
                }

                // A window that reached the end of the text holds all that is left
                if (i + length >= text.Length)
                    break;
            }
            
            return chunks;
        }
        
        /// <summary>
        /// Adds category metadata to a chunk based on content analysis
        /// </summary>
        private void AddCategories(DocumentChunk chunk)
        {
            // Simple keyword-based categorization
            string text = chunk.Text.ToLower();
            
            // Check for checkout-related content
            if (text.Contains("checkout") || text.Contains("check-out") || text.Contains("check out"))
                chunk.Metadata["category"] = "checkout";
            
            // Check for checkin-related content
            if (text.Contains("checkin") || text.Contains("check-in") || text.Contains("check in"))
                chunk.Metadata["category"] = "checkin";
                
            // Check for dining-related content
            if (text.Contains("breakfast") || text.Contains("lunch") || text.Contains("dinner") || 
                text.Contains("restaurant") || text.Contains("food"))
                chunk.Metadata["category"] = "dining";
                
            // Check for internet-related content
            if (text.Contains("wifi") || text.Contains("internet") || text.Contains("connection"))
                chunk.Metadata["category"] = "internet";
                
            // Check for room-related content
            if (text.Contains("room") || text.Contains("suite") || text.Contains("accommodation"))
                chunk.Metadata["category"] = "rooms";
                
            // Check for facility-related content
            if (text.Contains("pool") || text.Contains("spa") || text.Contains("gym") || 
                text.Contains("fitness") || text.Contains("amenities"))
                chunk.Metadata["category"] = "facilities";
                
            // Check for booking-related content
            if (text.Contains("book") || text.Contains("reservation") || text.Contains("booking"))
                chunk.Metadata["category"] = "booking";
                
            // Check for cancellation-related content
            if (text.Contains("cancel") || text.Contains("refund"))
                chunk.Metadata["category"] = "cancellation";
                
            // Check for billing-related content
            if (text.Contains("price") || text.Contains("cost") || text.Contains("fee") || 
                text.Contains("charge") || text.Contains("payment"))
                chunk.Metadata["category"] = "billing";
        }
    }
}
