using System;
using System.IO;
using System.Linq;
using log4net;
using log4net.Appender;
using log4net.Core;
using Valrira.Bugslayer.Logging;
using Xunit;

// Tests share one log4net repository and its levels, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Valrira.Bugslayer.Tests
{
    /// <summary>
    /// Reads what the tests logged: the MemoryAppender of Valrira.Bugslayer.log4net.xml beside the
    /// tests, and files still held open by an appender.
    /// </summary>
    internal static class Captured
    {
        /// <summary>
        /// The events whose message holds text, e.g. a Guid that only one test logs.
        /// </summary>
        internal static LoggingEvent[] Events(string text)
        {
            Log.LogInitializer.Configure();
            var memory = LogManager.GetRepository().GetAppenders().OfType<MemoryAppender>().Single();
            return memory.GetEvents().Where(e => e.RenderedMessage.Contains(text)).ToArray();
        }

        internal static LoggingEvent Event(string text)
        {
            return Assert.Single(Events(text));
        }

        internal static string ReadShared(string path, long from = 0)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                stream.Seek(from, SeekOrigin.Begin);
                return reader.ReadToEnd();
            }
        }

        internal static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "Valrira.Bugslayer.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
