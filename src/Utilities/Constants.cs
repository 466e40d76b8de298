namespace AlneVia.Utilities
{
    /// <summary>
    /// Values shared across the application
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Folder prefix of the voice avatar images, such as "female1.png"
        /// </summary>
        public const string strAvatarsPath = "Resources/Avatars/";
    }
}
