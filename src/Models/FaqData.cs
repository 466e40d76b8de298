using System.Collections.Generic;

namespace AlneVia.Models
{
    /// <summary>
    /// Represents a set of FAQ items with metadata.
    /// </summary>
    public class FaqData
    {
        /// <summary>
        /// Name of the data set.
        /// </summary>
        public string Name { get; set; }
        
        /// <summary>
        /// Description of the data.
        /// </summary>
        public string Description { get; set; }
        
        /// <summary>
        /// List of FAQ items.
        /// </summary>
        public List<FaqItem> List { get; set; } = new List<FaqItem>();
    }
    
    /// <summary>
    /// Extension methods for FAQ data.
    /// </summary>
    public static class FaqDataExtensions
    {
        /// <summary>
        /// Converts a FaqDataJson to a FaqData object.
        /// </summary>
        /// <param name="jsonData">The JSON data.</param>
        /// <returns>A new FaqData instance.</returns>
        public static FaqData ToFaqData(this FaqDataJson jsonData)
        {
            // A null input gives null rather than an empty FaqData.
            if (jsonData == null) return null;
            
            var faqData = new FaqData
            {
                Name = jsonData.name,
                Description = jsonData.description
            };
            
            // A null list leaves the List initialised empty, so the result never has a null List.
            if (jsonData.list != null)
            {
                foreach (var item in jsonData.list)
                {
                    // Only question and answer are copied; items are mapped one to one with no
                    // deduplication.
                    faqData.List.Add(new FaqItem
                    {
                        Question = item.question,
                        Answer = item.answer
                    });
                }
            }
            
            return faqData;
        }
        
        /// <summary>
        /// Converts a FaqData to a FaqDataJson object.
        /// </summary>
        /// <param name="faqData">The FAQ data.</param>
        /// <returns>A new FaqDataJson instance.</returns>
        public static FaqDataJson ToFaqDataJson(this FaqData faqData)
        {
            // Null in gives null out, matching ToFaqData.
            if (faqData == null) return null;

            var jsonData = new FaqDataJson
            {
                name = faqData.Name,
                description = faqData.Description
            };
            
            // Relies on FaqDataJson.list being initialised by its constructor; Add is called on it
            // directly.
            if (faqData.List != null)
            {
                foreach (var item in faqData.List)
                {
                    jsonData.list.Add(new FaqItemJson
                    {
                        question = item.Question,
                        answer = item.Answer
                    });
                }
            }
            
            return jsonData;
        }
    }
}
