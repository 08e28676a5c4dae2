/*
 * Tests the static Log facade against the shared memory appender. The cases cover the level each
 * call logs at, the logger it picks, lazy messages, nested scopes with indentation and durations,
 * and variable tracing. They also cover moving file logs with Initialize and the ~ rule of the
 * user-profile appender. Each test tags its messages with a Guid or its own name, so Captured
 * finds only that test's events.
 */
using System;
using System.IO;
using System.Linq;
using log4net;
using log4net.Core;
using Valrira.Bugslayer.Logging;
using Xunit;

namespace Valrira.Bugslayer.Tests
{
    public class LogTests
    {
        [Fact]
        public void LevelsLogToTheCallingAssemblysLogger()
        {
            string id = Guid.NewGuid().ToString();
            var error = new InvalidOperationException("error " + id);

            Log.Debug("debug " + id);
            Log.Trace(() => "trace " + id);
            Log.Error(error);

            Assert.Equal(Level.Debug, Captured.Event("debug " + id).Level);
            // Trace logs at Info level.
            Assert.Equal(Level.Info, Captured.Event("trace " + id).Level);
            LoggingEvent logged = Captured.Event("error " + id);
            Assert.Equal(Level.Error, logged.Level);
            Assert.Same(error, logged.ExceptionObject);
            // Every event goes to the logger named after the calling assembly, not after a class.
            Assert.All(Captured.Events(id), e => Assert.Equal("Valrira.Bugslayer.Tests", e.LoggerName));
        }

        [Fact]
        public void MessageFuncRunsOnlyWhenItsLevelIsOn()
        {
            string id = Guid.NewGuid().ToString();
            var logger = (log4net.Repository.Hierarchy.Logger)LogManager.GetLogger("Valrira.Bugslayer.Tests").Logger;
            bool evaluated = false;
            // Raising this logger to Error hides Debug and Trace; resetting it to null in finally
            // lets it inherit its parent's level again for later tests.
            logger.Level = Level.Error;
            try
            {
                Log.Debug(() => { evaluated = true; return "debug " + id; });
                Log.Trace(() => { evaluated = true; return "trace " + id; });
                Log.Error(() => "error " + id);
            }
            finally
            {
                logger.Level = null;
            }

            // Messages for disabled levels are never built, so the funcs with side effects did not
            // run.
            Assert.False(evaluated);
            Assert.Equal(Level.Error, Captured.Event(id).Level);
        }

        [Fact]
        public void ScopesLogEntryAndExitAndIndentWhatIsInside()
        {
            const string name = "LogTests.ScopesLogEntryAndExitAndIndentWhatIsInside";
            using (Log.TraceMethod())
            {
                // An argument is appended after " - " on the entry and exit lines.
                using (Log.TraceMethod("order 7"))
                {
                    using (Log.TraceOperation("save " + name))
                    {
                        Log.Trace("inside " + name);
                    }
                }
            }
            Log.Trace("after " + name);

            // Each open scope indents the lines inside it by four spaces; exit lines add the
            // elapsed milliseconds, which the pattern allows to hold a decimal comma or an
            // exponent.
            string[] expected =
            {
                "^--> " + name + "$",
                "^    --> " + name + " - order 7$",
                "^        --> save " + name + "$",
                "^            inside " + name + "$",
                "^        <-- save " + name + ", duration [0-9.,E-]+ ms$",
                "^    <-- " + name + " - order 7, duration [0-9.,E-]+ ms$",
                "^<-- " + name + ", duration [0-9.,E-]+ ms$",
                "^after " + name + "$",
            };
            // Events come back in logging order, so the lines are compared position by position.
            string[] logged = Captured.Events(name).Select(e => e.RenderedMessage).ToArray();
            Assert.Equal(expected.Length, logged.Length);
            for (int i = 0; i < expected.Length; i++)
            {
                Assert.Matches(expected[i], logged[i]);
            }
        }

        [Fact]
        public void TraceVarLogsTheVariablesName()
        {
            int tracedCount = 5;

            Log.TraceVar(() => tracedCount);
            // The expression's text is logged, with a binary expression wrapped in parentheses,
            // followed by its value.
            Log.TraceVar(() => tracedCount + 1);

            Captured.Event("tracedCount = 5");
            Captured.Event("(tracedCount + 1) = 6");
        }

        [Fact]
        public void InitializeMovesFileLogsKeepingTheFileName()
        {
            string folder = Captured.NewFolder();
            string id = Guid.NewGuid().ToString();

            Log.LogInitializer.Configure();
            // Initialize moves file appenders into the folder but keeps the configured file name.
            Log.LogInitializer.Initialize(folder);
            Log.Trace("moved " + id);

            Assert.Contains("moved " + id, Captured.ReadShared(Path.Combine(folder, "Valrira.Bugslayer.Tests.log")));
        }

        [Fact]
        public void UserAppDataAppenderRootsATildeInApplicationData()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string folder = Path.Combine(appData, "Valrira.Bugslayer.Tests", Guid.NewGuid().ToString("N"));
            var appender = new UserAppDataRollingFileAppender();

            // A leading ~ is replaced by the ApplicationData folder, and the rest of the path is
            // kept as given, separators included; setting the path also creates its folder.
            appender.File = "~/Valrira.Bugslayer.Tests/" + Path.GetFileName(folder) + "/app.log";
            Assert.Equal(appData + "/Valrira.Bugslayer.Tests/" + Path.GetFileName(folder) + "/app.log", appender.File);
            Assert.True(Directory.Exists(folder));
            Directory.Delete(folder);

            // A path without ~ is kept unchanged.
            appender.File = "logs/app.log";
            Assert.Equal("logs/app.log", appender.File);
        }
    }
}
