using System;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using AlneVia.Services.Interfaces;
using AlneVia.Utilities;

namespace AlneVia.Services
{
    /// <summary>
    /// Builds the system prompt from the document chunks in the vector store that are most
    /// relevant to the recognized text
    /// </summary>
    public class FaqAiContextProvider : IFaqAiContextProvider
    {
        private const string DefaultAnswer = "I'm sorry, I don't have information about that. Please ask another question or contact support for further help.";

        private readonly ILogger<FaqAiContextProvider> _logger;
        private readonly IVectorStore _vectorStore;
        private readonly IAppConfig _appConfig;

        public FaqAiContextProvider(
            ILogger<FaqAiContextProvider> logger,
            IVectorStore vectorStore,
            IAppConfig appConfig)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _vectorStore = vectorStore ?? throw new ArgumentNullException(nameof(vectorStore));
            _appConfig = appConfig ?? throw new ArgumentNullException(nameof(appConfig));
        }

        public bool HasActiveContext()
        {
            return _vectorStore.GetAllChunks().Count > 0;
        }

        public string GetContextName()
        {
            return _vectorStore.GetName();
        }

        public string GetDefaultAnswer()
        {
            return DefaultAnswer;
        }

        /// <summary>
        /// The configured system prompt, each search result as a RELEVANT INFORMATION section
        /// with its score, the default answer and, unless the model may use its own knowledge,
        /// the important instructions
        /// </summary>
        public async Task<string> GetSystemPrompt(string recognizedText)
        {
            var results = await _vectorStore.SearchAsync(recognizedText);
            _logger.LogInformation("Building system prompt from {Count} relevant chunks", results.Count);

            var prompt = new StringBuilder();
            prompt.AppendLine(_appConfig.GetValue<string>("Conversation.SystemPrompt", "You are a helpful assistant."));

            foreach (var chunk in results)
            {
                prompt.AppendLine();
                prompt.AppendLine(string.Format(CultureInfo.InvariantCulture,
                    "RELEVANT INFORMATION (Relevance: {0:0.00}):", chunk.RelevanceScore));
                prompt.AppendLine(chunk.Text);
            }

            prompt.AppendLine();
            prompt.AppendLine("Default answer: " + GetDefaultAnswer());

            if (!_appConfig.GetValue<bool>("Prompt.AIKnowledge", false))
            {
                prompt.AppendLine();
                prompt.Append(_appConfig.GetValue<string>("Prompt.ImportantNotice", string.Empty));
            }

            return prompt.ToString();
        }
    }
}
