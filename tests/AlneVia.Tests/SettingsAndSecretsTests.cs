/*
 * Checks AppConfig's dotted-key settings: their defaults, creation of nested keys, fallback to the
 * caller's default when a key is missing or has the wrong type, and saving and reloading through
 * config.json. It also checks that SecretManager keeps secrets between instances in secrets.json
 * without the plain value. Both files live in the real ApplicationData folder, so these tests
 * change state that other tests read.
 */
using System;
using System.IO;
using AlneVia.Utilities;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace AlneVia.Tests
{
    public class SettingsAndSecretsTests
    {
        /// <summary>
        /// The same folder the program writes its settings and secrets to.
        /// </summary>
        private static readonly string Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelrofenAssistant");

        private static AppConfig NewConfig() => new AppConfig(NullLogger<AppConfig>.Instance);

        [Fact]
        public void Settings_HaveDefaults_NestedKeys_AndFallBackOnTheWrongType()
        {
            var config = NewConfig();

            Assert.Equal("https://api.openai.com/v1/chat/completions", config.GetValue<string>("Endpoints.OpenAI"));
            Assert.Equal("https://api.elevenlabs.io/v1/voices", config.GetValue<string>("Endpoints.ElevenLabsVoices"));
            Assert.Equal("https://api.openai.com/v1/embeddings", config.GetValue<string>("Endpoints.Embeddings"));
            Assert.Equal("text-embedding-3-small", config.GetValue<string>("Models.Embedding"));
            Assert.Equal(0.75, config.GetValue<double>("Voice.SimilarityBoost"));
            // A stored false wins over the default of true supplied by the caller.
            Assert.False(config.GetValue("Prompt.AIKnowledge", true));
            Assert.Contains("EXITREPAIASSISTANT", config.GetValue<string>("Prompt.ImportantNotice"));

            // Setting a three-part key creates the missing nested object, and sibling keys under
            // Audio stay in place.
            config.SetValue("Audio.Deep.Level", 42);
            Assert.Equal(42, config.GetValue<int>("Audio.Deep.Level"));
            Assert.Equal(3, config.GetValue<int>("Audio.MaxPreprocessedChunks"));

            // The stored prompt is a string, so asking for an int falls back to 7.
            Assert.Equal(7, config.GetValue("Conversation.SystemPrompt", 7));
            // Stability holds a number, so a path through it resolves to nothing and the default
            // is returned.
            Assert.Equal("none", config.GetValue("Voice.Stability.Missing", "none"));
            Assert.Equal("none", config.GetValue("No.Such.Key", "none"));
        }

        [Fact]
        public void Settings_SaveThenReload_KeepValues_AndReloadWithoutAFile_GivesTheDefaults()
        {
            var saved = NewConfig();
            saved.SetValue("Models.OpenAI", "gpt-saved");
            saved.SetValue("Voice.Stability", 0.25);
            // Save writes config.json under Folder, which a fresh instance then reads on Reload.
            saved.Save();

            var reloaded = NewConfig();
            reloaded.Reload();
            Assert.Equal("gpt-saved", reloaded.GetValue<string>("Models.OpenAI"));
            Assert.Equal(0.25, reloaded.GetValue<double>("Voice.Stability"));
            // Keys that were never set keep their defaults after a reload.
            Assert.Equal(10, reloaded.GetValue<int>("Speech.MaxRetryAttempts"));

            // Without a file, Reload resets to the defaults instead of keeping the values still in
            // memory.
            File.Delete(Path.Combine(Folder, "config.json"));
            reloaded.Reload();
            Assert.Equal("gpt-4o-2024-05-13", reloaded.GetValue("Models.OpenAI", "fallback"));
        }

        [Fact]
        public void Secrets_LastBetweenStarts_AreProtected_AndCanBeDeleted()
        {
            var secrets = new SecretManager();
            secrets.SetSecret("Test.ApiKey", "sk-plain-value");

            // A second instance reads the value the first wrote, so secrets persist through the
            // file.
            var later = new SecretManager();
            Assert.Equal("sk-plain-value", later.GetSecret("Test.ApiKey"));
            Assert.True(later.SecretExists("Test.ApiKey"));
            // The file on disk must not contain the plain value.
            Assert.DoesNotContain("sk-plain-value", File.ReadAllText(Path.Combine(Folder, "secrets.json")));

            later.DeleteSecret("Test.ApiKey");
            // A deletion made through the second instance is seen by the first.
            Assert.False(secrets.SecretExists("Test.ApiKey"));
            Assert.Null(secrets.GetSecret("Test.ApiKey"));
            Assert.Null(secrets.GetSecret("Never.Set"));
        }
    }
}
