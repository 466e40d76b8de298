/*
 * Tests VoiceSelectionViewModel against the text-to-speech service from
 * TextToSpeechTests.CreateService, with a recording dialog service in place of real dialogs. Each
 * test builds its own service and view model and starts with InitializeAsync. The tests then check
 * the voice list, selection through SelectVoiceCommand with its toast and events, closing, and
 * that refreshing is blocked while loading. The selection test also reads captured standard error
 * to follow the test phrase through playback, and checks the request recorded by TestEnvironment.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlneVia.Services.Interfaces;
using AlneVia.ViewModels;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace AlneVia.Tests
{
    public class VoiceSelectionTests
    {
        /// <summary>
        /// Records what the view model asks the dialogs for; DialogService itself needs WPF
        /// </summary>
        private sealed class RecordingDialogService : IDialogService
        {
            /// <summary>
            /// Each call is stored in order with a prefix naming its kind, so a test can compare
            /// the whole sequence in one assertion.
            /// </summary>
            public readonly List<string> Shown = new List<string>();

            public void ShowMessage(string message, string title = "Information") => Shown.Add("message: " + message);

            public void ShowError(string message, string title = "Error") => Shown.Add("error: " + message);

            public void ShowToast(string message, int durationMs = 3000) => Shown.Add("toast: " + message);

            public void CloseToast() => Shown.Add("close toast");
        }

        [Fact]
        public async Task Initialize_ListsTheVoicesByName_WithTheSelectedOneMarked()
        {
            // The nested usings dispose the view model before the service it uses.
            using (var tts = TextToSpeechTests.CreateService())
            using (var viewModel = new VoiceSelectionViewModel(NullLogger<VoiceSelectionViewModel>.Instance, tts, new RecordingDialogService()))
            {
                await viewModel.InitializeAsync();

                // Names are expected in exactly this order, with the "(Default)" suffixes, and
                // after initialization only Rachel's entry is marked.
                Assert.Equal(new[] { "Ada", "Alan", "Grace", "Josh (Default)", "Rachel (Default)", "Robin" },
                    viewModel.VoiceList.Select(v => v.Name));
                Assert.Equal("Rachel (Default)", Assert.Single(viewModel.VoiceList, v => v.IsSelected).Name);
            }
        }

        [Fact]
        public async Task SelectVoiceCommand_SelectsInTheService_MarksOnlyIt_AndAnnouncesIt_CloseCommandAsksToClose()
        {
            var dialogs = new RecordingDialogService();
            using (var capture = new StandardErrorCapture())
            using (var tts = TextToSpeechTests.CreateService())
            using (var viewModel = new VoiceSelectionViewModel(NullLogger<VoiceSelectionViewModel>.Instance, tts, dialogs))
            {
                await viewModel.InitializeAsync();
                string announced = null;
                // Subscribing after InitializeAsync means only the command's announcement is
                // captured.
                viewModel.VoiceSelected += (s, id) => announced = id;

                // The assertions that follow run straight after Execute returns, so the selection,
                // the marking and the toast must already have happened by then.
                viewModel.SelectVoiceCommand.Execute("standin-voice-alan");

                Assert.Equal("Alan", tts.GetSelectedVoiceName());
                Assert.Equal("Alan", Assert.Single(viewModel.VoiceList, v => v.IsSelected).Name);
                Assert.Equal("standin-voice-alan", announced);
                // The list must equal this single entry, so no error, message or second toast is
                // allowed.
                Assert.Equal(new[] { "toast: Voice selected: Alan" }, dialogs.Shown);

                bool closed = false;
                viewModel.CloseRequested += (s, e) => closed = true;
                viewModel.CloseCommand.Execute(null);
                Assert.True(closed);

                // The test phrase is spoken with the new voice; its file goes once it has played
                TestEnvironment.WaitUntil(() => capture.Text.Contains("[audio stand-in] playing "), "the test phrase");
                // The file path is the text after "playing " (8 characters) up to the next space;
                // for "playing /tmp/a.mp3 done" it yields "/tmp/a.mp3".
                var file = capture.Text.Substring(capture.Text.IndexOf("playing ") + 8).Split(' ')[0];
                // The file being gone shows playback has finished before the request log is
                // checked and the capture is disposed.
                TestEnvironment.WaitUntil(() => !File.Exists(file), "the test phrase to end");
                Assert.Contains("/text-to-speech/standin-voice-alan/stream?output_format=mp3_44100_128 {\"text\":\"This is a test of the selected voice.\"",
                    TestEnvironment.Requests);
            }
        }

        [Fact]
        public async Task RefreshVoicesCommand_CannotRunWhileALoadIsUnderWay()
        {
            using (var tts = TextToSpeechTests.CreateService())
            using (var viewModel = new VoiceSelectionViewModel(NullLogger<VoiceSelectionViewModel>.Instance, tts, new RecordingDialogService()))
            {
                // The task is not awaited here, so IsLoading must already be true when
                // InitializeAsync returns its task.
                var loading = viewModel.InitializeAsync();
                Assert.True(viewModel.IsLoading);
                Assert.False(viewModel.RefreshVoicesCommand.CanExecute(null));

                await loading;
                Assert.False(viewModel.IsLoading);
                Assert.True(viewModel.RefreshVoicesCommand.CanExecute(null));
            }
        }
    }
}
