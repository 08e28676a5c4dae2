using System;
using System.Linq;
using log4net;
using log4net.Appender;
using Valrira.Bugslayer.Asserting;
using Valrira.Bugslayer.Asserting.Exceptions;
using Valrira.Bugslayer.Logging;

namespace Valrira.Bugslayer.Example
{
    /// <summary>
    /// Logs a short traced run, with a failed check, and prints where the log went. The first
    /// argument, if given, is the folder the file logs move to.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                Log.LogInitializer.Configure();
                Log.LogInitializer.Initialize(args[0]);
            }

            using (Log.TraceMethod())
            {
                Log.Trace("Counting orders");
                int count = 5;
                Log.TraceVar(() => count);
                Log.Debug("Orders counted");
                using (Log.TraceOperation("Saving orders"))
                {
                    Log.Trace("Saved");
                }
            }

            try
            {
                Assert.IsTrue(false, "Orders must not be empty");
            }
            catch (AssertException e)
            {
                Log.Error(e, "Check failed on purpose");
            }

            foreach (FileAppender appender in LogManager.GetRepository().GetAppenders().OfType<FileAppender>())
            {
                Console.WriteLine(appender.File);
            }
        }
    }
}
