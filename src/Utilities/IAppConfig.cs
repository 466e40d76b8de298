namespace AlneVia.Utilities
{
    /// <summary>
    /// Interface for the application's settings, read by dotted keys such as "Endpoints.OpenAI"
    /// </summary>
    public interface IAppConfig
    {
        /// <summary>
        /// Gets a setting converted to T, or defaultValue when it is missing or cannot be converted
        /// </summary>
        T GetValue<T>(string key, T defaultValue = default);

        /// <summary>
        /// Writes the settings to the configuration file
        /// </summary>
        void Save();

        /// <summary>
        /// Reads the settings again from the configuration file
        /// </summary>
        void Reload();
    }
}
