/*
 * Runs the assistant from the console. A set-secret call stores one secret and exits. Otherwise
 * the arguments pick a service and an optional context file, and the services are built and joined
 * in dependency order. Each typed line is recorded in the history, turned into context messages by
 * the history and sent for a streamed answer. The response events write each chunk to the console,
 * queue it for speech and collect it in one shared builder. The completion handler adds that text
 * to the history and compares it with the exit keyword. The exit code is 0 for a normal end, 1
 * when the context can't be loaded and 2 for a wrong set-secret call.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using AlneVia.Models;
using AlneVia.Services;
using AlneVia.Services.Enums;
using AlneVia.Utilities;

namespace AlneVia
{
    /// <summary>
    /// The console start: creates and joins the services as the application's window did, with
    /// typed questions in place of speech.
    /// Usage: AlneVia.exe [FILE] [GPT|Claude|Gemini|Grok], or AlneVia.exe set-secret NAME VALUE
    /// </summary>
    public static class Program
    {
        private const string ExitKeyword = "EXITREPAIASSISTANT";

        public static async Task<int> Main(string[] args)
        {
            // Setting the threshold to Trace sends log output of every level to standard error,
            // which leaves standard output to the answers and error lines.
            using (var loggerFactory = LoggerFactory.Create(builder =>
                builder.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace)))
            {
                var secretManager = new SecretManager();
                // The set-secret call is handled before any settings or services exist, so a key
                // can be stored before a run that needs it.
                if (args.Length > 0 && args[0] == "set-secret")
                {
                    if (args.Length != 3)
                    {
                        Console.Error.WriteLine("Usage: AlneVia.exe set-secret NAME VALUE");
                        return 2;
                    }
                    secretManager.SetSecret(args[1], args[2]);
                    return 0;
                }

                string file = null;
                var serviceType = AIServiceType.GPT;
                // An argument that names a defined service, in any letter case, selects it, and
                // any other argument becomes the file. A later argument replaces an earlier one,
                // so "faq.json claude" loads faq.json with Claude, and "a.txt b.txt" loads only
                // b.txt with GPT.
                foreach (var arg in args)
                {
                    // IsDefined rejects numbers that parse but match no member, such as "99", so
                    // such an argument is taken as the file name instead.
                    if (Enum.TryParse(arg, true, out AIServiceType named) && Enum.IsDefined(typeof(AIServiceType), named))
                        serviceType = named;
                    else
                        file = arg;
                }

                var appConfig = new AppConfig(loggerFactory.CreateLogger<AppConfig>());
                // A missing configuration file is created by saving the current settings, and an
                // existing one is read again.
                if (File.Exists(appConfig.ConfigFilePath))
                    appConfig.Reload();
                else
                    appConfig.Save();

                // The dispatcher must exist before the audio queue, which is given it in its
                // constructor.
                var dispatcher = StartDispatcher();

                // The stacked using blocks dispose in reverse order: the audio queue first, then
                // speech, AI and embedding. So the queue is gone before the speech service it
                // calls.
                using (var embeddingService = new EmbeddingService(loggerFactory.CreateLogger<EmbeddingService>(), secretManager, appConfig))
                using (var aiService = new AIStreamingService(loggerFactory.CreateLogger<AIStreamingService>(), secretManager, appConfig))
                using (var textToSpeechService = new ElevenLabsTextToSpeechService(loggerFactory.CreateLogger<ElevenLabsTextToSpeechService>(), secretManager, appConfig))
                using (var audioQueue = new AudioQueueService(loggerFactory.CreateLogger<AudioQueueService>(), textToSpeechService, dispatcher))
                {
                    var vectorStore = new VectorStore(loggerFactory.CreateLogger<VectorStore>(), embeddingService);
                    var contextProvider = new FaqAiContextProvider(loggerFactory.CreateLogger<FaqAiContextProvider>(), vectorStore, appConfig);
                    var history = new ConversationHistoryManager(loggerFactory.CreateLogger<ConversationHistoryManager>(), contextProvider);

                    // A failed load ends the run with code 1 before any question is read.
                    if (file != null && !await LoadContextAsync(file, vectorStore, loggerFactory.CreateLogger("AlneVia.Program")))
                    {
                        Console.Error.WriteLine("Could not load " + file);
                        return 1;
                    }

                    // The handlers and the loop share one builder, which is cleared before each
                    // query so the completion handler sees only the current answer.
                    var reply = new StringBuilder();
                    bool exitRequested = false;
                    aiService.ResponseChunkReceived += (sender, chunk) =>
                    {
                        Console.Write(chunk);
                        reply.Append(chunk);
                        audioQueue.EnqueueTextChunk(chunk);
                    };
                    aiService.ResponseCompleted += (sender, e) =>
                    {
                        Console.WriteLine();
                        audioQueue.FinalizeQueue();
                        history.AddMessage("assistant", reply.ToString());
                        // The flag is read by the loop condition before the next line is read, so
                        // the session ends after the reply that, once trimmed, equals the exit
                        // keyword exactly.
                        exitRequested = reply.ToString().Trim() == ExitKeyword;
                    };
                    aiService.ResponseError += (sender, ex) => Console.WriteLine("Error: " + ex.Message);

                    string question;
                    // ReadLine gives null at the end of input, which also ends the loop.
                    while (!exitRequested && (question = Console.ReadLine()) != null)
                    {
                        // Blank lines are skipped and never reach the history or the service.
                        if (string.IsNullOrWhiteSpace(question))
                            continue;

                        try
                        {
                            // The question is recorded before the context messages are asked for.
                            history.AddMessage("user", question);
                            var messages = await history.GetContextMessages(question);
                            reply.Clear();
                            await aiService.SendQueryWithStreamingResponseAsync(messages, serviceType);
                        }
                        catch (Exception ex)
                        {
                            // A failed query is only printed, and the loop goes on with the next
                            // line.
                            Console.WriteLine("Error: " + ex.Message);
                        }
                    }
                }
                return 0;
            }
        }

        /// <summary>
        /// The dispatcher that the audio queue raises its events on, pumped by a background
        /// thread as a UI thread would pump it
        /// </summary>
        public static Dispatcher StartDispatcher()
        {
            // The dispatcher is assigned on the new thread and read here after ready.Wait, which
            // makes sure the value is set before it is returned.
            Dispatcher dispatcher = null;
            using (var ready = new ManualResetEventSlim())
            {
                new Thread(() =>
                {
                    // CurrentDispatcher creates the dispatcher of the calling thread, so it
                    // belongs to the new thread that Dispatcher.Run then pumps.
                    dispatcher = Dispatcher.CurrentDispatcher;
                    ready.Set();
                    Dispatcher.Run();
                }) { IsBackground = true }.Start();
                ready.Wait();
            }
            return dispatcher;
        }

        /// <summary>
        /// Support data (.json) is loaded as it is; any other file is chunked and embedded
        /// </summary>
        private static async Task<bool> LoadContextAsync(string file, VectorStore vectorStore, ILogger logger)
        {
            try
            {
                // The extension is compared without regard to case, so "FAQ.JSON" also loads as
                // support data.
                if (Path.GetExtension(file).Equals(".json", StringComparison.OrdinalIgnoreCase))
                    return vectorStore.LoadFromFile(File.ReadAllText(file));

                var chunks = new ChunkingService().ChunkDocument(file, new ChunkingOptions());
                await vectorStore.AddChunksAsync(chunks);
                // A file that yields no chunks counts as a failed load.
                return chunks.Count > 0;
            }
            catch (Exception ex)
            {
                // Any exception is logged and reported as false, and Main turns that into exit
                // code 1.
                logger.LogError(ex, "Error loading {File}", file);
                return false;
            }
        }
    }
}
