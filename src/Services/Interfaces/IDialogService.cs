namespace AlneVia.Services.Interfaces
{
    /// <summary>
    /// Interface for showing message boxes and toast messages
    /// </summary>
    public interface IDialogService
    {
        void ShowMessage(string message, string title = "Information");

        void ShowError(string message, string title = "Error");

        void ShowToast(string message, int durationMs = 3000);

        void CloseToast();
    }
}
