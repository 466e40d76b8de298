namespace AlneVia.Services.Interfaces
{
    /// <summary>
    /// Interface for providing AI prompts
    /// </summary>
    public interface IPromptProvider
    {
        /// <summary>
        /// Gets the greeting prompt for the AI
        /// </summary>
        /// <returns>The greeting prompt</returns>
        string GetGreetingPrompt();

        /// <summary>
        /// Gets the question prompt for the AI
        /// </summary>
        /// <returns>The question prompt</returns>
        string GetQuestionPrompt();

        /// <summary>
        /// Gets the thinking prompt for the AI
        /// </summary>
        /// <returns>The thinking prompt</returns>
        string GetThinkingPrompt();

        /// <summary>
        /// Gets the welcome message for the AI
        /// </summary>
        /// <returns>The welcome message</returns>
        string GetWelcomeMessage();

        /// <summary>
        /// Gets the goodbye message for the AI
        /// </summary>
        /// <returns>The goodbye message</returns>
        string GetGoodbyeMessage();
    }
}
