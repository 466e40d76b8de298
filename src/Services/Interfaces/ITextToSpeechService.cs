using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AlneVia.Models;

namespace AlneVia.Services.Interfaces
{
    /// <summary>
    /// Interface for text-to-speech service operations
    /// </summary>
    public interface ITextToSpeechService : IDisposable
    {
        /// <summary>
        /// Synthesizes text to speech and returns the audio data
        /// </summary>
        /// <param name="text">Text to synthesize</param>
        /// <param name="cancellationToken">Optional cancellation token</param>
        /// <returns>Task that completes when synthesis is done, containing the audio data</returns>
        Task<byte[]> TextToSpeechAsync(string text, CancellationToken cancellationToken = default);

        /// <summary>
        /// Synthesizes text to speech and saves it to a file
        /// </summary>
        /// <param name="text">Text to synthesize</param>
        /// <param name="cancellationToken">Optional cancellation token</param>
        /// <returns>Task that completes with the path to the saved audio file</returns>
        Task<string> TextToSpeechFileAsync(string text, CancellationToken cancellationToken = default);

        /// <summary>
        /// Synthesizes text to speech and plays it directly
        /// </summary>
        /// <param name="text">Text to synthesize and play</param>
        /// <param name="cancellationToken">Optional cancellation token</param>
        /// <returns>Task that completes when playback is done</returns>
        Task PlayTextAudioAsync(string text, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets the list of available voices
        /// </summary>
        /// <returns>Task that completes with the available voices</returns>
        Task<IEnumerable<VoiceInfo>> GetAvailableVoicesAsync();

        /// <summary>
        /// Changes the current voice for synthesis
        /// </summary>
        /// <param name="voiceId">ID of the voice to use</param>
        void SelectVoice(string voiceId);
        
        /// <summary>
        /// Gets the name of the currently selected voice
        /// </summary>
        /// <returns>The display name of the selected voice</returns>
        string GetSelectedVoiceName();

        /// <summary>
        /// Companion to GetSelectedVoiceName for the currently selected voice.
        /// </summary>
        string GetSelectedVoiceImage();

        /// <summary>
        /// Gets the ID of the currently selected voice
        /// </summary>
        string GetSelectedVoiceId();
        
        /// <summary>
        /// Event raised when a voice is selected
        /// </summary>
        event EventHandler<VoiceInfo> VoiceSelected;
    }
}
