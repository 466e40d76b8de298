using System.Collections.Generic;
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
            public readonly List<string> Shown = new List<string>();

            public void ShowMessage(string message, string title = "Information") => Shown.Add("message: " + message);

            public void ShowError(string message, string title = "Error") => Shown.Add("error: " + message);

            public void ShowToast(string message, int durationMs = 3000) => Shown.Add("toast: " + message);

            public void CloseToast() => Shown.Add("close toast");
        }

        [Fact]
        public async Task Initialize_ListsTheVoicesByName_WithTheSelectedOneMarked()
        {
            using (var tts = TextToSpeechTests.CreateService())
            using (var viewModel = new VoiceSelectionViewModel(NullLogger<VoiceSelectionViewModel>.Instance, tts, new RecordingDialogService()))
            {
                await viewModel.InitializeAsync();

                Assert.Equal(new[] { "Ada", "Alan", "Grace", "Josh (Default)", "Rachel (Default)", "Robin" },
                    viewModel.VoiceList.Select(v => v.Name));
                Assert.Equal("Rachel (Default)", Assert.Single(viewModel.VoiceList, v => v.IsSelected).Name);
            }
        }

        [Fact]
        public async Task SelectVoiceCommand_SelectsInTheService_MarksOnlyIt_AndAnnouncesIt()
        {
            var dialogs = new RecordingDialogService();
            using (var tts = TextToSpeechTests.CreateService())
            using (var viewModel = new VoiceSelectionViewModel(NullLogger<VoiceSelectionViewModel>.Instance, tts, dialogs))
            {
                await viewModel.InitializeAsync();
                string announced = null;
                viewModel.VoiceSelected += (s, id) => announced = id;

                viewModel.SelectVoiceCommand.Execute("standin-voice-alan");

                Assert.Equal("Alan", tts.GetSelectedVoiceName());
                Assert.Equal("Alan", Assert.Single(viewModel.VoiceList, v => v.IsSelected).Name);
                Assert.Equal("standin-voice-alan", announced);
                Assert.Equal(new[] { "toast: Voice selected: Alan" }, dialogs.Shown);
            }
        }

        [Fact]
        public async Task RefreshVoicesCommand_CannotRunWhileALoadIsUnderWay()
        {
            using (var tts = TextToSpeechTests.CreateService())
            using (var viewModel = new VoiceSelectionViewModel(NullLogger<VoiceSelectionViewModel>.Instance, tts, new RecordingDialogService()))
            {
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
