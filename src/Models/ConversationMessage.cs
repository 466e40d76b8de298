/*
 * Stores one conversation entry with a new Guid and a local-time timestamp by default;
 * ToMessageInfo copies only the role and content.
 */
using System;
using AlneVia.Services;

namespace AlneVia.Models
{
    public class ConversationMessage
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Role { get; set; } // user, assistant, system
        public string Content { get; set; }
        public DateTime Timestamp { get; set; } = DateTime.Now;
        public MessageInfo ToMessageInfo()
        {
            return new MessageInfo
            {
                Role = Role,
                Content = Content
            };
        }
    }
}
