/*
 * Nests request text as contents, each with a role and a list of parts that carry the text.
 */
using System.Collections.Generic;

namespace AlneVia.Models
{
    public class AIGeminiTextRequest
    {
        public List<Content> contents { get; set; }
    }

    public class Content
    {
        public string role { get; set; }
        public List<Part> parts { get; set; }
    }

    public class Part
    {
        public string text { get; set; }
    }
}
