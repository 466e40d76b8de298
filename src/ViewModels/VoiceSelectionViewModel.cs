using AlneVia.Commands;
using AlneVia.Models;
using AlneVia.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.Logging;

namespace AlneVia.ViewModels
{
    /// <summary>
    /// ViewModel for the Voice Selection dialog
    /// </summary>
    public class VoiceSelectionViewModel : INotifyPropertyChanged, IDisposable
    {
        private readonly ILogger<VoiceSelectionViewModel> _logger;
        private readonly ITextToSpeechService _textToSpeechService;
        private readonly IDialogService _dialogService;
        private string _currentVoiceId;
        private bool _isLoading = false;

        /// <summary>
        /// Event that's fired when the dialog should be closed
        /// </summary>
        public event EventHandler CloseRequested;

        /// <summary>
        /// Event that's fired when a voice is selected
        /// </summary>
        public event EventHandler<string> VoiceSelected;

        /// <summary>
        /// Whether voices are currently being loaded
        /// </summary>
        public bool IsLoading
        {
            get => _isLoading;
            private set => SetProperty(ref _isLoading, value);
        }

        /// <summary>
        /// List of available voices
        /// </summary>
        public ObservableCollection<VoiceViewModel> VoiceList { get; } = new ObservableCollection<VoiceViewModel>();

        /// <summary>
        /// Command for selecting a voice
        /// </summary>
        public ICommand SelectVoiceCommand { get; }

        /// <summary>
        /// Command for refreshing the voice list
        /// </summary>
        public ICommand RefreshVoicesCommand { get; }

        /// <summary>
        /// Command for closing the dialog
        /// </summary>
        public ICommand CloseCommand { get; }

        /// <summary>
        /// Constructor with dependency injection
        /// </summary>
        public VoiceSelectionViewModel(
            ILogger<VoiceSelectionViewModel> logger,
            ITextToSpeechService textToSpeechService,
            IDialogService dialogService)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _textToSpeechService = textToSpeechService ?? throw new ArgumentNullException(nameof(textToSpeechService));
            _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
            
            // Initialize commands
            SelectVoiceCommand = new RelayCommand<string>(ExecuteSelectVoice);
            // Refresh is disabled while a load is in progress, so the view does not start a second
            // Clear and Add pass over VoiceList.
            RefreshVoicesCommand = new RelayCommand(async () => await LoadVoicesAsync(), () => !IsLoading);
            CloseCommand = new RelayCommand(ExecuteClose);
            
            // Initialize current voice
            _currentVoiceId = textToSpeechService.GetSelectedVoiceId();
        }

        /// <summary>
        /// Initializes the dialog by loading the available voices
        /// </summary>
        public async Task InitializeAsync()
        {
            await LoadVoicesAsync();
        }

        /// <summary>
        /// Loads available voices from the TTS service
        /// </summary>
        private async Task LoadVoicesAsync()
        {
            try
            {
                _logger.LogInformation("Loading available voices");
                IsLoading = true;
                // The list is emptied before fetching, so it stays empty if the fetch throws.
                VoiceList.Clear();
                
                // Get available voices from service
                var voices = await _textToSpeechService.GetAvailableVoicesAsync();
                
                // Convert to view models
                foreach (var voice in voices)
                {
                    VoiceList.Add(new VoiceViewModel
                    {
                        VoiceId = voice.VoiceId,
                        Name = voice.Name,
                        Gender = voice.Gender,
                        IsSelected = voice.VoiceId == _currentVoiceId,
                        Image = voice.Image,
                    });
                }
                
                // Sort voices by name
                var sortedVoices = VoiceList.OrderBy(v => v.Name).ToList();
                // ToList above takes a snapshot before clearing, because OrderBy is lazy and would
                // otherwise read the collection while it is being emptied. OrderBy is stable, so
                // voices with equal names keep the service's order, and null names sort first.
                VoiceList.Clear();
                foreach (var voice in sortedVoices)
                {
                    VoiceList.Add(voice);
                }
                
                _logger.LogInformation("Loaded {Count} voices", VoiceList.Count);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading voices");
                _dialogService.ShowError("Failed to load available voices. Please try again.", "Loading Error");
            }
            finally
            {
                // This is reset even after a failure, so refresh becomes available again.
                IsLoading = false;
            }
        }

        /// <summary>
        /// Executes when select voice command is invoked
        /// </summary>
        private void ExecuteSelectVoice(string voiceId)
        {
            try
            {
                // A null or empty id is ignored without calling the service or raising any event.
                if (string.IsNullOrEmpty(voiceId))
                    return;
                
                _logger.LogInformation("Selecting voice: {VoiceId}", voiceId);
                
                // Select the voice in the service
                _textToSpeechService.SelectVoice(voiceId);

                // Update the current voice ID
                _currentVoiceId = voiceId;

                // Update all voice view models to reflect the selected state
                foreach (var voice in VoiceList)
                {
                    // This leaves at most one voice marked. If voiceId is not in the list, none is
                    // marked.
                    voice.IsSelected = voice.VoiceId == voiceId;
                }

                // Play a test phrase with the selected voice
                Task.Run(async () =>
                {
                    // Playback runs on a thread-pool task that nothing awaits, so its exceptions
                    // are caught and logged here; otherwise they would go unobserved. The
                    // selection, event and notice below do not wait for the phrase to finish.
                    try
                    {
                        await _textToSpeechService.PlayTextAudioAsync("This is a test of the selected voice.");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error playing test audio");
                    }
                });
                
                // Notify about selection
                VoiceSelected?.Invoke(this, voiceId);
                
                // If voiceId is not in the list, Name is null and the notice shows only the "Voice
                // selected: " prefix.
                _dialogService.ShowToast("Voice selected: " + 
                    VoiceList.FirstOrDefault(v => v.VoiceId == voiceId)?.Name,
                    3000);
            }
            catch (Exception e)
            {
                // Failures from the service call, the VoiceSelected handlers and the notice all
                // end here, so callers never see an exception from this command.
                _logger.LogError(e, "Error selecting voice: {VoiceId}", voiceId);
                _dialogService.ShowError("Failed to select voice. Please try again.", "Selection Error");
            }
        }

        /// <summary>
        /// Executes when close command is invoked
        /// </summary>
        private void ExecuteClose()
        {
            try
            {
                _logger.LogInformation("Closing voice selection dialog");
                // Exceptions from CloseRequested handlers are only logged, not shown to the user.
                CloseRequested?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error closing voice selection dialog");
            }
        }

        #region INotifyPropertyChanged Implementation

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // The static Equals copes with null fields. No notification is raised when the value
            // is unchanged.
            if (Equals(field, value))
                return false;

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        #endregion

        #region IDisposable Implementation

        private bool _disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeated Dispose calls do nothing after the first.
            if (_disposed)
                return;
                    
            if (disposing)
            {
                _logger.LogInformation("Disposing VoiceSelectionViewModel");
                // Only the list is cleared. Event subscribers stay attached.
                VoiceList.Clear();
            }
            
            _disposed = true;
        }

        #endregion
    }
    
    /// <summary>
    /// View model for a voice
    /// </summary>
    public class VoiceViewModel : INotifyPropertyChanged
    {
        private bool _isSelected;
        
        /// <summary>
        /// Gets or sets the voice ID
        /// </summary>
        public string VoiceId { get; set; }
        
        /// <summary>
        /// Gets or sets the voice name
        /// </summary>
        public string Name { get; set; }
        
        /// <summary>
        /// Gets or sets the voice gender
        /// </summary>
        public string Gender { get; set; }
        
        /// <summary>
        /// Gets or sets the voice image
        /// </summary>
        public string Image { get; set; }
        
        /// <summary>
        /// Gets or sets whether this voice is selected
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Notifying only on a real change means the selection loop raises events just for
                // the voices whose state flips.
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged();
                }
            }
        }
        
        /// <summary>
        /// Property changed event
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// Notifies that a property has changed
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
