namespace AlneVia.Utilities
{
    /// <summary>
    /// Interface for secure storage of API keys and other secrets
    /// </summary>
    public interface ISecretManager
    {
        /// <summary>
        /// Gets a secret value by key
        /// </summary>
        /// <param name="key">The key of the secret</param>
        /// <returns>The secret value or null if not found</returns>
        string GetSecret(string key);
        
        /// <summary>
        /// Sets a secret value for a key
        /// </summary>
        /// <param name="key">The key of the secret</param>
        /// <param name="value">The value to set</param>
        void SetSecret(string key, string value);
        
        /// <summary>
        /// Deletes a secret
        /// </summary>
        /// <param name="key">The key of the secret to delete</param>
        void DeleteSecret(string key);
        
        /// <summary>
        /// Checks if a secret exists for a key
        /// </summary>
        /// <param name="key">The key to check</param>
        /// <returns>True if the secret exists, false otherwise</returns>
        bool SecretExists(string key);
    }
}
