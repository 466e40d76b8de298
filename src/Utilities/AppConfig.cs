/*
 * Keeps application settings as an in-memory tree of ExpandoObject sections addressed by
 * dot-separated keys such as "Voice.Stability", and stores that tree as indented JSON in
 * config.json under the user's application-data folder. The constructor fills the tree with
 * built-in defaults through SetValue. The file is read only when Reload is called, and changes
 * reach disk only when Save is called. GetValue and SetValue walk the same tree with the GetEntry
 * helper. Apart from the empty-key check, GetValue, SetValue, Save and Reload log their failures
 * instead of throwing them.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;

namespace AlneVia.Utilities
{
    // Configuration handler class
    public class AppConfig : IAppConfig
    {
        private readonly ILogger<AppConfig> _logger;
        private readonly string _configFilePath;
        /// <summary>
        /// Root of the settings tree: nested sections are ExpandoObject nodes read through their
        /// IDictionary&lt;string, object&gt; view, and leaves hold the stored values; Reload
        /// replaces the whole reference.
        /// </summary>
        private dynamic _configData;

        // The file that Save writes and Reload reads
        public string ConfigFilePath => _configFilePath;

        /// <summary>
        /// Builds defaults only and does not read config.json, so a caller that wants the saved
        /// settings must call Reload afterwards.
        /// </summary>
        public AppConfig(ILogger<AppConfig> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // The folder is resolved from the current user's application-data location, so each
            // account gets its own config.json.
            var configFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PelrofenAssistant");

            // Ensure folder exists
            Directory.CreateDirectory(configFolder);

            _configFilePath = Path.Combine(configFolder, "config.json");

            // _configData has not been assigned yet at this point, so this branch runs on every
            // construction.
            if (_configData == null)
            {
                InitializeDefaultConfig();
            }
        }

        // Get configuration value with type conversion
        public T GetValue<T>(string key, T defaultValue = default)
        {
            // A null or empty key throws before the try block, so this is the one error GetValue
            // reports to its caller instead of logging.
            if (string.IsNullOrEmpty(key))
                throw new ArgumentException("Key cannot be empty", nameof(key));

            // The value is converted by serializing it to JSON and deserializing it as T, so a
            // number loaded from the file as long or double can come back as int, float or
            // decimal, and a section can come back as a class or dictionary.
            try
            {
                // Split nested keys (e.g. "ApiKeys.OpenAI")
                var keys = key.Split('.');
                dynamic current = _configData;

                // Navigate nested structure
                for (int i = 0; i < keys.Length - 1; i++)
                {
                    // Each segment but the last must name an existing, non-null entry; a missing
                    // one returns defaultValue without logging.
                    if (GetEntry(current, keys[i]) == null)
                        return defaultValue;

                    current = GetEntry(current, keys[i]);
                }

                // Get value at final key
                var lastKey = keys[keys.Length - 1];
                // A missing key, a stored null, or a parent that is a plain value all yield
                // defaultValue. For example, "Voice.Stability.X" reaches 0.5 as its parent, and
                // GetEntry on a non-dictionary returns null.
                if (GetEntry(current, lastKey) == null)
                    return defaultValue;

                // Convert to requested type
                return JsonConvert.DeserializeObject<T>(
                    JsonConvert.SerializeObject(GetEntry(current, lastKey)));
            }
            catch (Exception ex)
            {
                // Conversion failures land here too: GetValue<int>("Voice.DefaultName") tries to
                // read the JSON string "Rachel" as an int, throws, and returns defaultValue after
                // logging.
                _logger.LogError(ex, "Error getting config value: {Key}", key);
                return defaultValue;
            }
        }

        // Set configuration value
        public void SetValue<T>(string key, T value)
        {
            if (string.IsNullOrEmpty(key))
                throw new ArgumentException("Key cannot be empty", nameof(key));

            try
            {
                // Split nested keys
                var keys = key.Split('.');
                dynamic current = _configData;

                // Create nested structure if needed
                for (int i = 0; i < keys.Length - 1; i++)
                {
                    // Missing intermediate sections are created as empty ExpandoObject nodes, so
                    // SetValue("A.B.C", 1) on an empty tree builds A and A.B before it stores C.
                    if (GetEntry(current, keys[i]) == null)
                    {
                        ((IDictionary<string, object>)current)[keys[i]] = new ExpandoObject();
                    }

                    // If an intermediate entry is a plain value, the later cast of it to a
                    // dictionary throws. For example, SetValue("Voice.DefaultName.X", 1) fails on
                    // the string "Rachel", is logged, and changes nothing.
                    current = GetEntry(current, keys[i]);
                }

                // Set value at final key
                var lastKey = keys[keys.Length - 1];
                ((IDictionary<string, object>)current)[lastKey] = value;

                // Only the in-memory tree changes here; the file is rewritten only by Save.
                _logger.LogInformation("Set config value: {Key}", key);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error setting config value: {Key}", key);
            }
        }

        // Look up a child entry of a configuration node
        private static object GetEntry(object container, string name)
        {
            // Returns null for a missing name, for a stored null, and for a container that is not
            // a dictionary, such as a leaf value, so callers cannot tell these cases apart.
            var dictionary = container as IDictionary<string, object>;
            object entry = null;
            // TryGetValue leaves entry at null on a miss, and the null-conditional call skips the
            // lookup when the cast produced null.
            dictionary?.TryGetValue(name, out entry);
            return entry;
        }

        // Save configuration to disk
        public void Save()
        {
            try
            {
                // The whole tree is written in one call, replacing the file's previous content; an
                // error is only logged, so the caller gets no signal that the save did not happen.
                var json = JsonConvert.SerializeObject(_configData, Formatting.Indented);
                File.WriteAllText(_configFilePath, json);
                _logger.LogInformation("Configuration saved");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving configuration");
            }
        }

        // Reload configuration from disk
        public void Reload()
        {
            try
            {
                // Without a file the tree is reset to the defaults.
                if (File.Exists(_configFilePath))
                {
                    var json = File.ReadAllText(_configFilePath);
                    // The file's content replaces the tree outright, with no merge with the
                    // defaults. Unsaved SetValue changes are lost, and a key absent from the file
                    // makes GetValue return the caller's default rather than the built-in one.
                    // Nested JSON objects deserialize as ExpandoObject, so dotted lookups keep
                    // working.
                    _configData = JsonConvert.DeserializeObject<ExpandoObject>(json);
                    _logger.LogInformation("Configuration loaded");
                }
                else
                {
                    // A missing file is not created here; the defaults reach disk only on a later
                    // Save.
                    InitializeDefaultConfig();
                    _logger.LogInformation("No configuration file found, creating new");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading configuration");
                // A file that fails to read or parse leaves the defaults, so lookups and a later
                // Save use them rather than an empty tree.
                InitializeDefaultConfig();
            }

        }

        /// <summary>
        /// Starts from a fresh empty root, so any previous tree is discarded, and then writes each
        /// default through SetValue, which builds the sections. SetValue logs its own errors, so
        /// one failing default does not stop the rest.
        /// </summary>
        private void InitializeDefaultConfig()
        {
            try
            {
                // Create new expando object
                _configData = new ExpandoObject();

                // Set default endpoints
                SetValue("Endpoints.OpenAI", "https://api.openai.com/v1/chat/completions");
                SetValue("Endpoints.Claude", "https://api.anthropic.com/v1/messages");
                SetValue("Endpoints.Gemini", "https://generativelanguage.googleapis.com/v1beta/models/");
                SetValue("Endpoints.Grok", "https://api.xai.com/v1/chat/completions");
                SetValue("Endpoints.ElevenLabs", "https://api.elevenlabs.io/v1/text-to-speech");
                SetValue("Endpoints.ElevenLabsVoices", "https://api.elevenlabs.io/v1/voices");
                SetValue("Endpoints.Embeddings", "https://api.openai.com/v1/embeddings");

                // Default model selections
                SetValue("Models.OpenAI", "gpt-4o-2024-05-13");
                SetValue("Models.Claude", "claude-3-opus-20240229");
                SetValue("Models.Gemini", "gemini-pro");
                SetValue("Models.Grok", "grok-1");
                SetValue("Models.ElevenLabs", "eleven_multilingual_v2");
                SetValue("Models.Embedding", "text-embedding-3-small");

                // Default voice settings
                SetValue("Voice.DefaultFemaleId", "21m00Tcm4TlvDq8ikWAM"); // Rachel
                SetValue("Voice.DefaultMaleId", "pNInz6obpgDQGcFmaJgB");   // Adam
                SetValue("Voice.DefaultName", "Rachel");
                // Numbers are stored here as int or double; after a Save and Reload they come back
                // as long or double, which GetValue's JSON round trip converts to the requested
                // type.
                SetValue("Voice.Stability", 0.5);
                SetValue("Voice.SimilarityBoost", 0.75);

                // Speech settings
                SetValue("Speech.MaxRetryAttempts", 10);
                SetValue("Speech.Region", "eastus");

                // Audio processing settings
                SetValue("Audio.MaxPreprocessedChunks", 3);
                SetValue("Audio.MinChunkSize", 120);
                SetValue("Audio.IdealChunkSize", 200);

                // Conversation settings
                SetValue("Conversation.MaxContextMessages", 10);
                SetValue("Conversation.MaxTotalCharacters", 16000);
                SetValue("Conversation.SystemPrompt", "You are the Pelrofen Assistant, a helpful AI designed to assist with pelrofen and maintenance questions. Provide clear and concise information to help users solve their problems. When appropriate, ask for clarification or additional information needed to provide better assistance.");

                // UI settings
                SetValue("UI.WaveAmplitude", 5.0);
                SetValue("UI.WaveAnimationSpeed", 1000);
                SetValue("UI.ToastDuration", 3000);

                SetValue("Prompt.AIKnowledge", false);

                // The notice text is built once, when defaults are created; a loaded file keeps
                // whatever text was saved into it.
                SetValue("Prompt.ImportantNotice", GetImporttantInstruction());

                _logger.LogInformation("Default configuration initialized");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error initializing default configuration");
            }
        }

        /// <summary>
        /// Builds the fixed instruction block stored as Prompt.ImportantNotice. Each AppendLine
        /// ends with Environment.NewLine, so the line breaks follow the platform.
        /// </summary>
        public string GetImporttantInstruction()
        {
            string instructions = "";
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();

                sb.AppendLine("Important Instructions:");
                sb.AppendLine("1. Use only the information provided in the input RELEVANT INFORMATION sections, along with their Relevance scores, to answer questions.");
                sb.AppendLine("2. If the question cannot be answered using the provided information, respond with the default answer.");
                sb.AppendLine("3. Do not invent answers or rely on general knowledge.");
                sb.AppendLine("4. Be polite, helpful, and conversational while strictly adhering to the provided information.");
                sb.AppendLine("5. If multiple RELEVANT INFORMATION entries with different Relevance scores are applicable, combine them appropriately to construct your response.");
                sb.AppendLine("6. At the end of your response, suggest a few relevant questions related to the current topic.");
                sb.AppendLine("7. Provide responses in plain text only—do not use any formatting such as bold, italics, underlines, or emojis.");
                sb.AppendLine("8. If it seems that the user wants to either end the conversation or go back, politely confirm by asking accordingly: ");
                sb.AppendLine("   - If the user wants to close the conversation, ask: 'It looks like you would like to close this conversation. Have we answered your query to your satisfaction? If you’d like to end the chat, please reply with Yes; otherwise, reply with No.'");
                sb.AppendLine("   - If the user wants to go back, ask: 'It looks like you would like to go back. Have we answered your query to your satisfaction? If you’d like to return, please reply with Yes; otherwise, reply with No.'");
                // The exit keyword is spelled out only inside this prompt text, so any comparison
                // against the model's reply needs exactly the same spelling.
                sb.AppendLine("   If the user responds with Yes to closing the conversation or going back, send only the fixed keyword 'EXITREPAIASSISTANT'. This keyword must be sent exactly as is, without any additional characters, as it will be used as a FLAG.");

                instructions = sb.ToString();

            }
            catch (Exception ex)
            {
                // On failure the stack trace goes to the console rather than the logger, and the
                // method returns the empty string it started with.
                Console.WriteLine(ex.StackTrace);
            }

            return instructions;
        }
    }
}
