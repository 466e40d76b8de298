/*
 * Sends a chat conversation to the GPT, Claude, Gemini or Grok service over HTTP and turns the
 * streamed reply into events. SendQueryWithStreamingResponseAsync cancels any query still running
 * and marks this one as responding under a lock. It then reads the key, endpoint and model from
 * the secret manager and app config, and runs StreamPostAI inside RetryHelper. StreamPostAI builds
 * the service's request body, posts it and reads the reply line by line; a per-service parser
 * pulls text out of a JavaScriptSerializer result converted to ExpandoObject and raises
 * ResponseChunkReceived. A completion signal or end of stream raises ResponseCompleted, HTTP error
 * replies and failures after the reply began raise ResponseError without a retry, and failures
 * before any reply are thrown back to the retry wrapper. The responding flag and the current
 * CancellationTokenSource are shared by all queries on one instance, and each new query replaces
 * the source.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using AlneVia.Models;
using AlneVia.Services.Enums;
using AlneVia.Services.Interfaces;
using AlneVia.Utilities;


namespace AlneVia.Services
{
    /// <summary>
    /// One query runs at a time per instance, and starting a new query cancels the one in flight.
    /// Events are raised from continuations that use ConfigureAwait(false), so handlers may run
    /// without the caller's synchronization context and must marshal to a UI thread themselves.
    /// </summary>
    public class AIStreamingService : IAIService, IDisposable
    {
        private readonly ILogger<AIStreamingService> _logger;
        private readonly ISecretManager _secretManager;
        private readonly IAppConfig _appConfig;
        /// <summary>
        /// Replaced by each new query; cancelling it aborts that query's HTTP request through the
        /// callback registered in StreamPostAI. The retry lambda reads this field on every attempt,
        /// so each attempt uses whichever source is current at that moment.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        // Held while a query's flag changes, so a reply that ends late cannot clear the flag of
        // the query that replaced it
        private readonly object _respondingLock = new object();

        /// <summary>
        /// Carries one piece of reply text per parsed line; the parsers check for null before
        /// raising it, so the text is never null.
        /// </summary>
        public event EventHandler<string> ResponseChunkReceived;
        /// <summary>
        /// Raised after a completion signal or the end of the stream, unless the query was
        /// cancelled by then.
        /// </summary>
        public event EventHandler ResponseCompleted;
        /// <summary>
        /// Raised for an HTTP error reply, whose message carries the status code and body, for a
        /// failure after the reply began, or for an exception that escapes the retries.
        /// </summary>
        public event EventHandler<Exception> ResponseError;
        
        /// <summary>
        /// True from the start of a query until it completes, fails or is cancelled.
        /// </summary>
        public bool IsResponding => _isResponding;
        private bool _isResponding = false;

        /// <summary>
        /// All three dependencies are required. A source is created up front so
        /// CancelCurrentOperation and Dispose have one to act on before the first query.
        /// </summary>
        public AIStreamingService(
            ILogger<AIStreamingService> logger,
            ISecretManager secretManager,
            IAppConfig appConfig)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _secretManager = secretManager ?? throw new ArgumentNullException(nameof(secretManager));
            _appConfig = appConfig ?? throw new ArgumentNullException(nameof(appConfig));
            
            _cancellationTokenSource = new CancellationTokenSource();
        }

        /// <summary>
        /// Results arrive only through the events; exceptions are caught here and turned into a log
        /// entry or ResponseError, not passed on through the returned task. A null messages list
        /// throws inside the try and is reported through ResponseError. serviceType defaults to
        /// GPT.
        /// </summary>
        public async Task SendQueryWithStreamingResponseAsync(List<MessageInfo> messages, AIServiceType serviceType = AIServiceType.GPT)
        {
            // This query's token: once a newer query has cancelled it, this query leaves the flag
            // to the newer one
            CancellationToken queryToken = default;
            // Clears the flag only while this query's token is uncancelled. Example: query A is
            // running and query B starts, cancelling A's source and setting the flag; when A later
            // reaches any of its EndResponding calls, its token is cancelled, so A leaves the flag
            // true for B.
            void EndResponding()
            {
                lock (_respondingLock)
                    if (!queryToken.IsCancellationRequested)
                        _isResponding = false;
            }

            try
            {
                _logger.LogInformation("Sending query to {ServiceType} with {MessageCount} messages", serviceType, messages.Count);
                
                // Swapping the flag and the source under one lock makes cancel-old-then-start-new
                // atomic against another query starting at the same time. CancelCurrentOperation
                // clears the flag and cancels the old source, and the next step sets the flag
                // again for this query.
                lock (_respondingLock)
                {
                    if (_isResponding)
                    {
                        CancelCurrentOperation();
                    }

                    _isResponding = true;
                    _cancellationTokenSource = new CancellationTokenSource();
                    // Captured inside the lock so it stays this query's own token even after
                    // another query replaces the field.
                    queryToken = _cancellationTokenSource.Token;
                }
                // Copies role and content into the request model type in the same order; the retry
                // lambda reuses this list, so each attempt sends the same messages.
                List<Message> internalMessages = messages.Select(m => new Message { role = m.Role, content = m.Content }).ToList();
                // An unrecognised service type gives empty key, endpoint and model strings, which
                // are used as they are.
                string apiKey = GetApiKey(serviceType);
                string endpoint = GetEndpoint(serviceType);
                string model = GetModelName(serviceType);

                // Define handlers for streaming
                Action<string> handleChunk = (chunk) =>
                {
                    // Logs only the length, never the text.
                    _logger.LogDebug("Received response chunk of {Length} characters", chunk.Length);
                    ResponseChunkReceived?.Invoke(this, chunk);
                };

                // Clears the flag before subscribers run, so a subscriber that starts a new query
                // from its handler does not find this one still flagged as responding.
                Action onCompleted = () =>
                {
                    EndResponding();
                    _logger.LogInformation("Response completed from {ServiceType}", serviceType);
                    ResponseCompleted?.Invoke(this, EventArgs.Empty);
                };

                // Handles the failures StreamPostAI reports itself instead of throwing: HTTP error
                // replies and failures after the reply began. StreamPostAI returns normally after
                // calling this, so the retry wrapper does not try again.
                Action<Exception> onError = (ex) =>
                {
                    EndResponding();
                    _logger.LogError(ex, "Error in AI response from {ServiceType}", serviceType);
                    ResponseError?.Invoke(this, ex);
                };

                // Use retry logic with improved error handling
                await RetryHelper.ExecuteWithRetryAsync(
                    async () => await StreamPostAI(
                        endpoint,
                        apiKey,
                        internalMessages,
                        model,
                        "v1",
                        serviceType,
                        handleChunk,
                        onCompleted,
                        onError,
                        _cancellationTokenSource.Token),
                    maxRetries: _appConfig.GetValue<int>("Retry.Count", 3),
                    initialDelayMs: _appConfig.GetValue<int>("Retry.InitialDelay", 200),
                    maxDelayMs: _appConfig.GetValue<int>("Retry.MaxDelay", 5000),
                    isTransient: RetryHelper.IsTransientException,
                    logger: _logger,
                    _cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                // Reached when a cancellation exception escapes the retry wrapper; no event is
                // raised here.
                _logger.LogInformation("Operation was cancelled");
                EndResponding();
            }
            catch (Exception ex)
            {
                // Covers setup failures and the last error once the retry wrapper gives up, such
                // as a connection that keeps being refused.
                _logger.LogError(ex, "Exception in streaming request");
                EndResponding();
                ResponseError?.Invoke(this, ex);
            }
        }
        
        /// <summary>
        /// Cancelling the source aborts the in-flight request through its registered callback. Does
        /// nothing when no query is running and creates no new source; the next query makes its
        /// own.
        /// </summary>
        public void CancelCurrentOperation()
        {
            if (_isResponding)
            {
                _logger.LogInformation("Cancelling current operation");
                _cancellationTokenSource.Cancel();
                _isResponding = false;
            }
        }
        
        /// <summary>
        /// Cancels before disposing so an in-flight request is aborted first.
        /// </summary>
        public void Dispose()
        {
            _logger.LogDebug("Disposing AIStreamingService");
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            GC.SuppressFinalize(this);
        }

        #region Private Methods

        /// <summary>
        /// Runs one attempt: builds the body, posts it and reads the reply. It throws for failures
        /// before any reply arrives so the retry wrapper can try again. Cancellation is swallowed
        /// and returns normally, and HTTP error replies and failures after the reply began go to
        /// onError instead.
        /// </summary>
        private async Task StreamPostAI(
            string strURL,
            string strKey,
            List<Message> lstMessages,
            string strModel,
            string strVersion,
            AIServiceType serviceType,
            Action<string> onChunkReceived,
            Action onCompleted = null,
            Action<Exception> onError = null,
            CancellationToken cancellationToken = default)
        {
            // Set once the server answers; a failure before that goes to the retry wrapper
            bool answered = false;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                
                // Throws on characters that cannot be encoded instead of replacing them. GetBytes
                // does not add the byte order mark, so the body starts directly with the JSON.
                var enc = new UTF8Encoding(true, true);
                string strJSON = "";
                
                // Prepare the appropriate typed object based on service
                switch (serviceType)
                {
                    case AIServiceType.Gemini:
                        // Gemini takes the key in the query string, not a header, and the model in
                        // the path. With the default endpoint ending in models/ and a model name
                        // m, the URL is the endpoint, then m, then :streamGenerateContent?key= and
                        // the key.
                        strURL = strURL + strModel + ":streamGenerateContent?key=" + strKey;
                        AIGeminiTextRequest geminiRequest = new AIGeminiTextRequest();
                        geminiRequest.contents = new List<Content>();
                        foreach (Message mg in lstMessages)
                        {
                            // Each message becomes one content entry holding one text part; roles
                            // pass through unchanged.
                            Content obContent = new Content();
                            obContent.role = mg.role;
                            obContent.parts = new List<AlneVia.Models.Part>();
                            obContent.parts.Add(new AlneVia.Models.Part { text = mg.content });
                            geminiRequest.contents.Add(obContent);
                        }
                        strJSON = GetJSON(geminiRequest);
                        break;

                    default:
                        // GPT, Claude, Grok and any other type share this body: the model, stream
                        // set to true, and the messages in order.
                        AICommonTextRequest commonRequest = new AICommonTextRequest();
                        commonRequest.model = strModel;
                        commonRequest.stream = true;
                        commonRequest.messages = new List<Message>();
                        foreach (Message mg in lstMessages)
                        {
                            commonRequest.messages.Add(mg);
                        }
                        strJSON = GetJSON(commonRequest);
                        break;
                }

                // Convert JSON to byte arr
                var bytesarr = enc.GetBytes(strJSON);

                // Built fresh on each attempt. The API.Timeout config value is in milliseconds, so
                // its default of 300000 is five minutes.
                var request = (HttpWebRequest)WebRequest.Create(strURL);
                request.Method = "POST";
                request.ContentType = "application/json";
                
                // Add authorization headers based on service
                switch (serviceType)
                {
                    // Gemini gets no auth header because its key is already in the URL; Claude
                    // uses its own key header plus a version header.
                    case AIServiceType.Grok:
                        request.Headers.Add("Authorization", $"Bearer {strKey}");
                        break;
                    case AIServiceType.GPT:
                        request.Headers.Add("Authorization", $"Bearer {strKey}");
                        break;
                    case AIServiceType.Claude:
                        request.Headers.Add("anthropic-version", "2023-06-01");
                        request.Headers.Add("x-api-key", strKey);
                        break;
                }

                // Set content length
                request.ContentLength = bytesarr.Length;
                
                // Set longer timeout for streaming responses
                request.Timeout = _appConfig.GetValue<int>("API.Timeout", 300000);
                
                // Register cancellation callback
                cancellationToken.Register(() =>
                {
                    // Aborting makes a pending write, response wait or read fail, and the catches
                    // below treat that as cancellation because the token is already set. Any
                    // exception from Abort is dropped so it does not propagate out of the Cancel
                    // call that ran this callback.
                    try { request.Abort(); } catch { }
                });
                
                // Write request body
                using (Stream requestStream = await request.GetRequestStreamAsync().ConfigureAwait(false))
                {
                    // The body is written in full before the response is requested. A cancelled
                    // token here throws OperationCanceledException, which the outer catch
                    // swallows.
                    await requestStream.WriteAsync(bytesarr, 0, bytesarr.Length, cancellationToken).ConfigureAwait(false);
                }

                // Process streaming response
                try
                {
                    // Returns once the server sends headers; an HTTP error status throws
                    // WebException instead, which lands in the catch below with its Response set.
                    using (WebResponse response = await request.GetResponseAsync().ConfigureAwait(false))
                    {
                        // From here on a failure is not retried, since text may already have
                        // reached subscribers when it happens.
                        answered = true;
                        using (Stream responseStream = response.GetResponseStream())
                        {
                            // Uses the StreamReader default: UTF-8 unless a byte order mark says
                            // otherwise.
                            using (StreamReader reader = new StreamReader(responseStream))
                            {
                                string line;
                                bool isStreamComplete = false;
                                
                                // The token is checked before each read, so a cancel between lines
                                // stops the loop; a cancel during a read aborts the request and
                                // the read throws.
                                while (!cancellationToken.IsCancellationRequested && 
                                       (line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
                                {
                                    // Blank lines separate server-sent events and carry no text.
                                    if (string.IsNullOrWhiteSpace(line))
                                        continue;
                                        
                                    // Check for completion signals based on service
                                    if (IsCompletionSignal(line, serviceType))
                                    {
                                        // The line holding the signal ends the loop and is not
                                        // passed to the parser below.
                                        isStreamComplete = true;
                                        break;
                                    }
                                    
                                    // Process the line based on the AI service
                                    switch (serviceType)
                                    {
                                        // Gemini and Grok lines are parsed as bare JSON, while GPT
                                        // and Claude lines need the data: prefix. Any other type
                                        // matches no case, so its lines are read and dropped.
                                        case AIServiceType.Gemini:
                                            ProcessGeminiStreamingLine(line, onChunkReceived);
                                            break;
                                        case AIServiceType.GPT:
                                            ProcessGPTStreamingLine(line, onChunkReceived);
                                            break;
                                        case AIServiceType.Claude:
                                            ProcessClaudeStreamingLine(line, onChunkReceived);
                                            break;
                                        case AIServiceType.Grok:
                                            ProcessGrokStreamingLine(line, onChunkReceived);
                                            break;
                                    }
                                }
                                
                                // Handle the completion case if not cancelled
                                if (!cancellationToken.IsCancellationRequested && 
                                    (isStreamComplete || reader.EndOfStream))
                                {
                                    // A stream that closes without any signal still counts as
                                    // complete. Cancellation skips this, so no completion event
                                    // follows a cancel.
                                    onCompleted?.Invoke();
                                }
                            }
                        }
                    }
                }
                catch (WebException webEx)
                {
                    // An abort caused by cancellation surfaces as a WebException and is dropped
                    // quietly.
                    if (cancellationToken.IsCancellationRequested)
                        return;
                    
                    // Read error details
                    if (webEx.Response != null)
                    {
                        // The server's error body is read in full, logged and put into the
                        // exception message next to the status code.
                        using (var errorStream = webEx.Response.GetResponseStream())
                        using (var reader = new StreamReader(errorStream))
                        {
                            string errorResponse = await reader.ReadToEndAsync().ConfigureAwait(false);
                            _logger.LogError("API Error: {ErrorResponse}", errorResponse);
                            
                            // Create enriched exception with status code and response body
                            var enrichedException = new Exception(
                                $"API Error ({((HttpWebResponse)webEx.Response).StatusCode}): {errorResponse}", 
                                webEx);
                                
                            // HTTP failures are reported through onError and are not rethrown. A
                            // request that got no answer is rethrown for the retry wrapper.
                            onError?.Invoke(enrichedException);
                        }
                    }
                    else
                    {
                        // No response means the request got no answer, such as a failed name
                        // lookup or connect. Rethrowing sends it to the outer catch, which throws
                        // it again to the retry wrapper because answered is still false.
                        throw;
                    }
                }
                catch (OperationCanceledException)
                {
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception er)
            {
                // A cancelled query swallows any exception, including one from a read that the
                // abort cut short.
                if (!cancellationToken.IsCancellationRequested)
                {
                    // A request that got no answer, such as a refused connection, goes to the
                    // retry wrapper, which raises the error once its retries run out. A reply cut
                    // off midway is not asked for again.
                    if (!answered)
                        throw;
                    // Only failures after the server answered reach here, such as a connection
                    // dropped mid-stream or an exception from a ResponseCompleted subscriber.
                    _logger.LogError(er, "Error in StreamPostAI");
                    onError?.Invoke(er);
                }
            }
        }

        /// <summary>
        /// Tests the raw line text, not parsed JSON. Example for Gemini: a line containing
        /// "finishReason": null with one space after the colon does not match, while any other line
        /// containing "finishReason" does; Grok follows the same rule with finish_reason. Other
        /// types return false, so only the end of the stream completes them.
        /// </summary>
        private bool IsCompletionSignal(string line, AIServiceType serviceType)
        {
            switch (serviceType)
            {
                case AIServiceType.GPT:
                    return line.Contains("[DONE]");
                case AIServiceType.Claude:
                    return line.Contains("event: message_stop") || line.Contains("\"type\":\"message_stop\"");
                case AIServiceType.Gemini:
                    return line.Contains("\"finishReason\"") && !line.Contains("\"finishReason\": null");
                case AIServiceType.Grok:
                    return line.Contains("\"finish_reason\"") && !line.Contains("\"finish_reason\": null");
                default:
                    return false;
            }
        }

        /// <summary>
        /// Expects lines like data: {...}, cutting the five-character prefix and trimming the rest.
        /// Example: data: {"choices":[{"delta":{"content":"Hi"}}]} emits Hi. Reading a missing key
        /// from an ExpandoObject through dynamic throws, so the null checks only cover keys present
        /// with a null value.
        /// </summary>
        private void ProcessGPTStreamingLine(string line, Action<string> onChunkReceived)
        {
            if (line.StartsWith("data:") && !line.Contains("[DONE]"))
            {
                string content = line.Substring(5).Trim();
                if (IsJson(content))
                {
                    try
                    {
                        dynamic data = DeserializeToDynamic(content);
                        if (data.choices != null && data.choices.Count > 0 && 
                            data.choices[0].delta != null && data.choices[0].delta.content != null)
                        {
                            string textChunk = data.choices[0].delta.content;
                            onChunkReceived(textChunk);
                        }
                    }
                    catch (Exception er)
                    {
                        // Parse errors, missing keys and exceptions from ResponseChunkReceived
                        // subscribers all land here; the line is logged and skipped, and the
                        // stream continues.
                        _logger.LogError(er, "Error processing GPT streaming line");
                    }
                }
            }
        }

        /// <summary>
        /// Only content_block_delta events emit text, taken from delta.text. Other event types
        /// parse and emit nothing, while an object with no type key throws on access and is logged.
        /// </summary>
        private void ProcessClaudeStreamingLine(string line, Action<string> onChunkReceived)
        {
            if (line.StartsWith("data:") && !line.Contains("event: message_stop"))
            {
                string content = line.Substring(5).Trim();
                if (IsJson(content))
                {
                    try
                    {
                        dynamic data = DeserializeToDynamic(content);
                        if (data.type == "content_block_delta" && data.delta != null && data.delta.text != null)
                        {
                            string textChunk = data.delta.text;
                            onChunkReceived(textChunk);
                        }
                    }
                    catch (Exception er)
                    {
                        _logger.LogError(er, "Error processing Claude streaming line");
                    }
                }
            }
        }

        /// <summary>
        /// Each line must hold one whole JSON object; text comes from the first part of the first
        /// candidate. A line holding only part of an object fails IsJson and is dropped without
        /// logging.
        /// </summary>
        private void ProcessGeminiStreamingLine(string line, Action<string> onChunkReceived)
        {
            // Gemini sends a JSON object directly
            if (IsJson(line))
            {
                try
                {
                    dynamic data = DeserializeToDynamic(line);
                    if (data.candidates != null && data.candidates.Count > 0 &&
                        data.candidates[0].content != null && data.candidates[0].content.parts != null &&
                        data.candidates[0].content.parts.Count > 0 && data.candidates[0].content.parts[0].text != null)
                    {
                        string textChunk = data.candidates[0].content.parts[0].text;
                        onChunkReceived(textChunk);
                    }
                }
                catch (Exception er)
                {
                    _logger.LogError(er, "Error processing Gemini streaming line");
                }
            }
        }

        /// <summary>
        /// Reads bare JSON lines and takes the text from message.content; a line with a data:
        /// prefix fails IsJson and is dropped.
        /// </summary>
        private void ProcessGrokStreamingLine(string line, Action<string> onChunkReceived)
        {
            if (IsJson(line))
            {
                try
                {
                    dynamic data = DeserializeToDynamic(line);
                    if (data.message != null && data.message.content != null)
                    {
                        string textChunk = data.message.content;
                        onChunkReceived(textChunk);
                    }
                }
                catch (Exception er)
                {
                    _logger.LogError(er, "Error processing Grok streaming line");
                }
            }
        }
        
        /// <summary>
        /// Gets the API key for the specified AI service from secure storage
        /// </summary>
        public string GetApiKey(AIServiceType service)
        {
            // Use ISecretManager to retrieve API keys securely
            switch (service)
            {
                // Each service has its own secret name; an unrecognised type gets an empty key
                // instead of an exception.
                case AIServiceType.GPT:
                    return _secretManager.GetSecret("OpenAI.ApiKey");
                case AIServiceType.Claude:
                    return _secretManager.GetSecret("Claude.ApiKey");
                case AIServiceType.Gemini:
                    return _secretManager.GetSecret("Gemini.ApiKey");
                case AIServiceType.Grok:
                    return _secretManager.GetSecret("Grok.ApiKey");
                default:
                    return string.Empty;
            }
        }
        
        /// <summary>
        /// Gets the AI service endpoint from configuration
        /// </summary>
        private string GetEndpoint(AIServiceType service)
        {
            // Config values override the built-in addresses. The Gemini value is a prefix that
            // StreamPostAI completes with the model name and key.
            switch (service)
            {
                case AIServiceType.GPT:
                    return _appConfig.GetValue<string>("Endpoints.OpenAI", "https://api.openai.com/v1/chat/completions");
                case AIServiceType.Claude:
                    return _appConfig.GetValue<string>("Endpoints.Claude", "https://api.anthropic.com/v1/messages");
                case AIServiceType.Gemini:
                    return _appConfig.GetValue<string>("Endpoints.Gemini", "https://generativelanguage.googleapis.com/v1beta/models/");
                case AIServiceType.Grok:
                    return _appConfig.GetValue<string>("Endpoints.Grok", "https://api.xai.com/v1/chat/completions");
                default:
                    return string.Empty;
            }
        }
        
        /// <summary>
        /// Gets the AI model name from configuration
        /// </summary>
        public string GetModelName(AIServiceType service)
        {
            // Config overrides each default model name; for Gemini the name goes into the URL path
            // rather than the body.
            switch (service)
            {
                case AIServiceType.GPT:
                    return _appConfig.GetValue<string>("Models.OpenAI", "gpt-4o-2024-05-13");
                case AIServiceType.Claude:
                    return _appConfig.GetValue<string>("Models.Claude", "claude-3-opus-20240229");
                case AIServiceType.Gemini:
                    return _appConfig.GetValue<string>("Models.Gemini", "gemini-pro");
                case AIServiceType.Grok:
                    return _appConfig.GetValue<string>("Models.Grok", "grok-1");
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Used for request bodies. A null item becomes the literal null, and a serialization
        /// failure is logged and returns an empty string, which is then posted as the body.
        /// </summary>
        private string GetJSON(object item)
        {
            if (item == null) return "null";
            
            try
            {
                var js = new System.Web.Script.Serialization.JavaScriptSerializer();
                // Lifts the serializer's default length limit so long conversations are not
                // rejected.
                js.MaxJsonLength = int.MaxValue;
                return js.Serialize(item);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error serializing object to JSON");
                return string.Empty;
            }
        }

        /// <summary>
        /// A cheap bracket test comes first and a full parse second. Example: [DONE] passes the
        /// bracket test but fails the parse, so the result is false, while {"a":1} passes both. A
        /// top-level array passes here, but DeserializeToDynamic then throws, and its callers catch
        /// and log that.
        /// </summary>
        private bool IsJson(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return false;

            input = input.Trim();
            if (!(input.StartsWith("{") && input.EndsWith("}")) && 
                !(input.StartsWith("[") && input.EndsWith("]")))
                return false;
                
            try
            {
                var js = new System.Web.Script.Serialization.JavaScriptSerializer();
                js.MaxJsonLength = int.MaxValue;
                js.Deserialize<object>(input);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Parses the text a second time after IsJson; the top level must be an object.
        /// </summary>
        private dynamic DeserializeToDynamic(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                throw new ArgumentException("JSON string is null or empty", "json");
            }

            var js = new System.Web.Script.Serialization.JavaScriptSerializer();
            js.MaxJsonLength = int.MaxValue;

            // Deserialize to a dictionary
            Dictionary<string, object> dictionary = js.Deserialize<Dictionary<string, object>>(json);

            // Convert the dictionary to dynamic
            return ConvertToDynamic(dictionary);
        }

        /// <summary>
        /// Recursively turns parsed dictionaries into ExpandoObject so callers can use member
        /// syntax such as data.choices. ArrayList values become List&lt;object&gt;, other values
        /// are kept as they are, and any input that is not a dictionary is returned unchanged.
        /// </summary>
        private dynamic ConvertToDynamic(object data)
        {
            if (data is Dictionary<string, object> dict)
            {
                IDictionary<string, object> expando = new ExpandoObject();

                foreach (var keyValue in dict)
                {
                    if (keyValue.Value is Dictionary<string, object>)
                    {
                        expando[keyValue.Key] = ConvertToDynamic(keyValue.Value);
                    }
                    else if (keyValue.Value is System.Collections.ArrayList arrayList)
                    {
                        expando[keyValue.Key] = ConvertArrayListToDynamic(arrayList);
                    }
                    else
                    {
                        expando[keyValue.Key] = keyValue.Value;
                    }
                }

                return expando;
            }
            else
            {
                return data;
            }
        }

        /// <summary>
        /// A dictionary element becomes an ExpandoObject. An ArrayList nested directly in this one
        /// goes through ConvertToDynamic and comes back as the same ArrayList with its contents
        /// unconverted.
        /// </summary>
        private List<object> ConvertArrayListToDynamic(System.Collections.ArrayList arrayList)
        {
            var list = new List<object>();

            foreach (var item in arrayList)
            {
                if (item is Dictionary<string, object> || item is System.Collections.ArrayList)
                {
                    list.Add(ConvertToDynamic(item));
                }
                else
                {
                    list.Add(item);
                }
            }

            return list;
        }

        #endregion
    }
}
