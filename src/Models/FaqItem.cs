namespace AlneVia.Models
{
    /// <summary>
    /// Represents a single FAQ item with question and answer.
    /// </summary>
    public class FaqItem
    {
        /// <summary>
        /// The question text.
        /// </summary>
        public string Question { get; set; }
        
        /// <summary>
        /// The answer text.
        /// </summary>
        public string Answer { get; set; }
    }
    
    /// <summary>
    /// Represents a FAQ item in JSON format.
    /// </summary>
    public class FaqItemJson
    {
        /// <summary>
        /// The question text.
        /// </summary>
        public string question { get; set; }
        
        /// <summary>
        /// The answer text.
        /// </summary>
        public string answer { get; set; }
    }
}
