using System.Collections.Generic;

namespace AlneVia.Models
{
    /// <summary>
    /// Represents a set of FAQ data.
    /// </summary>
    public class FaqDataJson
    {
        /// <summary>
        /// Name of the data set.
        /// </summary>
        public string name { get; set; }
        
        /// <summary>
        /// Description of the data.
        /// </summary>
        public string description { get; set; }
        
        /// <summary>
        /// List of FAQ items.
        /// </summary>
        public List<FaqItemJson> list { get; set; } = new List<FaqItemJson>();
    }
}
