/*
 * Keeps an in-memory observable list of conversation messages, stamping each added message with
 * the local time. GetContextMessages turns that history into a request list. It puts a system
 * prompt first, taken from the FAQ context provider when it reports an active context and a fixed
 * fallback otherwise. It then adds up to the ten newest messages, oldest first, and drops older
 * ones once a character budget that also counts the prompt would be passed. The last-message
 * helpers read the same collection.
 */
using AlneVia.Services;
using AlneVia.Services.Interfaces;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace AlneVia.Models
{
    public class ConversationHistoryManager
    {
        private readonly ILogger<ConversationHistoryManager> _logger;
        private readonly IFaqAiContextProvider _faqContextProvider;
        /// <summary>
        /// Messages returns this same instance, so callers see every add and clear and can change
        /// it themselves.
        /// </summary>
        private ObservableCollection<ConversationMessage> _messages;
        public ObservableCollection<ConversationMessage> Messages => _messages;
        /// <summary>
        /// Caps the stored messages taken into context; the system prompt is extra, so a result has
        /// at most eleven entries.
        /// </summary>
        private const int MaxContextMessages = 10;
        /// <summary>
        /// Counted as string length, and the system prompt's length counts toward it.
        /// </summary>
        private const int MaxTotalCharacters = 16000; // Approximate token limit for context
        public ConversationHistoryManager(ILogger<ConversationHistoryManager> logger, IFaqAiContextProvider faqContextProvider)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _faqContextProvider = faqContextProvider ?? throw new ArgumentNullException(nameof(faqContextProvider));
            _messages = new ObservableCollection<ConversationMessage>();
        }
        /// <summary>
        /// A null content is logged as length zero. The timestamp set here is what the context and
        /// last-message queries order by.
        /// </summary>
        public ConversationMessage AddMessage(string role, string content)
        {
            _logger.LogDebug("Adding {Role} message with {Length} characters", role, content?.Length ?? 0);

            var message = new ConversationMessage
            {
                Role = role,
                Content = content,
                Timestamp = DateTime.Now
            };

            _messages.Add(message);
            return message;
        }
        public void ClearHistory()
        {
            _logger.LogInformation("Clearing conversation history with {Count} messages", _messages.Count);
            _messages.Clear();
        }
        /// <summary>
        /// With an empty history it returns an empty list, with no system prompt, and the FAQ
        /// provider is not called. Example: with twelve stored messages, the two oldest are never
        /// considered, and the other ten come back oldest first after the prompt.
        /// </summary>
        public async Task<List<MessageInfo>> GetContextMessages(string recognizedText)
        {
            if (_messages.Count == 0)
            {
                return new List<MessageInfo>();
            }

            _logger.LogDebug("Getting context messages from {Count} total messages", _messages.Count);

            // Use FAQ context if available, otherwise use a basic system prompt
            string systemPrompt;
            // recognizedText reaches the provider only on this branch; the fallback prompt ignores
            // it.
            if (_faqContextProvider.HasActiveContext())
                systemPrompt = await _faqContextProvider.GetSystemPrompt(recognizedText);
            else
                systemPrompt = "You are a helpful assistant. Please provide useful information to help the user.";
            var result = new List<MessageInfo>
            {
                new MessageInfo { Role = "system", Content = systemPrompt }
            };

            // Calculate approximate token count to avoid exceeding limits
            int totalCharacters = systemPrompt.Length;

            // Get most recent messages up to the max context size
            var recentMessages = _messages
                .OrderByDescending(m => m.Timestamp)
                .Take(MaxContextMessages)
                .OrderBy(m => m.Timestamp)
                .ToList();


            // Messages are walked from newest to oldest, so the break drops the oldest ones once
            // the limit is hit. Example: prompt 15000 plus messages of 800 and 300 characters
            // keeps only the 300.
            foreach (var message in Enumerable.Reverse(recentMessages))
            {
                var messageInfo = message.ToMessageInfo();
                var messageLength = messageInfo.Content.Length;

                // Check if adding this message would exceed the character limit
                if (totalCharacters + messageLength > MaxTotalCharacters)
                {
                    // The count includes the system prompt entry.
                    _logger.LogWarning("Character limit reached. Truncating context to {Count} messages", result.Count);
                    break;
                }



                // Inserted after the system prompt, so the kept messages stay oldest first
                result.Insert(1, messageInfo);
                // A message that would not fit ends the walk, so no older, shorter message after
                // it can fill the gap.
                totalCharacters += messageLength;
            }

            _logger.LogInformation("Returning {Count} context messages with {CharCount} total characters",
                result.Count, totalCharacters);
            // Order is the system prompt first, then the kept messages from oldest to newest.
            return result;
        }
        /// <summary>
        /// Goes by insertion order, not timestamp, and returns null when the history is empty.
        /// </summary>
        public ConversationMessage GetLastMessage()
        {
            return _messages.LastOrDefault();
        }

        /// <summary>
        /// Role matches case-insensitively. The stable sort means the earliest added message wins a
        /// timestamp tie. It returns null when there is no user message.
        /// </summary>
        public ConversationMessage GetLastUserMessage()
        {
            return _messages
                .Where(m => m.Role.Equals("user", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(m => m.Timestamp)
                .FirstOrDefault();
        }

        /// <summary>
        /// Same rules as GetLastUserMessage, applied to the assistant role.
        /// </summary>
        public ConversationMessage GetLastAssistantMessage()
        {
            return _messages
                .Where(m => m.Role.Equals("assistant", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(m => m.Timestamp)
                .FirstOrDefault();
        }
    }
}
