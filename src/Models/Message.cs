/*
 * Holds one role and content pair as plain lowercase properties.
 */
namespace AlneVia.Models
{
    public class Message
    {
        public string role { get; set; }
        public string content { get; set; }
    }
}
