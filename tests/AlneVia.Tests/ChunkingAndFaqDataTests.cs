/*
 * Checks that ChunkingService cuts one small text into ordered, numbered chunks under each
 * strategy, and tags every chunk with source, date and category metadata. It also checks that FAQ
 * data converts between its lowercase JSON shape and the model shape in both directions. The
 * chunking tests read their text either from a temporary file or from a string with a
 * caller-chosen source name.
 */
using System;
using System.IO;
using System.Linq;
using AlneVia.Models;
using AlneVia.Services;
using AlneVia.Services.Enums;
using Xunit;

namespace AlneVia.Tests
{
    public class ChunkingAndFaqDataTests
    {
        /// <summary>
        /// Two lines in the first paragraph, then a blank line, then a paragraph of two sentences;
        /// with a 60-character limit every strategy gives exactly two chunks.
        /// </summary>
        private const string Document =
            "Breakfast is served at seven.\nThe pool opens at six.\n\nCheck-out is at noon. Late check-out costs a fee.";

        [Theory]
        [InlineData(ChunkingStrategy.ByLine, "Check-out is at noon.")]
        [InlineData(ChunkingStrategy.ByParagraph, "Check-out is at noon.")]
        [InlineData(ChunkingStrategy.BySentence, "Check-out is at noon.")]
        [InlineData(ChunkingStrategy.ByCharacterCount, "out is at noon.")]
        public void ChunkDocument_CutsByStrategy_WithIdsMetadataAndCategories(ChunkingStrategy strategy, string secondChunkStart)
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            File.WriteAllText(file, Document);
            try
            {
                // Overlap 0 keeps the end of the first chunk from being repeated at the start of
                // the second, which the expected second-chunk starts depend on.
                var options = new ChunkingOptions { Strategy = strategy, MaxChunkSize = 60, OverlapSize = 0 };
                var chunks = new ChunkingService().ChunkDocument(file, options);

                var source = Path.GetFileName(file);
                // Chunk ids are the source name, here the temporary file's name, followed by a
                // zero-based index.
                Assert.Equal(new[] { source + "-0", source + "-1" }, chunks.Select(c => c.ChunkId));
                Assert.StartsWith("Breakfast is served at seven.", chunks[0].Text);
                Assert.Contains("The pool opens at six.", chunks[0].Text);
                Assert.StartsWith(secondChunkStart, chunks[1].Text);
                Assert.EndsWith("costs a fee.", chunks[1].Text);
                Assert.All(chunks, c => Assert.Equal(source, c.Metadata["source"]));
                Assert.All(chunks, c => Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), c.Metadata["date"]));
                // The last matching rule wins: "pool" after "breakfast", "fee" after "check-out"
                Assert.Equal("facilities", chunks[0].Metadata["category"]);
                Assert.Equal("billing", chunks[1].Metadata["category"]);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void ChunkText_WithoutCategorization_AddsOnlySourceAndDate()
        {
            // With categorization off and the default size, the whole text fits one chunk named
            // after the given source.
            var chunks = new ChunkingService().ChunkText(Document, "faq", new ChunkingOptions { EnableCategorization = false });

            Assert.Equal("faq-0", Assert.Single(chunks).ChunkId);
            // Keys are sorted first, so the order the dictionary keeps them in does not matter.
            Assert.All(chunks, c => Assert.Equal(new[] { "date", "source" }, c.Metadata.Keys.OrderBy(k => k)));
        }

        [Fact]
        public void FaqData_ConvertsBothWays()
        {
            var json = new FaqDataJson { name = "Hotel", description = "Guest questions" };
            json.list.Add(new FaqItemJson { question = "When is breakfast?", answer = "At seven." });
            json.list.Add(new FaqItemJson { question = "Is there a pool?", answer = "Yes." });

            var data = json.ToFaqData();
            Assert.Equal("Hotel", data.Name);
            Assert.Equal("Guest questions", data.Description);
            Assert.Equal(new[] { "When is breakfast?", "Is there a pool?" }, data.List.Select(i => i.Question));
            Assert.Equal(new[] { "At seven.", "Yes." }, data.List.Select(i => i.Answer));

            var back = data.ToFaqDataJson();
            Assert.Equal("Hotel", back.name);
            // Questions and answers are compared as pairs in list order, so a swapped answer would
            // fail.
            Assert.Equal(json.list.Select(i => i.question + "|" + i.answer), back.list.Select(i => i.question + "|" + i.answer));

            // A null list converts to an empty List rather than to null.
            Assert.Empty(new FaqDataJson { name = "Empty", list = null }.ToFaqData().List);
            // Both conversions are called as extensions on null and return null instead of
            // throwing.
            Assert.Null(((FaqDataJson)null).ToFaqData());
            Assert.Null(((FaqData)null).ToFaqDataJson());
        }
    }
}
