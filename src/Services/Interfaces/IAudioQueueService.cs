using System;
using System.Threading.Tasks;

namespace AlneVia.Services.Interfaces
{
    /// <summary>
    /// Interface for the audio queue service responsible for streaming TTS audio
    /// </summary>
    public interface IAudioQueueService : IDisposable
    {
        /// <summary>
        /// Adds a text chunk to the audio queue for TTS processing
        /// </summary>
        /// <param name="text">Text to convert to speech</param>
        void EnqueueTextChunk(string text);
        
        /// <summary>
        /// Marks the queue as complete, indicating no more chunks will be added
        /// </summary>
        void FinalizeQueue();
        
        /// <summary>
        /// Clears the audio queue and stops any playback
        /// </summary>
        void ClearQueue();
        
        /// <summary>
        /// Starts speaking the specified text using text-to-speech
        /// </summary>
        /// <param name="text">Text to be spoken</param>
        /// <param name="waitForCompletion">Optional: Whether to wait until speech playback is finished</param>
        /// <returns>Task that completes when speaking starts (or finishes if waitForCompletion is true)</returns>
        Task SpeakTextAsync(string text, bool waitForCompletion = false);
        
        /// <summary>
        /// Stops current text-to-speech playback if any is in progress
        /// </summary>
        void StopSpeaking();
        
        /// <summary>
        /// Loads available voices to extend initialization timeout
        /// </summary>
        /// <returns>Task that completes when voices are loaded</returns>
        Task LoadVoicesAsync();
        
        /// <summary>
        /// Event that is raised when the queue processing progress changes
        /// Parameter: true if processing an audio chunk, false if idle
        /// </summary>
        event EventHandler<bool> ProgressChanged;
        
        /// <summary>
        /// Event that is raised when the state of the audio queue changes
        /// </summary>
        event EventHandler<string> StateChanged;
        
        /// <summary>
        /// Gets the selected voice name
        /// </summary>
        string SelectedVoiceName { get; }
    }
}
