using System;

namespace AlneVia.Services.Enums
{
    /// <summary>
    /// Enum representing the different AI services available
    /// </summary>
    public enum AIServiceType
    {
        /// <summary>
        /// OpenAI's GPT model
        /// </summary>
        GPT,

        /// <summary>
        /// Anthropic's Claude model
        /// </summary>
        Claude,

        /// <summary>
        /// Google's Gemini model
        /// </summary>
        Gemini,

        /// <summary>
        /// xAI's Grok model
        /// </summary>
        Grok
    }
}
