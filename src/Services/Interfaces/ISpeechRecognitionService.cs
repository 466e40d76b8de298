using System;
using System.Threading.Tasks;

namespace AlneVia.Services.Interfaces
{
    /// <summary>
    /// Interface for speech recognition service operations
    /// </summary>
    public interface ISpeechRecognitionService : IDisposable
    {
        /// <summary>
        /// Starts continuous speech recognition
        /// </summary>
        /// <returns>Task that completes when speech recognition has started</returns>
        Task StartContinuousRecognitionAsync();
        
        /// <summary>
        /// Stops continuous speech recognition
        /// </summary>
        /// <returns>Task that completes when speech recognition has stopped</returns>
        Task StopContinuousRecognitionAsync();
        
        /// <summary>
        /// Recognizes a single utterance and returns the transcription
        /// </summary>
        /// <returns>Recognized text or null if no speech was recognized</returns>
        Task<string> RecognizeSpeechOnceAsync();
        
        /// <summary>
        /// Gets a value indicating if the service is currently listening
        /// </summary>
        bool IsListening { get; }
        
        /// <summary>
        /// Event that is raised when speech recognition has started
        /// </summary>
        event EventHandler SpeechRecognitionStarted;
        
        /// <summary>
        /// Event that is raised when speech recognition has ended
        /// </summary>
        event EventHandler SpeechRecognitionEnded;
        
        /// <summary>
        /// Event that is raised when speech has been recognized
        /// </summary>
        event EventHandler<string> SpeechRecognized;
        
        /// <summary>
        /// Event that is raised when speech is being recognized (interim results)
        /// </summary>
        event EventHandler<string> SpeechRecognizing;
        
        /// <summary>
        /// Event that is raised when there's an error or cancellation
        /// </summary>
        event EventHandler<string> SpeechRecognitionCanceled;
    }
}
