using System.Threading.Tasks;

namespace AlneVia.Services.Interfaces
{
    /// <summary>
    /// Interface for providing AI context based on the current FAQ category
    /// </summary>
    public interface IFaqAiContextProvider
    {
        /// <summary>
        /// Gets the system prompt for the current FAQ category
        /// </summary>
        /// <returns>System prompt text</returns>
        Task<string> GetSystemPrompt(string recognizedText);
        
        /// <summary>
        /// Gets the default answer for the current FAQ category
        /// </summary>
        /// <returns>Default answer if no relevant information is found</returns>
        string GetDefaultAnswer();
        
        /// <summary>
        /// Gets the name of the current context
        /// </summary>
        /// <returns>Name of the current context</returns>
        string GetContextName();

        /// <summary>
        /// ConversationHistoryManager checks this before asking for a system prompt and uses a
        /// generic prompt when it returns false.
        /// </summary>
        bool HasActiveContext();
    }
}
