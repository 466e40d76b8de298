using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using NAudio.Wave;
using AlneVia.Services.Interfaces;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace AlneVia.Services
{
    /// <summary>
    /// Service that manages TTS audio queue, handles text chunking, and plays queued audio segments
    /// </summary>
    public class AudioQueueService : IAudioQueueService, IDisposable
    {
        private readonly ILogger<AudioQueueService> _logger;
        private readonly ITextToSpeechService _textToSpeechService;
        private readonly Dispatcher _dispatcher;

        private CancellationTokenSource _cancellationTokenSource;
        private StringBuilder _textBuffer = new StringBuilder();
        private ConcurrentQueue<string> _sentenceQueue = new ConcurrentQueue<string>();
        private ConcurrentQueue<Task<string>> _processingTasks = new ConcurrentQueue<Task<string>>();
        private ConcurrentQueue<string> _audioFileQueue = new ConcurrentQueue<string>();
        private readonly SemaphoreSlim _processingThrottler = new SemaphoreSlim(MAX_PARALLEL_SENTENCES);
        
        private readonly object _processingLock = new object();
        private bool _isQueueFinalized = false;
        private bool _isProcessing = false;
        private bool _isSpeaking = false;
        private WaveOutEvent _outputDevice;
        private AudioFileReader _audioReader;
        
        private bool _isUnderUserControl = false;

        private static readonly char[] SENTENCE_TERMINATORS = new[] { '.', '!', '?', ':', ';' };
        private static readonly char[] CLAUSE_TERMINATORS = new[] { ',', '-', '—', '(', ')', '[', ']' };
        private static readonly HashSet<string> COMMON_ABBREVIATIONS = new HashSet<string>(StringComparer.OrdinalIgnoreCase) 
        { 
            "mr.", "mrs.", "ms.", "dr.", "prof.", "sr.", "jr.", "etc.", "e.g.", "i.e.", 
            "vs.", "a.m.", "p.m.", "u.s.", "u.k.", "u.n.", "inc.", "ltd.", "corp.", "co.", "st."
        };
        private static readonly Regex SENTENCE_BOUNDARY_REGEX = new Regex(@"(?<=[.!?])\s+(?=[A-Z])", RegexOptions.Compiled);
        
        // Constants for optimal chunk sizes
        private const int MIN_CHUNK_SIZE = 40;     // Minimum characters to avoid choppiness
        private const int IDEAL_CHUNK_SIZE = 150;  // Ideal chunk size for smooth delivery
        private const int MAX_CHUNK_SIZE = 300;    // Maximum size before forcing a break
        private const int MAX_PARALLEL_SENTENCES = 3; // Sentences synthesized at once

        /// <summary>
        /// Event that's fired when speaking state changes between true (speaking) and false (stopped)
        /// </summary>
        public event EventHandler<bool> ProgressChanged;

        /// <summary>
        /// Event that's fired when the state changes ('speaking', 'completed' or 'cancelled')
        /// </summary>
        public event EventHandler<string> StateChanged;

        /// <summary>
        /// Name of current selected voice
        /// </summary>
        public string SelectedVoiceName => _textToSpeechService.GetSelectedVoiceName();

        /// <summary>
        /// Constructor
        /// </summary>
        public AudioQueueService(
            ILogger<AudioQueueService> logger,
            ITextToSpeechService textToSpeechService,
            Dispatcher dispatcher)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _textToSpeechService = textToSpeechService ?? throw new ArgumentNullException(nameof(textToSpeechService));
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            _cancellationTokenSource = new CancellationTokenSource();
        }

        /// <summary>
        /// Enqueues a chunk of text for text-to-speech processing and playback
        /// </summary>
        public void EnqueueTextChunk(string chunk)
        {
            if (string.IsNullOrWhiteSpace(chunk))
                return;

            _logger.LogDebug("Adding text chunk: {Length} chars", chunk.Length);

            // The lock covers the buffer, the finalized flag and the _isProcessing check together,
            // so concurrent callers start at most one playback loop between them.
            lock (_processingLock)
            {
                // Make sure we're not in a finalized state from a previous operation
                _isQueueFinalized = false;
                
                _textBuffer.Append(chunk);
                
                // Process complete sentences as they come in
                ProcessTextBuffer();
                
                // Start processing if not already running
                if (!_isProcessing)
                {
                    _isProcessing = true;
                    // This call does not wait for the loop. The loop clears _isProcessing when it
                    // exits, so a later chunk can start a new one.
                    Task.Run(() => ProcessSentenceQueueAsync());
                }
            }
        }

        /// <summary>
        /// Finalizes the queue, indicating no more text will be added
        /// </summary>
        public void FinalizeQueue()
        {
            _logger.LogInformation("Finalizing text-to-speech queue");
            
            lock (_processingLock)
            {
                // Process any remaining text in the buffer
                if (_textBuffer.Length > 0)
                {
                    // The leftover tail may be shorter than MIN_CHUNK_SIZE or have no terminator.
                    // It is queued as it is so the end of the reply is still spoken.
                    _sentenceQueue.Enqueue(_textBuffer.ToString());
                    _textBuffer.Clear();
                }
                
                _isQueueFinalized = true;
            }
        }

        /// <summary>
        /// Clears the text-to-speech queue
        /// </summary>
        public void ClearQueue()
        {
            _logger.LogInformation("Clearing text-to-speech queue");

            // This runs before the lock is taken and blocks the caller for about 50 ms inside
            // CancelCurrentOperations.
            CancelCurrentOperations();

            lock (_processingLock)
            {
                _textBuffer.Clear();
                
                // Clear all queues
                string sentence;
                while (_sentenceQueue.TryDequeue(out sentence)) { }
                
                string audioFile;
                Task<string> task;
                
                // Clear audio files
                while (_audioFileQueue.TryDequeue(out audioFile))
                {
                    try
                    {
                        // A queued file may already be gone, for example if it was removed after
                        // playback, so existence is checked before deleting.
                        if (File.Exists(audioFile))
                            File.Delete(audioFile);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error deleting temporary file: {FilePath}", audioFile);
                    }
                }
                
                // Clear processing tasks
                while (_processingTasks.TryDequeue(out task)) { }
                
                _isQueueFinalized = false;
                // Clearing the flag lets the next EnqueueTextChunk start a fresh loop without
                // waiting for the old one to notice cancellation.
                _isProcessing = false;
                
                // Explicitly notify that processing has completely stopped
                OnProgressChanged(false);
                OnStateChanged("cancelled");
            }
        }

        /// <summary>
        /// Speaks the provided text directly without queueuing
        /// </summary>
        public async Task SpeakTextAsync(string text, bool waitForCompletion = false)
        {
            if (string.IsNullOrWhiteSpace(text))
                return;

            try
            {
                _logger.LogInformation("Speaking text directly: {Length} chars", text.Length);

                // This is set before stopping, so the queue loops pause on their 100 ms polls
                // instead of dequeuing while direct speech runs.
                _isUnderUserControl = true;
                
                StopSpeaking();

                _cancellationTokenSource = new CancellationTokenSource();

                OnProgressChanged(true);
                OnStateChanged("speaking");

                await _textToSpeechService.PlayTextAudioAsync(text, _cancellationTokenSource.Token);

                // The flag is reset only after direct playback returns, so queued work resumes
                // after it and not during it.
                _isUnderUserControl = false;

                OnProgressChanged(false);
                OnStateChanged("completed");
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Text-to-speech operation was cancelled");
                _isUnderUserControl = false;
                OnProgressChanged(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in direct text-to-speech");
                _isUnderUserControl = false;
                OnProgressChanged(false);
            }
        }

        /// <summary>
        /// Stops any ongoing speech immediately
        /// </summary>
        public void StopSpeaking()
        {
            try
            {
                _logger.LogInformation("Stopping speech");

                // Cancel the current operation
                CancelCurrentOperations();
                
                // Stop current audio playback
                DisposeAudioResources();

                _isSpeaking = false;
                
                OnProgressChanged(false);
                OnStateChanged("cancelled");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error stopping speech");
            }
        }

        /// <summary>
        /// Cancels all current operations in the TTS pipeline
        /// </summary>
        private void CancelCurrentOperations()
        {
            try
            {
                _logger.LogInformation("Cancelling all TTS operations");
                
                // Cancel the current cancellation token source
                if (_cancellationTokenSource != null && !_cancellationTokenSource.IsCancellationRequested)
                {
                    // The cancel comes before the new source is made, so loops and delays holding
                    // the old token see it as cancelled.
                    _cancellationTokenSource.Cancel();
                }
                
                // Make sure output device stops playback immediately
                if (_outputDevice != null && _outputDevice.PlaybackState == PlaybackState.Playing)
                {
                    // Stopping the device raises PlaybackStopped, which releases a
                    // PlayAudioFileAsync that is waiting on playback.
                    _outputDevice.Stop();
                }
                
                // Dispose resources
                DisposeAudioResources();
                
                // Force a small delay to allow operations to stop
                Task.Delay(50).Wait();
                
                // Create new cancellation token source for future operations
                _cancellationTokenSource?.Dispose();
                // Later operations get an uncancelled token. Tasks that captured the old token
                // keep seeing it as cancelled.
                _cancellationTokenSource = new CancellationTokenSource();
                
                _isSpeaking = false;
                
                _logger.LogInformation("TTS operations cancelled successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error cancelling TTS operations: {Message}", ex.Message);
                
                // Ensure we have a valid cancellation token source even if there was an error
                try
                {
                    _cancellationTokenSource?.Dispose();
                    _cancellationTokenSource = new CancellationTokenSource();
                }
                catch
                {
                    // Ignore errors during recovery attempt
                }
            }
        }

        /// <summary>
        /// Loads available TTS voices
        /// </summary>
        public async Task LoadVoicesAsync()
        {
            try
            {
                _logger.LogInformation("Loading available voices");
                await _textToSpeechService.GetAvailableVoicesAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading voices");
            }
        }

        /// <summary>
        /// Dispose resources
        /// </summary>
        public void Dispose()
        {
            _logger.LogInformation("Disposing AudioQueueService");
            
            try
            {
                StopSpeaking();
                
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
                
                _processingThrottler?.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error disposing AudioQueueService");
            }
            
            GC.SuppressFinalize(this);
        }

        #region Private Methods

        /// <summary>
        /// Process the text buffer to extract complete sentences
        /// </summary>
        private void ProcessTextBuffer()
        {
            if (_textBuffer.Length == 0) 
                return;

            // Process with a prioritized approach:
            // 1. First try to find complete sentence boundaries (periods, exclamations, questions)
            // 2. If none found or buffer is large, look for clause boundaries (commas, semicolons)
            // 3. Only as a last resort, split on spaces if the buffer is excessively large
            
            string text = _textBuffer.ToString();
            
            // First try nice sentence boundaries - this handles complete thoughts
            if (ExtractSentenceBoundaries(text))
                return;
            
            // If no complete sentences found, check if buffer is getting large
            // If buffer is large, find good clause boundaries
            if (_textBuffer.Length > IDEAL_CHUNK_SIZE)
            {
                if (ExtractClauseBoundaries(text))
                    return;
            }
            
            // If buffer is very large and we still don't have good breaks, 
            // find the last space to avoid breaking words
            if (_textBuffer.Length > MAX_CHUNK_SIZE)
            {
                // The search runs backward from index 300, or from the end if shorter. With 320
                // chars and the last space at 290, 291 chars including the space are queued.
                int lastSpace = text.LastIndexOf(' ', Math.Min(text.Length - 1, MAX_CHUNK_SIZE));
                // If the only space is at index 40 or earlier, nothing is cut and the buffer keeps
                // growing until a later call.
                if (lastSpace > MIN_CHUNK_SIZE)
                {
                    _sentenceQueue.Enqueue(text.Substring(0, lastSpace + 1));
                    _textBuffer.Remove(0, lastSpace + 1);
                }
            }
        }

        /// <summary>
        /// Extract complete sentences from the buffer
        /// </summary>
        private bool ExtractSentenceBoundaries(string text)
        {
            bool foundBreakpoint = false;
            
            // First approach: use regex to find sentence boundaries
            MatchCollection matches = SENTENCE_BOUNDARY_REGEX.Matches(text);
            foreach (Match match in matches)
            {
                // Match.Index is the first whitespace character after the terminator, so the piece
                // keeps that character. "Hi there. Next" gives "Hi there. ".
                int pos = match.Index + 1;
                string potentialSentence = text.Substring(0, pos);
                
                // Check if this isn't an abbreviation
                if (!EndsWithAbbreviation(potentialSentence))
                {
                    _sentenceQueue.Enqueue(potentialSentence);
                    _textBuffer.Remove(0, pos);
                    foundBreakpoint = true;
                    break;
                }
            }
            
            if (foundBreakpoint)
                return true;
                
            // Second approach: find sentence terminators (.!?:;) that aren't abbreviations
            foreach (char terminator in SENTENCE_TERMINATORS)
            {
                // IndexOf finds only the first occurrence of each terminator. If that one is
                // rejected, later ones of the same character are not tried. Terminators are tried
                // in array order, not by position.
                int pos = text.IndexOf(terminator);
                // The terminator must lie past index 40 and must not be the last character. A
                // terminator at the very end waits until more text arrives, so the character after
                // it can be checked.
                if (pos > MIN_CHUNK_SIZE && pos < text.Length - 1)
                {
                    // Check if this might be an abbreviation
                    if (!IsLikelyAbbreviation(text, pos))
                    {
                        _sentenceQueue.Enqueue(text.Substring(0, pos + 1));
                        _textBuffer.Remove(0, pos + 1);
                        return true;
                    }
                }
            }
            
            return false;
        }
        
        /// <summary>
        /// Extract clause boundaries from the buffer
        /// </summary>
        private bool ExtractClauseBoundaries(string text)
        {
            // Second option: find clause terminators (,-—()[])
            foreach (char terminator in CLAUSE_TERMINATORS)
            {
                // The search runs backward from index 150, and the first terminator in array order
                // wins. A comma at 60 is chosen over a dash at 140.
                int pos = text.LastIndexOf(terminator, Math.Min(text.Length - 1, IDEAL_CHUNK_SIZE));
                if (pos > MIN_CHUNK_SIZE)
                {
                    _sentenceQueue.Enqueue(text.Substring(0, pos + 1));
                    _textBuffer.Remove(0, pos + 1);
                    return true;
                }
            }
            
            return false;
        }
        
        /// <summary>
        /// Check if the text ends with a common abbreviation
        /// </summary>
        private bool EndsWithAbbreviation(string text)
        {
            // Normalize the text
            text = text.Trim().ToLower();
            
            foreach (var abbr in COMMON_ABBREVIATIONS)
            {
                // The abbreviation must be a whole word, so "taco." does not match "co."
                if (text.EndsWith(abbr, StringComparison.OrdinalIgnoreCase) &&
                    (text.Length == abbr.Length || !char.IsLetter(text[text.Length - abbr.Length - 1])))
                {
                    return true;
                }
            }
            
            return false;
        }
        
        /// <summary>
        /// Check if a period is likely part of an abbreviation
        /// </summary>
        private bool IsLikelyAbbreviation(string text, int periodPos)
        {
            // If it's at the end or very close to the walls, it's probably not an abbreviation
            if (periodPos <= 0 || periodPos >= text.Length - 1)
                return false;
                
            // For "A.B." style abbreviations with a letter before the period
            char beforePeriod = text[periodPos - 1];
            char afterPeriod = text[periodPos + 1];
            
            // A space followed by a lowercase letter after the period is not treated as an abbreviation
            if (afterPeriod == ' ' && periodPos < text.Length - 2)
            {
                // A lowercase letter after ". " returns false here, which lets the caller split at
                // this terminator.
                if (char.IsLower(text[periodPos + 2]))
                    return false;
            }
            
            // Check common typography ending patterns
            if (char.IsLetter(beforePeriod) && (periodPos == 1 || !char.IsLetter(text[periodPos - 2])))
                return true; // Single letter before period
                
            // Check for a known abbreviation that ends at the period
            return EndsWithAbbreviation(text.Substring(0, periodPos + 1));
        }

        /// <summary>
        /// Processes sentences from the queue and converts them to audio
        /// </summary>
        private async Task ProcessSentenceQueueAsync()
        {
            // Cancelled with the current token, and when this loop ends, so the loop and the
            // preprocessor it starts stop together
            var loopCancellation = CancellationTokenSource.CreateLinkedTokenSource(_cancellationTokenSource.Token);
            bool hasMore = true;
            try
            {
                _logger.LogInformation("Starting sentence processing queue");
                
                // Create a background preprocessing task
                Task preprocessingTask = Task.Run(() => PreprocessSentencesAsync(loopCancellation.Token));
                
                // Main playback loop
                while (!loopCancellation.IsCancellationRequested)
                {
                    // If user is controlling the speech, wait until control is released
                    if (_isUnderUserControl)
                    {
                        await Task.Delay(100);
                        continue;
                    }
                    
                    // Check if we have more to process, in the order a sentence moves: queued, being
                    // synthesized (a throttler slot is taken), then audio. The loop decides to end
                    // under the lock that EnqueueTextChunk takes, so a later chunk starts a new loop
                    lock (_processingLock)
                    {
                        hasMore = _isSpeaking || _sentenceQueue.Count > 0 || _processingThrottler.CurrentCount < MAX_PARALLEL_SENTENCES || _audioFileQueue.Count > 0 || !_isQueueFinalized;
                        if (!hasMore)
                        {
                            _isProcessing = false;
                            loopCancellation.Cancel();
                        }
                    }
                    
                    if (!hasMore)
                    {
                        _logger.LogInformation("All sentences processed and played");
                        break;
                    }

                    // Try to get an audio file to play
                    if (!_isSpeaking)
                    {
                        string audioFilePath;
                        if (_audioFileQueue.TryDequeue(out audioFilePath))
                        {
                            // Playback is awaited, so files play one at a time in the order they
                            // were queued.
                            await PlayAudioFileAsync(audioFilePath);
                        }
                        else
                        {
                            // Wait a bit for more audio to be processed
                            await Task.Delay(50);
                        }
                    }
                    else
                    {
                        // Already playing, wait a bit
                        await Task.Delay(50);
                    }
                }

                // Notify completion if not cancelled
                if (!hasMore)
                {
                    OnStateChanged("completed");
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Sentence processing queue cancelled");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in sentence processing queue");
            }
            finally
            {
                // A loop that ran out of work cleared the flag under the lock already
                if (hasMore)
                    _isProcessing = false;
                loopCancellation.Cancel();
                loopCancellation.Dispose();
            }
        }

        /// <summary>
        /// Preprocesses sentences into audio files in the background
        /// </summary>
        private async Task PreprocessSentencesAsync(CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    // If user is controlling the speech, pause preprocessing
                    if (_isUnderUserControl)
                    {
                        await Task.Delay(100, cancellationToken);
                        continue;
                    }
                    
                    // If queue is finalized and no more sentences, wait for new text
                    if (_isQueueFinalized && _sentenceQueue.Count == 0)
                    {
                        await Task.Delay(100, cancellationToken);
                        continue;
                    }
                    
                    // Throttle the processing to avoid creating too many audio files at once; the
                    // slot is taken before the sentence, so a sentence is always seen in progress
                    await _processingThrottler.WaitAsync(cancellationToken);

                    // Try to get a sentence to preprocess
                    string sentence;
                    if (!_sentenceQueue.TryDequeue(out sentence))
                    {
                        _processingThrottler.Release();
                        await Task.Delay(50, cancellationToken);
                        continue;
                    }
                    
                    try
                    {
                        // Generate audio file
                        string audioFile = await _textToSpeechService.TextToSpeechFileAsync(sentence, cancellationToken);
                        
                        // A null or missing result is dropped without logging, and that sentence
                        // is not spoken.
                        if (!string.IsNullOrEmpty(audioFile) && File.Exists(audioFile))
                        {
                            _audioFileQueue.Enqueue(audioFile);
                            _logger.LogDebug("Preprocessed sentence: {Length} chars into audio file", sentence.Length);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A cancelled conversion is not logged as an error. The loop condition
                        // then ends the task.
                        if (!(ex is OperationCanceledException))
                        {
                            _logger.LogError(ex, "Error preprocessing sentence: {Length} chars", sentence.Length);
                        }
                    }
                    finally
                    {
                        _processingThrottler.Release();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Preprocessing task cancelled");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in preprocessing task");
            }
        }

        /// <summary>
        /// Plays an audio file from the specified path
        /// </summary>
        private async Task PlayAudioFileAsync(string audioFilePath)
        {
            // The file may have been deleted by ClearQueue after it was dequeued.
            if (!File.Exists(audioFilePath))
            {
                _logger.LogWarning("Audio file not found: {FilePath}", audioFilePath);
                return;
            }

            try
            {
                _logger.LogDebug("Playing audio file: {FilePath}", audioFilePath);

                _isSpeaking = true;
                OnProgressChanged(true);
                OnStateChanged("speaking");

                // Dispose old resources
                DisposeAudioResources();

                // Create new playback resources
                _audioReader = new AudioFileReader(audioFilePath);
                _outputDevice = new WaveOutEvent();
                _outputDevice.Init(_audioReader);
                
                TaskCompletionSource<bool> playbackCompletionSource = new TaskCompletionSource<bool>();
                
                // Register for playback stopped
                _outputDevice.PlaybackStopped += (s, e) => 
                {
                    playbackCompletionSource.TrySetResult(true);
                };
                
                _outputDevice.Play();
                
                // Wait for playback to complete or cancellation; the registration on the token
                // ends with the wait
                using (_cancellationTokenSource.Token.Register(() => playbackCompletionSource.TrySetResult(true)))
                {
                    await playbackCompletionSource.Task;
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Audio playback cancelled");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error playing audio file");
            }
            finally
            {
                // The finally block runs on every path, so the temporary file is always deleted
                // after an attempt to play it.
                _isSpeaking = false;
                OnProgressChanged(false);
                DisposeAudioResources();

                // Delete the audio file after playback
                try
                {
                    if (File.Exists(audioFilePath))
                        File.Delete(audioFilePath);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error deleting temporary audio file");
                }
            }
        }

        /// <summary>
        /// Dispose audio playback resources
        /// </summary>
        private void DisposeAudioResources()
        {
            try
            {
                if (_outputDevice != null)
                {
                    _outputDevice.Stop();
                    _outputDevice.Dispose();
                    _outputDevice = null;
                }
                
                if (_audioReader != null)
                {
                    _audioReader.Dispose();
                    _audioReader = null;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error disposing audio resources");
            }
        }

        /// <summary>
        /// Raise the ProgressChanged event on the dispatcher thread
        /// </summary>
        private void OnProgressChanged(bool inProgress)
        {
            try
            {
                // Dispatcher.Invoke is synchronous: a background caller waits until the UI thread
                // has run the handlers.
                _dispatcher.Invoke(() => 
                {
                    ProgressChanged?.Invoke(this, inProgress);
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error raising progress changed event");
            }
        }

        /// <summary>
        /// Raise the StateChanged event on the dispatcher thread
        /// </summary>
        private void OnStateChanged(string state)
        {
            try
            {
                _dispatcher.Invoke(() => 
                {
                    StateChanged?.Invoke(this, state);
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error raising state changed event");
            }
        }

        #endregion
    }
}
