using System;
using System.Threading.Tasks;
using AlneVia.Services.Enums;

namespace AlneVia.Services.Interfaces
{
    /// <summary>
    /// Interface for AI service operations
    /// </summary>
    public interface IAIService : IDisposable
    {
        /// <summary>
        /// Gets the API key for the selected service
        /// </summary>
        /// <param name="service">The AI service to get the key for</param>
        /// <returns>The API key</returns>
        string GetApiKey(AIServiceType service);
        
        /// <summary>
        /// Gets the model name for the selected service
        /// </summary>
        /// <param name="service">The AI service to get the model for</param>
        /// <returns>The model name</returns>
        string GetModelName(AIServiceType service);
        
        /// <summary>
        /// Sends a query to the selected AI service with streaming response
        /// </summary>
        /// <param name="messages">The conversation messages</param>
        /// <param name="serviceType">The AI service type</param>
        /// <returns>A task representing the asynchronous operation</returns>
        Task SendQueryWithStreamingResponseAsync(System.Collections.Generic.List<MessageInfo> messages, AIServiceType serviceType = AIServiceType.GPT);
        
        /// <summary>
        /// Gets whether the service is currently processing a request
        /// </summary>
        bool IsResponding { get; }
        
        /// <summary>
        /// Cancels the current AI operation
        /// </summary>
        void CancelCurrentOperation();
        
        /// <summary>
        /// Event that is raised when a response chunk is received
        /// </summary>
        event System.EventHandler<string> ResponseChunkReceived;
        
        /// <summary>
        /// Event that is raised when the response is complete
        /// </summary>
        event System.EventHandler ResponseCompleted;
        
        /// <summary>
        /// Event that is raised when there's an error
        /// </summary>
        event System.EventHandler<System.Exception> ResponseError;
    }
}
