/*
 * Checks ElevenLabsTextToSpeechService against the local test server. The service turns text into
 * WAV bytes or a temporary file, and plays speech through an audio device that reports each
 * playback on standard error. It lists voices with avatar images and selects a voice by id. Voice
 * selection needs the voice list to be loaded first, and the selected id then decides the route of
 * later speech requests.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AlneVia.Models;
using AlneVia.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace AlneVia.Tests
{
    public class TextToSpeechTests
    {
        /// <summary>
        /// Internal so that other tests can build the same service with every key set and the
        /// endpoints pointed at the test server.
        /// </summary>
        internal static ElevenLabsTextToSpeechService CreateService() =>
            new ElevenLabsTextToSpeechService(NullLogger<ElevenLabsTextToSpeechService>.Instance,
                TestEnvironment.CreateSecrets(), TestEnvironment.CreateConfig());

        [Fact]
        public async Task TextToSpeech_ReturnsTheAudio_AndWritesItToAFile()
        {
            using (var service = CreateService())
            {
                var audio = await service.TextToSpeechAsync("Hello there.");
                // The returned bytes are a RIFF (WAV) file.
                Assert.Equal("RIFF", Encoding.ASCII.GetString(audio, 0, 4));
                // 12 characters of 20 ms at 8000 16-bit samples a second, behind a 44-byte header
                Assert.Equal(44 + 12 * 160 * 2, audio.Length);
                // The request uses the default voice, asks for mp3_44100_128 output and sends the
                // text as the first JSON field.
                Assert.Contains("POST /elevenlabs/v1/text-to-speech/21m00Tcm4TlvDq8ikWAM/stream?output_format=mp3_44100_128 {\"text\":\"Hello there.\"",
                    TestEnvironment.Requests);

                // The file variant writes the same bytes to a file the caller must delete.
                var file = await service.TextToSpeechFileAsync("Hello there.");
                try
                {
                    Assert.Equal(audio, File.ReadAllBytes(file));
                }
                finally
                {
                    File.Delete(file);
                }

                // Text made only of whitespace is rejected before any request.
                await Assert.ThrowsAsync<ArgumentException>(() => service.TextToSpeechAsync("  "));
            }
        }

        [Fact]
        public async Task PlayTextAudio_PlaysThroughTheDevice_AndDeletesItsFile()
        {
            // Standard error is captured before the service is built, so the playback line is
            // caught.
            using (var capture = new StandardErrorCapture())
            using (var service = CreateService())
            {
                // 50 characters of 20 ms each
                await service.PlayTextAudioAsync("A sentence of fifty characters for the stand-in...");

                // Exactly one playback line is expected for one call.
                var line = Assert.Single(capture.Text.Split('\n'), l => l.StartsWith("[audio stand-in] playing "));
                // 50 characters at 20 ms each give the 1.00 s duration printed at the end of the
                // line.
                Assert.EndsWith("(1.00 s)", line.Trim());
                var file = line.Substring("[audio stand-in] playing ".Length).Split(' ')[0];
                // By the time PlayTextAudioAsync returns, the played file is gone.
                Assert.False(File.Exists(file));
            }
        }

        [Fact]
        public async Task AvailableVoices_HaveAvatars_AndIncludeTheDefaults()
        {
            using (var service = CreateService())
            {
                var voices = (await service.GetAvailableVoicesAsync()).ToList();

                // Listed voices come first and the two defaults last; Grace and Rachel get
                // female1, Ada female2, Alan and Josh male1, and an unknown gender unknown.png.
                Assert.Equal(new[]
                {
                    "Grace|female|Resources/Avatars/female1.png",
                    "Alan|male|Resources/Avatars/male1.png",
                    "Ada|female|Resources/Avatars/female2.png",
                    "Robin|unknown|Resources/Avatars/unknown.png",
                    "Rachel (Default)|female|Resources/Avatars/female1.png",
                    "Josh (Default)|male|Resources/Avatars/male1.png"
                }, voices.Select(v => $"{v.Name}|{v.Gender}|{v.Image}"));
            }
        }

        [Fact]
        public async Task SelectVoice_OfAListedVoice_RaisesVoiceSelected_AndAnUnknownIdIsUnknown()
        {
            using (var service = CreateService())
            {
                // Selection looks the id up in the loaded list, so the voices are fetched first.
                await service.GetAvailableVoicesAsync();
                VoiceInfo? selected = null;
                service.VoiceSelected += (s, voice) => selected = voice;

                service.SelectVoice("standin-voice-ada");
                Assert.Equal("standin-voice-ada", selected?.VoiceId);
                Assert.Equal("Ada", service.GetSelectedVoiceName());
                Assert.Equal("Resources/Avatars/female2.png", service.GetSelectedVoiceImage());
                // Speech after selection uses the selected id in its route.
                await service.TextToSpeechAsync("Spoken by Ada.");
                Assert.Contains("/text-to-speech/standin-voice-ada/stream", TestEnvironment.Requests);

                selected = null;
                // An unlisted id raises no event, and the name and image fall back to Unknown
                // Voice and unknown.png.
                service.SelectVoice("no-such-voice");
                Assert.Null(selected);
                Assert.Equal("Unknown Voice", service.GetSelectedVoiceName());
                Assert.Equal("Resources/Avatars/unknown.png", service.GetSelectedVoiceImage());
                // An empty id throws instead of falling back.
                Assert.Throws<ArgumentException>(() => service.SelectVoice(""));
            }
        }
    }
}
