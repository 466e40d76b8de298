// Stands in for the OpenAI, Anthropic, Gemini, xAI and ElevenLabs web APIs, as AlneVia calls
// them. Each route is the service's own path behind a prefix (/openai, /claude, /gemini, /grok,
// /elevenlabs). It does not think: a reply is the text of the last user message, sent back a few
// words a chunk; embeddings are hashed word counts; speech is a tone for each character. Each
// request is written as one line (method, path, body) to the log it is given.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ApiStandIn
{
    /// <summary>
    /// Serves fixed HTTP routes on one local port and hands each request to its own task, which
    /// logs it, checks the route and then the key, and writes a reply. The replies are built from
    /// the request itself, not from any model.
    /// </summary>
    public class StandInServer : IDisposable
    {
        /// <summary>
        /// The real OpenAI embedding models return far more values than these 256, and this stub
        /// ignores the requested model.
        /// </summary>
        private const int EmbeddingSize = 256;
        private const int WordsPerChunk = 3;
        private const int SampleRate = 8000;
        private const int MillisecondsPerCharacter = 20;
        private const int SynthesisMilliseconds = 150;

        private static readonly Regex GeminiRoute = new Regex(@"^/gemini/v1beta/models/([^/:]+):streamGenerateContent$");
        private static readonly Regex SpeechRoute = new Regex(@"^/elevenlabs/v1/text-to-speech/([^/]+)/stream$");

        private readonly TextWriter _log;
        private readonly HttpListener _listener = new HttpListener();

        public StandInServer(TextWriter log)
        {
            _log = TextWriter.Synchronized(log);
        }

        public string BaseAddress { get; private set; }

        public void Start(int port)
        {
            BaseAddress = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(BaseAddress);
            _listener.Start();
            Task.Run(AcceptLoopAsync);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task AcceptLoopAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                _ = Task.Run(() => HandleAsync(context));
            }
        }

        private async Task HandleAsync(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    body = await reader.ReadToEndAsync();
                _log.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery} {body.Replace("\r", " ").Replace("\n", " ")}");
                _log.Flush();

                string path = request.Url.AbsolutePath;
                Func<Task> handler = null;
                if (request.HttpMethod == "POST" && path == "/openai/v1/chat/completions")
                    handler = () => OpenAiChatAsync(response, body);
                else if (request.HttpMethod == "POST" && path == "/openai/v1/embeddings")
                    handler = () => OpenAiEmbeddingsAsync(response, body);
                else if (request.HttpMethod == "POST" && path == "/claude/v1/messages")
                    handler = () => ClaudeMessagesAsync(response, body);
                else if (request.HttpMethod == "POST" && GeminiRoute.IsMatch(path))
                    handler = () => GeminiStreamAsync(response, body);
                else if (request.HttpMethod == "POST" && path == "/grok/v1/chat/completions")
                    handler = () => GrokChatAsync(response, body);
                else if (request.HttpMethod == "POST" && SpeechRoute.IsMatch(path))
                    handler = () => TextToSpeechAsync(response, body);
                else if (request.HttpMethod == "GET" && path == "/elevenlabs/v1/voices")
                    handler = () => VoicesAsync(response);

                string service = path.Split('/')[1];
                if (handler == null)
                    await WriteJsonAsync(response, 404, new JObject { ["error"] = new JObject { ["message"] = "Not found: " + path } });
                else if (!HasKey(service, request))
                    await WriteJsonAsync(response, 401, Unauthorized(service));
                else
                    await handler();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("API stand-in: " + ex.Message);
            }
            finally
            {
                try { response.Close(); } catch { }
            }
        }

        // OpenAI: a Bearer key; with "stream": true, server-sent deltas ending with [DONE]
        private async Task OpenAiChatAsync(HttpListenerResponse response, string body)
        {
            var json = JObject.Parse(body);
            string reply = LastUserText(json["messages"]);
            if (json.Value<bool?>("stream") != true)
            {
                await WriteJsonAsync(response, 200, new JObject
                {
                    ["choices"] = new JArray(new JObject { ["message"] = new JObject { ["role"] = "assistant", ["content"] = reply } })
                });
                return;
            }

            // These stream chunks carry only the delta content, without the id, model and
            // finish_reason fields that real OpenAI chunks include.
            var lines = Chunks(reply).Select(chunk => "data: " + Compact(new JObject
            {
                ["choices"] = new JArray(new JObject { ["delta"] = new JObject { ["content"] = chunk } })
            }) + "\n").ToList();
            lines.Add("data: [DONE]\n");
            await StreamLinesAsync(response, "text/event-stream", lines);
        }

        // OpenAI embeddings: lower-cased words hashed into buckets, normalised
        private async Task OpenAiEmbeddingsAsync(HttpListenerResponse response, string body)
        {
            string input = JObject.Parse(body).Value<string>("input") ?? string.Empty;
            await WriteJsonAsync(response, 200, new JObject
            {
                ["data"] = new JArray(new JObject { ["embedding"] = new JArray(Embed(input).Cast<object>().ToArray()) })
            });
        }

        // Anthropic: an x-api-key; event/data lines with content_block_delta, ending with message_stop
        private async Task ClaudeMessagesAsync(HttpListenerResponse response, string body)
        {
            string reply = LastUserText(JObject.Parse(body)["messages"]);
            // Real Anthropic streams also send content_block_start, content_block_stop and
            // message_delta events, which this stub leaves out.
            var lines = new List<string> { "event: message_start\ndata: {\"type\":\"message_start\"}\n\n" };
            lines.AddRange(Chunks(reply).Select(chunk => "event: content_block_delta\ndata: " + Compact(new JObject
            {
                ["type"] = "content_block_delta",
                ["index"] = 0,
                ["delta"] = new JObject { ["type"] = "text_delta", ["text"] = chunk }
            }) + "\n\n"));
            lines.Add("event: message_stop\ndata: {\"type\":\"message_stop\"}\n\n");
            await StreamLinesAsync(response, "text/event-stream", lines);
        }

        // Gemini: a key= in the query; a JSON array streamed one object a line, ending with STOP
        private async Task GeminiStreamAsync(HttpListenerResponse response, string body)
        {
            var contents = JObject.Parse(body)["contents"] as JArray ?? new JArray();
            string reply = contents.Reverse()
                .Where(c => (string)c["role"] == "user")
                .Select(c => string.Concat(((JArray)c["parts"] ?? new JArray()).Select(p => (string)p["text"])))
                .FirstOrDefault() ?? string.Empty;

            var objects = Chunks(reply).Select(chunk => Compact(new JObject
            {
                ["candidates"] = new JArray(new JObject
                {
                    ["content"] = new JObject { ["parts"] = new JArray(new JObject { ["text"] = chunk }), ["role"] = "model" }
                })
            })).ToList();
            objects.Add(Compact(new JObject
            {
                ["candidates"] = new JArray(new JObject
                {
                    ["content"] = new JObject { ["parts"] = new JArray(), ["role"] = "model" },
                    ["finishReason"] = "STOP"
                })
            }));

            var lines = new List<string> { "[\n" };
            lines.AddRange(objects.Select((o, i) => (i > 0 ? ",\n" : string.Empty) + o + "\n"));
            lines.Add("]\n");
            await StreamLinesAsync(response, "application/json", lines);
        }

        // xAI, as this code reads it: one JSON object a line, ending with a finish_reason
        private async Task GrokChatAsync(HttpListenerResponse response, string body)
        {
            string reply = LastUserText(JObject.Parse(body)["messages"]);
            var lines = Chunks(reply).Select(chunk => Compact(new JObject
            {
                ["message"] = new JObject { ["role"] = "assistant", ["content"] = chunk }
            }) + "\n").ToList();
            lines.Add("{\"finish_reason\":\"stop\"}\n");
            await StreamLinesAsync(response, "application/x-ndjson", lines);
        }

        // ElevenLabs: an xi-api-key; a WAV with a short tone for each character of the text
        private async Task TextToSpeechAsync(HttpListenerResponse response, string body)
        {
            string text = JObject.Parse(body).Value<string>("text") ?? string.Empty;
            byte[] audio = Synthesize(text);
            // Making a voice takes a moment, as it does for the real service
            await Task.Delay(SynthesisMilliseconds);
            response.StatusCode = 200;
            // ElevenLabs streams MP3 audio by default, while this stub always returns WAV.
            response.ContentType = "audio/wav";
            response.ContentLength64 = audio.Length;
            await response.OutputStream.WriteAsync(audio, 0, audio.Length);
        }

        private async Task VoicesAsync(HttpListenerResponse response)
        {
            JObject Voice(string id, string name, string gender) => new JObject
            {
                ["voice_id"] = id,
                ["name"] = name,
                ["labels"] = gender == null ? new JObject { ["accent"] = "neutral" } : new JObject { ["gender"] = gender }
            };

            await WriteJsonAsync(response, 200, new JObject
            {
                ["voices"] = new JArray(
                    Voice("standin-voice-grace", "Grace", "female"),
                    Voice("standin-voice-alan", "Alan", "male"),
                    Voice("standin-voice-ada", "Ada", "female"),
                    Voice("standin-voice-robin", "Robin", null))
            });
        }

        /// <summary>
        /// Each service's own key: a Bearer token, x-api-key, key= in the query, or xi-api-key
        /// </summary>
        private static bool HasKey(string service, HttpListenerRequest request)
        {
            switch (service)
            {
                case "claude":
                    return !string.IsNullOrEmpty(request.Headers["x-api-key"]);
                case "gemini":
                    return !string.IsNullOrEmpty(request.QueryString["key"]);
                case "elevenlabs":
                    return !string.IsNullOrEmpty(request.Headers["xi-api-key"]);
                default:
                    string authorization = request.Headers["Authorization"] ?? string.Empty;
                    // Only the presence of a key is checked, so any non-empty value is accepted,
                    // whereas the real services reject keys they don't know.
                    return authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                        && authorization.Substring(7).Trim().Length > 0;
            }
        }

        /// <summary>
        /// The error body each service answers a missing key with
        /// </summary>
        private static JObject Unauthorized(string service)
        {
            switch (service)
            {
                case "claude":
                    return new JObject
                    {
                        ["type"] = "error",
                        ["error"] = new JObject { ["type"] = "authentication_error", ["message"] = "x-api-key header is required" }
                    };
                case "gemini":
                    return new JObject
                    {
                        ["error"] = new JObject { ["code"] = 401, ["message"] = "API key not valid. Please pass a valid API key.", ["status"] = "UNAUTHENTICATED" }
                    };
                case "elevenlabs":
                    return new JObject { ["detail"] = new JObject { ["status"] = "invalid_api_key", ["message"] = "Invalid API key" } };
                default:
                    return new JObject
                    {
                        ["error"] = new JObject { ["message"] = "Incorrect API key provided.", ["type"] = "invalid_request_error", ["code"] = "invalid_api_key" }
                    };
            }
        }

        private static string LastUserText(JToken messages)
        {
            return (messages as JArray ?? new JArray()).Reverse()
                .Where(m => (string)m["role"] == "user")
                .Select(m => (string)m["content"])
                .FirstOrDefault() ?? string.Empty;
        }

        /// <summary>
        /// The text cut after every few words; the chunks joined give the text back
        /// </summary>
        private static IEnumerable<string> Chunks(string text)
        {
            var words = Regex.Matches(text, @"\s*\S+\s*").Cast<Match>().Select(m => m.Value).ToList();
            for (int i = 0; i < words.Count; i += WordsPerChunk)
                yield return string.Concat(words.Skip(i).Take(WordsPerChunk));
        }

        private static float[] Embed(string text)
        {
            var vector = new float[EmbeddingSize];
            foreach (Match word in Regex.Matches(text.ToLowerInvariant(), @"[\p{L}\p{N}]+"))
            {
                uint hash = 2166136261;
                foreach (char c in word.Value)
                    hash = (hash ^ c) * 16777619;
                vector[hash % EmbeddingSize] += 1;
            }

            double norm = Math.Sqrt(vector.Sum(v => (double)v * v));
            if (norm > 0)
            {
                for (int i = 0; i < vector.Length; i++)
                    vector[i] = (float)(vector[i] / norm);
            }
            return vector;
        }

        /// <summary>
        /// 16-bit mono PCM: a tone for each character, its pitch from the character; blanks are silent
        /// </summary>
        private static byte[] Synthesize(string text)
        {
            int samplesPerCharacter = SampleRate * MillisecondsPerCharacter / 1000;
            int dataSize = text.Length * samplesPerCharacter * 2;
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                writer.Write(36 + dataSize);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(SampleRate);
                writer.Write(SampleRate * 2);
                writer.Write((short)2);
                writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(dataSize);
                foreach (char c in text)
                {
                    double frequency = char.IsWhiteSpace(c) ? 0 : 200 + (c % 40) * 15;
                    for (int i = 0; i < samplesPerCharacter; i++)
                        writer.Write((short)(8000 * Math.Sin(2 * Math.PI * frequency * i / SampleRate)));
                }
                writer.Flush();
                return stream.ToArray();
            }
        }

        private static string Compact(JObject json) => json.ToString(Formatting.None);

        private static async Task WriteJsonAsync(HttpListenerResponse response, int status, JObject json)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(Compact(json));
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            await response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Writes the lines one at a time, flushing each, as a service streams its reply
        /// </summary>
        private static async Task StreamLinesAsync(HttpListenerResponse response, string contentType, IEnumerable<string> lines)
        {
            response.StatusCode = 200;
            response.ContentType = contentType;
            response.SendChunked = true;
            foreach (string line in lines)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(line);
                await response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                await response.OutputStream.FlushAsync();
                await Task.Delay(10);
            }
        }
    }
}
