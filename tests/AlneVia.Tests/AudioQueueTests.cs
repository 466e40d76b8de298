/*
 * Checks that AudioQueueService turns streamed reply text into sentences, has each one synthesized
 * and plays them in order. It also checks that StopSpeaking, ClearQueue and SpeakTextAsync act
 * correctly around a reply. Evidence comes from two logs: standard error, where each playback
 * writes one line, and the request log, where each text-to-speech request shows its text. Feed
 * splits a reply the way a stream would deliver it and then finalizes it. Seconds derives the
 * length each playback line should print for a given sentence.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AlneVia.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace AlneVia.Tests
{
    public class AudioQueueTests
    {
        private const string PlayingPrefix = "[audio stand-in] playing ";

        /// <summary>
        /// Gives one entry per started playback, in start order. Splitting on '\n' leaves any '\r'
        /// at line ends, and the later Trim calls remove it.
        /// </summary>
        private static string[] Played(StandardErrorCapture capture) =>
            capture.Text.Split('\n').Where(l => l.StartsWith(PlayingPrefix)).ToArray();

        /// <summary>
        /// Searches only the part of the request log added since the snapshot, so the snapshot must
        /// be a prefix of the current log. Each match yields the text field of one text-to-speech
        /// request, in request order.
        /// </summary>
        private static string[] Spoken(string requestsBefore) =>
            Regex.Matches(TestEnvironment.Requests.Substring(requestsBefore.Length), "text-to-speech/[^ ]+ \\{\"text\":\"([^\"]*)\"")
                .Cast<Match>().Select(m => m.Groups[1].Value).ToArray();

        private static void Feed(AudioQueueService queue, string reply)
        {
            // Cuts the reply into runs of one to three words, each with its trailing whitespace.
            // For example, "Last one." stays a single chunk, while "The first sentence is long"
            // becomes "The first sentence " and "is long". FinalizeQueue then marks the end of the
            // reply.
            foreach (Match chunk in Regex.Matches(reply, @"(\S+\s*){1,3}"))
                queue.EnqueueTextChunk(chunk.Value);
            queue.FinalizeQueue();
        }

        /// <summary>
        /// Gives the expected playback length at 20 ms per character, in the same format as the
        /// playback line: "Last one." has 9 characters, giving "(0.18 s)".
        /// </summary>
        private static string Seconds(string sentence) =>
            string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.00} s)", sentence.Length * 0.02);

        [Fact]
        public void ChunkedReply_IsSynthesizedAndPlayedInOrder_TheLastSentenceIncluded()
        {
            using (var capture = new StandardErrorCapture())
            using (var tts = TextToSpeechTests.CreateService())
            using (var queue = new AudioQueueService(NullLogger<AudioQueueService>.Instance, tts, TestEnvironment.Dispatcher))
            {
                var before = TestEnvironment.Requests;
                Feed(queue, "The first sentence is long enough to be cut off right here. The second sentence follows right after the first one does. Last one.");

                TestEnvironment.WaitUntil(() => Played(capture).Length == 3, "three sentences");
                var spoken = Spoken(before);
                Assert.Equal(new[]
                {
                    "The first sentence is long enough to be cut off right here.",
                    "The second sentence follows right after the first one does.",
                    "Last one."
                }, spoken.Select(s => s.Trim()));
                // Pairs each synthesized text, untrimmed, with the length printed by the playback
                // in the same position. This shows that audio plays in synthesis order and that
                // each clip's length matches its text.
                Assert.Equal(spoken.Select(Seconds), Played(capture).Select(l => l.Substring(l.LastIndexOf('(')).Trim()));

                // A reply of one sentence is spoken with it, not with the next reply
                Feed(queue, "Only this.");
                // Finalizing lets a lone sentence play: the 3 earlier playbacks plus this one.
                TestEnvironment.WaitUntil(() => Played(capture).Length == 4, "a one-sentence reply");

                // After two finished replies, a reply's sentences are still synthesized one after
                // another (each takes the stand-in 150 ms), so they are played in order
                Thread.Sleep(500);
                before = TestEnvironment.Requests;
                var watch = Stopwatch.StartNew();
                var arrivals = new System.Collections.Generic.List<long>();
                Feed(queue, "One more sentence. Two more sentences. Three more sentences. Four.");
                TestEnvironment.WaitUntil(() =>
                {
                    // Each time WaitUntil polls this, every new synthesis in the request log gets
                    // its arrival time, measured from when the reply was fed.
                    while (arrivals.Count < Spoken(before).Length)
                        arrivals.Add(watch.ElapsedMilliseconds);
                    return arrivals.Count >= 3;
                }, "three syntheses");
                // Syntheses made one after another put the third at least two synthesis times,
                // about 300 ms, after the first. The 250 ms bound allows for polling delay,
                // whereas parallel syntheses would arrive almost together. If the check fails, the
                // message lists the times.
                Assert.True(arrivals[2] - arrivals[0] >= 250, string.Join(", ", arrivals));
                // 8 playbacks = 3 + 1 + 4 sentences from the three replies.
                TestEnvironment.WaitUntil(() => Played(capture).Length == 8, "the third reply");
            }
        }

        [Fact]
        public async Task SpeakText_PlaysThePhrase()
        {
            using (var capture = new StandardErrorCapture())
            using (var tts = TextToSpeechTests.CreateService())
            using (var queue = new AudioQueueService(NullLogger<AudioQueueService>.Instance, tts, TestEnvironment.Dispatcher))
            {
                await queue.SpeakTextAsync("Welcome to the assistant.");

                // The phrase has 25 characters, so the only playback line must end with "(0.50
                // s)".
                Assert.EndsWith(Seconds("Welcome to the assistant."), Assert.Single(Played(capture)).Trim());
            }
        }

        [Fact]
        public void StopSpeaking_EndsThePlayback_AndClearQueue_EmptiesTheQueue()
        {
            using (var capture = new StandardErrorCapture())
            using (var tts = TextToSpeechTests.CreateService())
            using (var queue = new AudioQueueService(NullLogger<AudioQueueService>.Instance, tts, TestEnvironment.Dispatcher))
            {
                Feed(queue, "This first sentence is long enough to take more than a second to play through. " +
                            "A second sentence waits in the queue while the first one plays. A third one waits too. And a fourth.");
                TestEnvironment.WaitUntil(() => Played(capture).Length == 1, "the first sentence");
                // The played file name is the first space-separated word after the prefix.
                var playing = Played(capture)[0].Substring(PlayingPrefix.Length).Split(' ')[0];

                var watch = Stopwatch.StartNew();
                queue.StopSpeaking();
                // The first sentence has 78 characters, about 1.56 s of audio. Its file
                // disappearing within a second shows that StopSpeaking cut the playback short and
                // that the file was removed.
                TestEnvironment.WaitUntil(() => !File.Exists(playing), "the playback to end", 1000);
                Assert.True(watch.ElapsedMilliseconds < 1000);

                // Once the queue is cleared, the sentences still waiting must cause neither a
                // playback nor a synthesis request within 1.5 s.
                queue.ClearQueue();
                var requests = TestEnvironment.Requests;
                var played = Played(capture).Length;
                Thread.Sleep(1500);
                Assert.Equal(played, Played(capture).Length);
                Assert.Equal(requests, TestEnvironment.Requests);

                // The cleared queue takes the next reply
                Feed(queue, "Next reply.");
                // Only the new sentence plays.
                TestEnvironment.WaitUntil(() => Played(capture).Length == played + 1, "the next reply");
            }
        }

        [Fact]
        public async Task SpeakText_DuringAReply_LeavesTheQueueToSpeakTheRestOfIt()
        {
            using (var capture = new StandardErrorCapture())
            using (var tts = TextToSpeechTests.CreateService())
            using (var queue = new AudioQueueService(NullLogger<AudioQueueService>.Instance, tts, TestEnvironment.Dispatcher))
            {
                queue.EnqueueTextChunk("This first sentence is long enough to take more than a second to play through. ");
                // The chunk ends with a whole sentence, so that sentence plays without
                // FinalizeQueue.
                TestEnvironment.WaitUntil(() => Played(capture).Length == 1, "the first sentence");

                // The phrase becomes the second playback, while the open reply stays in the queue.
                await queue.SpeakTextAsync("Welcome to the assistant.");
                var before = TestEnvironment.Requests;
                Feed(queue, "The rest of the reply.");
                TestEnvironment.WaitUntil(() => Played(capture).Length == 3, "the rest of the reply");
                // Exactly one synthesis request is made, for the rest of the reply only, so the
                // earlier sentence is not spoken again; its playback is the third.
                Assert.Equal("The rest of the reply.", Assert.Single(Spoken(before)).Trim());
            }
        }
    }
}
