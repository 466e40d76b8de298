/*
 * Holds a model name, a list of role and content messages, and a streaming flag.
 */
using System.Collections.Generic;

namespace AlneVia.Models
{
    public class AICommonTextRequest
    {
        public string model { get; set; }
        public List<Message> messages { get; set; }
        public bool stream { get; set; }
    }
}
