// Stands in for the audio device: the NAudio members that AlneVia calls, for machines without
// Windows' audio DLLs. It sounds nothing: a playback lasts as long as the audio would, and writes
// one line to standard error naming the file and its length.
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace NAudio.Wave
{
    /// <summary>
    /// An audio file opened for playback; it knows only its name and length.
    /// </summary>
    public abstract class WaveStream : IDisposable
    {
        private const int OtherFilesBytesPerSecond = 128000 / 8;

        protected WaveStream(string fileName)
        {
            FileName = fileName;
            Duration = ReadDuration(fileName);
        }

        internal string FileName { get; }

        internal TimeSpan Duration { get; }

        public void Dispose()
        {
        }

        /// <summary>
        /// A WAV file's length comes from its byte rate and data size; any other file is taken
        /// to be 128 kbit/s.
        /// </summary>
        private static TimeSpan ReadDuration(string fileName)
        {
            using (var reader = new BinaryReader(File.OpenRead(fileName)))
            {
                long length = reader.BaseStream.Length;
                if (length >= 12 && ReadId(reader) == "RIFF" && reader.ReadBytes(4).Length == 4 && ReadId(reader) == "WAVE")
                {
                    int byteRate = 0;
                    while (reader.BaseStream.Position + 8 <= length)
                    {
                        string id = ReadId(reader);
                        int size = reader.ReadInt32();
                        long next = reader.BaseStream.Position + size + (size & 1);
                        if (id == "fmt " && size >= 16)
                        {
                            reader.ReadBytes(8);
                            byteRate = reader.ReadInt32();
                        }
                        else if (id == "data" && byteRate > 0)
                        {
                            return TimeSpan.FromSeconds((double)Math.Min(size, length - reader.BaseStream.Position) / byteRate);
                        }
                        reader.BaseStream.Position = next;
                    }
                }
                return TimeSpan.FromSeconds((double)length / OtherFilesBytesPerSecond);
            }
        }

        private static string ReadId(BinaryReader reader)
        {
            return Encoding.ASCII.GetString(reader.ReadBytes(4));
        }
    }

    /// <summary>
    /// Opens an audio file for playback.
    /// </summary>
    public class AudioFileReader : WaveStream
    {
        public AudioFileReader(string fileName) : base(fileName)
        {
        }
    }

    /// <summary>
    /// Opens an audio file for playback, as Media Foundation would decode it.
    /// </summary>
    public class MediaFoundationReader : WaveStream
    {
        public MediaFoundationReader(string url) : base(url)
        {
        }
    }

    public enum PlaybackState
    {
        Stopped,
        Playing,
        Paused
    }

    /// <summary>
    /// The output device: Play holds "playback" on a background thread for the audio's length,
    /// then raises PlaybackStopped; Stop ends it at once.
    /// </summary>
    public class WaveOutEvent : IDisposable
    {
        private readonly object _lock = new object();
        private WaveStream _source;
        private ManualResetEvent _stopSignal;

        public event EventHandler PlaybackStopped;

        public PlaybackState PlaybackState { get; private set; }

        public void Init(WaveStream waveProvider)
        {
            _source = waveProvider ?? throw new ArgumentNullException(nameof(waveProvider));
        }

        public void Play()
        {
            if (_source == null)
                throw new InvalidOperationException("Must call Init first");

            ManualResetEvent stopSignal;
            lock (_lock)
            {
                if (PlaybackState == PlaybackState.Playing)
                    return;
                PlaybackState = PlaybackState.Playing;
                stopSignal = _stopSignal = new ManualResetEvent(false);
            }

            Console.Error.WriteLine(string.Format(CultureInfo.InvariantCulture,
                "[audio stand-in] playing {0} ({1:0.00} s)", _source.FileName, _source.Duration.TotalSeconds));

            var duration = _source.Duration;
            new Thread(() =>
            {
                if (!stopSignal.WaitOne(duration))
                    EndPlayback(stopSignal);
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            EndPlayback(_stopSignal);
        }

        public void Dispose()
        {
            Stop();
        }

        private void EndPlayback(ManualResetEvent stopSignal)
        {
            lock (_lock)
            {
                if (stopSignal == null || stopSignal != _stopSignal || PlaybackState != PlaybackState.Playing)
                    return;
                PlaybackState = PlaybackState.Stopped;
                stopSignal.Set();
            }
            PlaybackStopped?.Invoke(this, EventArgs.Empty);
        }
    }
}
