/*
 * Calls the ElevenLabs HTTP API to turn text into MP3 audio. The audio can be returned as bytes,
 * written to a temp file or played straight through NAudio, and the class also keeps the voice
 * list and the selected voice. The HttpClient is built once in the constructor with the API key
 * header and timeout. Endpoints, model, voice settings and retry limits are read from IAppConfig
 * each time a request is made. PlayTextAudioAsync calls TextToSpeechFileAsync, which calls
 * TextToSpeechAsync, so all three use the voice id selected when the request starts.
 * GetAvailableVoicesAsync fills the shared voice list in which SelectVoice looks up names and
 * avatars.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using NAudio.Wave;
using AlneVia.Models;
using AlneVia.Services.Interfaces;
using AlneVia.Utilities;

namespace AlneVia.Services
{
    /// <summary>
    /// Service for converting text to speech using ElevenLabs API
    /// </summary>
    public class ElevenLabsTextToSpeechService : ITextToSpeechService, IDisposable
    {
        private readonly ILogger<ElevenLabsTextToSpeechService> _logger;
        private readonly ISecretManager _secretManager;
        private readonly IAppConfig _appConfig;
        private readonly HttpClient _client;
        /// <summary>
        /// Default ids and name come from configuration in the constructor; GetAvailableVoicesAsync
        /// uses both ids to add fallback entries.
        /// </summary>
        private string _defaultFemaleVoiceId;
        private string _defaultMaleVoiceId;
        private string _defaultVoiceName;
        /// <summary>
        /// Starts as the default female voice; every synthesis request puts this id into the URL
        /// path.
        /// </summary>
        private string _selectedVoiceId;
        private string _selectedVoiceName;
        private string _selectedVoiceImage;
        /// <summary>
        /// Refilled in place by GetAvailableVoicesAsync and searched by SelectVoice; that method
        /// returns this same list object to its callers.
        /// </summary>
        private List<VoiceInfo> _voices;

        /// <summary>
        /// Raised by SelectVoice only when the id is found in the loaded voice list.
        /// </summary>
        public event EventHandler<VoiceInfo> VoiceSelected;

        public ElevenLabsTextToSpeechService(
            ILogger<ElevenLabsTextToSpeechService> logger,
            ISecretManager secretManager,
            IAppConfig appConfig)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _secretManager = secretManager ?? throw new ArgumentNullException(nameof(secretManager));
            _appConfig = appConfig ?? throw new ArgumentNullException(nameof(appConfig));

            // Initialize with default values
            _defaultFemaleVoiceId = _appConfig.GetValue<string>("Voice.DefaultFemaleId", "21m00Tcm4TlvDq8ikWAM");
            _defaultMaleVoiceId = _appConfig.GetValue<string>("Voice.DefaultMaleId", "pNInz6obpgDQGcFmaJgB");
            _defaultVoiceName = _appConfig.GetValue<string>("Voice.DefaultName", "Rachel");
            _selectedVoiceId = _defaultFemaleVoiceId;
            _selectedVoiceName = _defaultVoiceName;
            _selectedVoiceImage = Constants.strAvatarsPath + "female1.png";

            // Initialize HTTP client
            _client = new HttpClient();
            // The key is read once and fixed as a default header, so changing the stored secret
            // later has no effect on this instance.
            _client.DefaultRequestHeaders.Add("xi-api-key", _secretManager.GetSecret("ElevenLabs.ApiKey"));
            // Timeout in milliseconds from configuration, 30000 by default, applies to every
            // request this client sends.
            _client.Timeout = TimeSpan.FromMilliseconds(_appConfig.GetValue<int>("API.Timeout", 30000));

            // Initialize voices list
            _voices = new List<VoiceInfo>();
        }

        /// <summary>
        /// Converts text to speech and returns the audio data
        /// </summary>
        public async Task<byte[]> TextToSpeechAsync(string text, CancellationToken cancellationToken = default)
        {
            // Empty or whitespace text is rejected before any network call and outside the retry
            // wrapper, so this error is thrown at once.
            if (string.IsNullOrWhiteSpace(text))
                throw new ArgumentException("Text cannot be empty", nameof(text));

            // Each attempt runs the whole lambda again and builds a fresh request.
            // RetryHelper.IsTransientException decides which failures are retried, and the count
            // and delay bounds come from configuration, by default 3, 200 ms and 2000 ms.
            return await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                {
                    try
                    {
                        _logger.LogDebug("Converting text to speech: {Length} chars", text.Length);

                        // The selected voice id is read at the start of each attempt, so a
                        // SelectVoice call between retries changes the voice used. The query
                        // string asks for MP3 output.
                        var requestUrl = $"{_appConfig.GetValue<string>("Endpoints.ElevenLabs", "https://api.elevenlabs.io/v1/text-to-speech")}/{_selectedVoiceId}/stream?output_format=mp3_44100_128";

                        var request = CreateTextToSpeechRequest(text);
                        var jsonContent = JsonConvert.SerializeObject(request);
                        var content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

                        using var response = await _client.PostAsync(requestUrl, content, cancellationToken);
                        // A non-success status throws HttpRequestException, which the catch below
                        // logs and rethrows to the retry wrapper.
                        response.EnsureSuccessStatusCode();

                        // The whole MP3 body is held in memory as one array.
                        return await response.Content.ReadAsByteArrayAsync();
                    }
                    catch (OperationCanceledException)
                    {
                        _logger.LogInformation("Text-to-speech operation was cancelled");
                        // Cancellation is logged at information level rather than as an error and
                        // rethrown unchanged.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error in text-to-speech conversion");
                        throw;
                    }
                },
                _appConfig.GetValue<int>("Retry.Count", 3),
                _appConfig.GetValue<int>("Retry.InitialDelay", 200),
                _appConfig.GetValue<int>("Retry.MaxDelay", 2000),
                RetryHelper.IsTransientException,
                _logger,
                cancellationToken
            );
        }

        /// <summary>
        /// Converts text to speech file and returns the file path
        /// </summary>
        public async Task<string> TextToSpeechFileAsync(string text, CancellationToken cancellationToken = default)
        {
            try
            {
                var audioData = await TextToSpeechAsync(text, cancellationToken);
                // A random GUID name in the temp folder keeps concurrent calls from clashing; this
                // method never deletes the file, and PlayTextAudioAsync deletes its own copy.
                var tempFile = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.mp3");

                // The last argument opens the stream for asynchronous I/O with an 8192-byte
                // buffer, and FileShare.None keeps other openers out until the stream is closed.
                using (var fs = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                {
                    await fs.WriteAsync(audioData, 0, audioData.Length, cancellationToken);
                }

                return tempFile;
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Text-to-speech file operation was cancelled");
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error creating text-to-speech file");
                throw;
            }
        }

        /// <summary>
        /// Converts text to speech and directly plays the audio
        /// </summary>
        public async Task PlayTextAudioAsync(string text, CancellationToken cancellationToken = default)
        {
            try
            {
                string tempFile = await TextToSpeechFileAsync(text, cancellationToken);

                try
                {
                    // MediaFoundationReader decodes the MP3 from the file; disposing the output
                    // device when the block ends stops any playback still running.
                    using (var reader = new MediaFoundationReader(tempFile))
                    using (var outputDevice = new WaveOutEvent())
                    {
                        outputDevice.Init(reader);

                        // Completed by PlaybackStopped, which NAudio raises when the stream
                        // reaches its end or playback stops for another reason.
                        var playbackStoppedEvent = new TaskCompletionSource<bool>();
                        outputDevice.PlaybackStopped += (sender, args) =>
                        {
                            playbackStoppedEvent.TrySetResult(true);
                        };

                        outputDevice.Play();

                        // Waits for whichever comes first, the playback stop or cancellation of
                        // the token, because Task.Delay(-1) never completes on its own. WhenAny
                        // does not throw, so a cancellation ends the wait and the using blocks
                        // dispose the devices.
                        await Task.WhenAny(
                            playbackStoppedEvent.Task,
                            Task.Delay(-1, cancellationToken)
                        );
                    }
                }
                finally
                {
                    // The temp file is deleted whether playback finished, was cancelled or failed;
                    // a deletion error is only logged, so it never hides the playback outcome.
                    try
                    {
                        if (File.Exists(tempFile))
                            File.Delete(tempFile);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error deleting temporary file: {FilePath}", tempFile);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Audio playback was cancelled");
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error playing text audio");
                throw;
            }
        }

        /// <summary>
        /// Gets available voices from ElevenLabs
        /// </summary>
        public async Task<IEnumerable<VoiceInfo>> GetAvailableVoicesAsync()
        {
            // Retried like TextToSpeechAsync but with no cancellation token. Any exception inside
            // an attempt is caught below and turned into a fallback list, so the attempt still
            // returns a result.
            return await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                {
                    try
                    {
                        _logger.LogInformation("Getting available voices");

                        var response = await _client.GetAsync(_appConfig.GetValue<string>("Endpoints.ElevenLabsVoices", "https://api.elevenlabs.io/v1/voices"));
                        response.EnsureSuccessStatusCode();

                        var content = await response.Content.ReadAsStringAsync();
                        var voiceResponse = JsonConvert.DeserializeObject<VoiceResponse>(content);

                        // Cleared in place after the response parses, so callers already holding
                        // the returned list see it change.
                        _voices.Clear();
                        int maleCount = 1; 
                        int femaleCount = 1;
                        foreach (var voice in voiceResponse.Voices)
                        {
                            // Voices without a labels map or without a gender label are treated as
                            // unknown and get the unknown avatar.
                            var gender = voice.Labels?.ContainsKey("gender") == true ? voice.Labels["gender"] : "unknown";
                            var image = Constants.strAvatarsPath + "unknown.png";

                            // Only the exact values male and female get numbered avatars; any
                            // other gender keeps unknown.png.
                            switch (gender)
                            {
                                case "male":
                                    image = Constants.strAvatarsPath + $"{gender}{maleCount}.png";
                                    maleCount++;
                                    break;
                                case "female":
                                    image = Constants.strAvatarsPath + $"{gender}{femaleCount}.png";
                                    femaleCount++;
                                    break;
                            }


                            _voices.Add(new VoiceInfo
                            {
                                VoiceId = voice.VoiceId,
                                Name = voice.Name,
                                Gender = gender,
                                Image = image
                            });
                            // Counters wrap after 15, so avatar numbers cycle from 1 to 15. For
                            // example, the fifteenth male voice gets male15.png, the counter
                            // becomes 16 and is reset, and the sixteenth gets male1.png.
                            if (maleCount > 15) maleCount = 1;
                            if (femaleCount > 15) femaleCount = 1;
                        }

                        // Make sure the default voices are always available
                        if (!_voices.Exists(v => v.VoiceId == _defaultFemaleVoiceId))
                        {
                            // The fixed avatar female1.png is used even if a listed voice already
                            // has that image.
                            _voices.Add(new VoiceInfo { VoiceId = _defaultFemaleVoiceId, Name = "Rachel (Default)", Gender = "female", Image = Constants.strAvatarsPath + "female1.png" });
                        }

                        if (!_voices.Exists(v => v.VoiceId == _defaultMaleVoiceId))
                        {
                            _voices.Add(new VoiceInfo { VoiceId = _defaultMaleVoiceId, Name = "Josh (Default)", Gender = "male", Image = Constants.strAvatarsPath + "male1.png" });
                        }

                        // If there's no selection yet, select the first voice
                        if (string.IsNullOrEmpty(_selectedVoiceId) && _voices.Count > 0)
                        {
                            // Runs only when the selected id is empty, which SelectVoice never
                            // allows, so it depends on the default id set in the constructor; the
                            // first voice in response order is chosen.
                            SelectVoice(_voices[0].VoiceId);
                        }

                        return _voices;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error getting voices");
                        // This fallback list sets no Image, and it is returned without being
                        // stored in the voice list.
                        return new List<VoiceInfo>
                        {
                            new VoiceInfo { VoiceId = _defaultFemaleVoiceId, Name = "Rachel (Default)", Gender = "female" },
                            new VoiceInfo { VoiceId = _defaultMaleVoiceId, Name = "Josh (Default)", Gender = "male" }
                        };
                    }
                },
                _appConfig.GetValue<int>("Retry.Count", 3),
                _appConfig.GetValue<int>("Retry.InitialDelay", 200),
                _appConfig.GetValue<int>("Retry.MaxDelay", 2000),
                RetryHelper.IsTransientException,
                _logger
            );
        }

        /// <summary>
        /// Selects a voice for text-to-speech
        /// </summary>
        public void SelectVoice(string voiceId)
        {
            // The id must not be null or empty.
            if (string.IsNullOrEmpty(voiceId))
                throw new ArgumentException("Voice ID cannot be empty", nameof(voiceId));

            _logger.LogInformation("Selecting voice: {VoiceId}", voiceId);

            // The id is stored even when it is not in the loaded list, so synthesis requests use
            // it anyway.
            _selectedVoiceId = voiceId;
            var voice = _voices.Find(v => v.VoiceId == voiceId);
            // When the id is found, the name, avatar and event follow the list entry; otherwise
            // the name and avatar fall back to placeholders and no event is raised.
            if (voice.VoiceId != null)
            {
                _selectedVoiceName = voice.Name;
                _selectedVoiceImage = voice.Image;
                VoiceSelected?.Invoke(this, voice);
            }
            else
            {
                _selectedVoiceName = "Unknown Voice";
                _selectedVoiceImage = Constants.strAvatarsPath + "unknown.png";
            }

        }

        /// <summary>
        /// Gets the name of the selected voice
        /// </summary>
        public string GetSelectedVoiceName()
        {
            return _selectedVoiceName;
        }
        public string GetSelectedVoiceImage()
        {
            return _selectedVoiceImage;
        }
        public string GetSelectedVoiceId()
        {
            return _selectedVoiceId;
        }


        // Helper methods for API interactions

        private TextToSpeechRequest CreateTextToSpeechRequest(string text)
        {
            // The model and voice settings are read from configuration on every call; the defaults
            // are 0.5 stability and 0.75 similarity boost.
            return new TextToSpeechRequest
            {
                Text = text,
                ModelId = _appConfig.GetValue<string>("Models.ElevenLabs", "eleven_multilingual_v2"),
                VoiceSettings = new VoiceSettingsRequest
                {
                    Stability = _appConfig.GetValue<double>("Voice.Stability", 0.5),
                    SimilarityBoost = _appConfig.GetValue<double>("Voice.SimilarityBoost", 0.75)
                }
            };
        }

        /// <summary>
        /// Disposes the HttpClient that every API method shares, so requests made after this throw
        /// ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            _logger.LogInformation("Disposing ElevenLabsTextToSpeechService");
            _client?.Dispose();
            GC.SuppressFinalize(this);
        }

        // Helper classes for API requests and responses
        private class TextToSpeechRequest
        {
            /// <summary>
            /// The JSON names match the snake_case fields of the API request body.
            /// </summary>
            [JsonProperty("text")]
            public string Text { get; set; }

            [JsonProperty("model_id")]
            public string ModelId { get; set; }

            [JsonProperty("voice_settings")]
            public VoiceSettingsRequest VoiceSettings { get; set; }
        }

        private class VoiceSettingsRequest
        {
            [JsonProperty("stability")]
            public double Stability { get; set; }

            [JsonProperty("similarity_boost")]
            public double SimilarityBoost { get; set; }
        }

        /// <summary>
        /// Maps only the fields that GetAvailableVoicesAsync reads; Json.NET ignores any other
        /// response fields by default.
        /// </summary>
        private class VoiceResponse
        {
            [JsonProperty("voices")]
            public List<VoiceData> Voices { get; set; }
        }

        private class VoiceData
        {
            [JsonProperty("voice_id")]
            public string VoiceId { get; set; }

            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("labels")]
            public Dictionary<string, string> Labels { get; set; }
        }
    }
}
