/*
 * Runs the built program as a child process from start to end: a first run writes the default
 * settings, then the test points them at the local test server, and further runs store each API
 * key through the "set-secret" command. The main run then loads a document, takes a typed question
 * on standard input, answers it through the Claude route and speaks the reply. A final keyword
 * ends the process. The test checks the requests the server logged and the normalized console
 * output. Output and errors are read on background threads, so the shared buffers are read under a
 * lock.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace AlneVia.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// The program is expected to be copied next to the test assembly.
        /// </summary>
        private static readonly string Executable = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AlneVia.exe");
        /// <summary>
        /// Under Mono the executable is launched through the mono runtime, with its path given as
        /// the first argument.
        /// </summary>
        private static readonly bool OnMono = Type.GetType("Mono.Runtime") != null;

        private static Process Start(string settingsFolder, params string[] args)
        {
            // Each argument is wrapped in quotes so a path with spaces stays one argument.
            var arguments = string.Join(" ", args.Select(a => "\"" + a + "\""));
            var start = new ProcessStartInfo(OnMono ? "mono" : Executable, OnMono ? "\"" + Executable + "\" " + arguments : arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Both variables point at the temporary folder, so the program's ApplicationData
            // settings land there (under PelrofenAssistant) on Linux with Mono and on Windows
            // alike.
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = settingsFolder;
            start.EnvironmentVariables["APPDATA"] = settingsFolder;
            return Process.Start(start);
        }

        private static void RunToEnd(string settingsFolder, params string[] args)
        {
            using (var process = Start(settingsFolder, args))
            {
                // Closing input gives the program end of input, so it exits instead of waiting for
                // a question.
                process.StandardInput.Close();
                // Output is drained before the wait, since a full pipe would block the child and
                // the wait would time out.
                process.StandardOutput.ReadToEnd();
                var errors = process.StandardError.ReadToEnd();
                Assert.True(process.WaitForExit(30000));
                // On a non-zero exit code, the text the program wrote to standard error becomes
                // the failure message.
                Assert.True(process.ExitCode == 0, errors);
            }
        }

        private static string Text(StringBuilder text)
        {
            // The event handlers append on other threads under the same lock.
            lock (text) return text.ToString();
        }

        [Fact]
        public void TypedQuestions_AreAnsweredAndSpoken_WithTheDocumentsContext_AndTheKeywordEndsIt()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            var document = Path.Combine(folder, "hotel.txt");
            File.WriteAllText(document, "Breakfast is served in the restaurant from seven.\n\nThe pool opens at six.");

            // The first start writes the default settings; the user points them at the stand-in and gives the keys
            RunToEnd(folder);
            var config = Path.Combine(folder, "PelrofenAssistant", "config.json");
            File.WriteAllText(config, TestEnvironment.PointAtStandIn(File.ReadAllText(config)));
            foreach (var key in TestEnvironment.KeyNames)
                RunToEnd(folder, "set-secret", key, "user-key");

            var output = new StringBuilder();
            var errors = new StringBuilder();
            // The request log is shared by every test, so only text logged after this point
            // counts.
            var before = TestEnvironment.Requests;
            // The document path and the provider name "Claude" are the command-line arguments.
            using (var process = Start(folder, document, "Claude"))
            {
                process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                process.ErrorDataReceived += (s, e) => { lock (errors) errors.AppendLine(e.Data); };
                // Asynchronous reading lets the test keep writing input while the process runs.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                process.StandardInput.WriteLine("When is breakfast served in the restaurant?");
                process.StandardInput.Flush();
                TestEnvironment.WaitUntil(() => Text(output).Contains("When is breakfast served in the restaurant?\n"), "the reply", 30000);
                // The audio device writes a playback line to standard error, which shows that the
                // reply was spoken.
                TestEnvironment.WaitUntil(() => Text(errors).Contains("[audio stand-in] playing "), "the spoken reply", 30000);

                process.StandardInput.WriteLine();
                process.StandardInput.WriteLine("EXITREPAIASSISTANT");
                process.StandardInput.Flush();
                Assert.True(process.WaitForExit(30000));
                Assert.Equal(0, process.ExitCode);
            }

            var requests = TestEnvironment.Requests.Substring(before.Length);
            Assert.Contains("POST /openai/v1/embeddings ", requests);
            // Only lines logged for the Claude messages route are counted; exactly two are
            // expected.
            var asked = requests.Split('\n').Where(l => l.StartsWith("POST /claude/v1/messages ")).ToList();
            Assert.Equal(2, asked.Count);
            // The first request holds the matching paragraph of the document in its prompt.
            Assert.Contains("RELEVANT INFORMATION", asked[0]);
            Assert.Contains("Breakfast is served in the restaurant from seven.", asked[0]);
            // The default voice id appears in the text-to-speech route.
            Assert.Contains("/text-to-speech/21m00Tcm4TlvDq8ikWAM/stream", requests);
            // Carriage returns are removed, leading newlines trimmed and doubled newlines
            // collapsed, so the comparison holds on Windows and Linux line endings and ignores
            // blank lines.
            Assert.Equal("When is breakfast served in the restaurant?\nEXITREPAIASSISTANT\n",
                Text(output).Replace("\r", "").TrimStart('\n').Replace("\n\n", "\n"));
        }
    }
}
