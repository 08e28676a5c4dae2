/*
 * Static logging facade over log4net, plus a file appender that resolves a leading '~' to the
 * user's application-data folder. Each public logging call first runs LogInitializer.Configure,
 * which loads configuration once per AppDomain. It then names its logger after the first calling
 * assembly outside this one found on the stack, checks the level and writes. TraceMethod and
 * TraceOperation log an entry line, raise a per-thread indent level held in log4net's
 * ThreadContext, and return a disposable that lowers it and logs the elapsed time.
 * Initialize(logDirectory) only moves file appenders that already exist, so it belongs after
 * configuration has run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using log4net;
using log4net.Appender;
using log4net.Config;

namespace Valrira.Bugslayer.Logging
{
    public class UserAppDataRollingFileAppender : RollingFileAppender
    {
        public override string File
        {
            get
            {
                return base.File;
            }
            set
            {
                // Example: '~\MyApp\app.log' becomes the application-data path followed by
                // '\MyApp\app.log'. The value needs its own separator after '~', because the two
                // strings are joined directly.
                string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                if (value.StartsWith("~"))
                {
                    // Only the leading "~" is swapped for the folder path.
                    base.File = appDataPath + value.Substring(1);

                    // Any missing folders along the path are created; values without '~' are
                    // stored as given, and no folder is created for them.
                    string dir = Path.GetDirectoryName(base.File);
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                }
                else
                {
                    base.File = value;
                }
            }
        }
    }

    public static class Log
    {
        public static class LogInitializer
        {
            private const string LOG4NET_CONFIG_FILE = "Valrira.Bugslayer.log4net.xml";

            /// <summary>
            /// Double-checked flag: the unlocked test skips the lock once setup is done, and the
            /// second test inside the lock stops a thread that was waiting from configuring again.
            /// </summary>
            private static object syncLock = new object();
            private static bool _initialized = false;

            public static void Configure()
            {
                if (_initialized) return;
                lock (syncLock)
                {
                    if (_initialized) return;
                    Exception ex = null;
                    try
                    {
                        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LOG4NET_CONFIG_FILE);
                        // Lookup order: first a file in the application's base directory, watched
                        // so that edits reload it; then the application's own configuration; then
                        // the configuration embedded in this library.
                        if (File.Exists(path))
                        {
                            XmlConfigurator.ConfigureAndWatch(new FileInfo(path));
                        }
                        else
                        {
                            XmlConfigurator.Configure();
                            if(!LogManager.GetRepository().Configured)
                            {
                                //load the default config embedded into the library
                                XmlConfigurator.Configure(typeof(Log).Assembly.GetManifestResourceStream("Valrira.Bugslayer.Valrira.Bugslayer.log4net.xml"));
                                var logger = LogManager.GetLogger("root");
                                logger.Debug("XmlConfigurator configured with Valrira.Bugslayer integrated config");
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        ex = e;
                        System.Diagnostics.Trace.WriteLine("Logger initialization exception");
                    }
                    // A failure is logged to the root logger after the try block, using whatever
                    // configuration did load.
                    if (ex != null)
                    {
                        log4net.ILog log = log4net.LogManager.GetLogger("root");
                        log.Error("Error during log4net loading", ex);
                    }

                    // Set even after a failure, so configuration is attempted only once per
                    // AppDomain.
                    _initialized = true;
                }
            }

            /// <summary>
            /// Keeps each file appender's file name and swaps its directory. Example:
            /// 'C:\old\app.log' with logDirectory 'D:\logs' becomes 'D:\logs\app.log'. Assigning
            /// File runs any File override, such as the '~' or MapPath handling of the appender
            /// subclasses.
            /// </summary>
            public static void Initialize(string logDirectory)
            {
                var hierarchy = LogManager.GetRepository();
                var appenders = hierarchy.GetAppenders();

                
                foreach (var appender in appenders.Where(iAppender => iAppender is FileAppender))
                {
                    var fileAppender = appender as FileAppender;
                    fileAppender.File = System.IO.Path.Combine(logDirectory, System.IO.Path.GetFileName(fileAppender.File));
                    fileAppender.ActivateOptions();     // sets logFile handler to logDir
                }
            }
        }
        /// <summary>
        /// Per-thread nesting depth for trace output, stored under the 'Indent' key of log4net's
        /// ThreadContext so each thread counts separately.
        /// </summary>
        internal static class Indent
        {
            internal static void inc()
            {
                log4net.ThreadContext.Properties["Indent"] = val()+1;
            }
            internal static void dec()
            {
                log4net.ThreadContext.Properties["Indent"] = val() - 1;
            }
            internal static int val()
            {
                var x = log4net.ThreadContext.Properties["Indent"];
                // An unset property means depth 0.
                if (x == null) return 0;
                return (int)x;
            }
            internal static string indent()
            {
                // Four spaces per level, so depth 2 gives eight spaces.
                int c = 4 * val();
                StringBuilder sb = new StringBuilder();
                sb.Append(' ', c);
                return sb.ToString();
            }
        }

        /// <summary>
        /// Runs the given action on Dispose; each call to Dispose runs it again, so the returned
        /// object should be disposed exactly once.
        /// </summary>
        internal sealed class ActionDisposable : IDisposable
        {
            readonly Action action;

            public ActionDisposable(Action action)
            {
                if (action == null) throw new ArgumentNullException("action");

                this.action = action;
            }
            Action Action
            {
                [System.Diagnostics.DebuggerStepThrough]
                get { return action; }
            }

            public void Dispose()
            {
                this.Action();
            }
        }

        /// <summary>
        /// Walks up from frame 1 until a frame's declaring type belongs to another assembly.
        /// Example: an application method calls Log.Debug, which calls here. Frame 1 is Log.Debug
        /// in this assembly and frame 2 is the application method, so the logger is named after the
        /// application's assembly.
        /// </summary>
        static string getLoggerName()
        {
            Assembly cur = System.Reflection.Assembly.GetExecutingAssembly();
            Assembly asm = null;
            try
            {
                /* stack frame 0 is the getLoggerName 
                 * stack frame 1 is the real caller
                 * we want the real caller, but if it is called by another Valrira.Bugslayer method, go up more
                 * e.g., if called from Log.Debug(), we want to skip over that and go up the call stack till the 
                 * real caller
                 */
                int frame = 1;
                do
                {
                    StackFrame sf = new StackFrame(frame, true);
                    asm = sf.GetMethod().DeclaringType.Assembly;
                    frame++;
                } while (cur == asm);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("getLoggerName exception {0}", ex.ToString()));
            }

            // Running past the top of the stack, or reaching a frame with no declaring type,
            // throws inside the loop. asm then still holds this assembly or null, so the name
            // falls back to 'root'.
            string loggerName = asm != null && asm != cur ? asm.GetName().Name : "root";
            return loggerName;
        }


        public static void Debug(string message)
        {
            LogInitializer.Configure();

            string loggerName = getLoggerName();
            ILog log = LogManager.GetLogger(loggerName);
            if (log.IsDebugEnabled)
            {
                log.Debug(message);
            }
        }

        /// <summary>
        /// The delegate runs only when debug output is enabled, so costly message text is never
        /// built otherwise; the same holds for the other Func&lt;string&gt; overloads.
        /// </summary>
        public static void Debug(Func<string> fMessage)
        {
            LogInitializer.Configure();

            string loggerName = getLoggerName();
            ILog log = LogManager.GetLogger(loggerName);
            if (log.IsDebugEnabled)
            {
                log.Debug(fMessage());
            }
        }

        static IDisposable TraceOperationImpl(object operation)
        {
            LogInitializer.Configure();
            string loggerName = getLoggerName();
            ILog log = LogManager.GetLogger(loggerName);
            // The indent text is taken before the level is raised, so the entry and exit lines of
            // one operation line up and nested operations print deeper.
            String indent = Indent.indent();
            Stopwatch watch = Stopwatch.StartNew();
            // Written without an IsInfoEnabled check, leaving level filtering to log4net.
            log.Info(string.Format("{0}--> {1}", indent, operation));
            Indent.inc();
            return new ActionDisposable(() =>
            {
                watch.Stop();
                var timeSpan = watch.Elapsed;
                string ret = string.Empty;
                // Under 10 seconds the duration prints as milliseconds, e.g. '1234.5 ms'; from 10
                // seconds up it uses TimeSpan formatting, e.g. '00:00:12.3456789'.
                if (timeSpan.TotalMilliseconds < 10000)
                {
                    ret += timeSpan.TotalMilliseconds + " ms";
                }
                else
                {
                    ret += timeSpan;
                }
                // The level is lowered on whichever thread disposes, since ThreadContext is
                // per-thread.
                Indent.dec();
                log.Info(string.Format("{0}<-- {1}, duration {2}", indent, operation, ret));
            });
        }

        public static IDisposable TraceMethod()
        {
            StackFrame sf = new StackFrame(1, true); // true to get the file and line number
            // Frame 1 is the method that called TraceMethod; the operation text is its reflected
            // type name plus method name, e.g. 'OrderService.Save'.
            MethodBase method = sf.GetMethod();
            Type cls = method.ReflectedType;
            return TraceOperationImpl(cls.Name + "." + method.Name);
        }

        public static IDisposable TraceMethod(object obj)
        {
            StackFrame sf = new StackFrame(1, true);
            MethodBase method = sf.GetMethod();
            Type cls = method.ReflectedType;
            // A non-null argument adds ' - ' and its ToString, e.g. 'OrderService.Save - 42'; null
            // adds nothing.
            return TraceOperationImpl(cls.Name + "." + method.Name + (obj != null ? " - " + obj.ToString() : string.Empty));
        }

        public static IDisposable TraceOperation(object operation)
        {
            return TraceOperationImpl(operation);
       }

        public static void Trace(string message)
        {
            LogInitializer.Configure();

            string loggerName = getLoggerName();
            ILog log = LogManager.GetLogger(loggerName);
            if (log.IsInfoEnabled)
            {
                log.Info(Indent.indent() + message);
            }
        }

        public static void Trace(Func<string> fMessage)
        {
            LogInitializer.Configure();

            string loggerName = getLoggerName();
            ILog log = LogManager.GetLogger(loggerName);
            if (log.IsInfoEnabled)
            {
                log.Info(Indent.indent() + fMessage());
            }
        }

        public static void TraceVar<T>(Expression<Func<T>> expr) {
            // Example: TraceVar(() => count) with count equal to 5 logs 'count = 5'. The
            // expression is compiled and run on every call to read the value.
            Trace(string.Format("{0} = {1}", grepExpression(expr.Body.ToString()), expr.Compile().Invoke()));
        }

        //when the expression is used for the lambda function (to collect the captured variable), the 
        //compiler replaces the actual variable names with a "value(<class name>).<var name>" pattern. 
        //this code will extract just the variable name. It is assuming that only one variable per 
        //expression can be traced.
        internal static string grepExpression(string s) 
        {
            // Copies the text outside each 'value(...).' span. Example: '(value(C).a +
            // value(C).b)' becomes '(a + b)', and text with no 'value(' is returned whole.
            StringBuilder sb = new StringBuilder();
            int i = 0;
            int j = 0;
            do
            {
                j = s.IndexOf("value(", i);
                if (j == -1)
                {
                    sb.Append(s.Substring(i));
                    break;
                }
                sb.Append(s.Substring(i, j-i));
                i = j;
                j = s.IndexOf(").", i);
                if (j == -1)
                {
                    //something wrong - e.g., a syntax that doesn't match our pattern
                    //just return the expression
                    return s;
                }
                i = j + ").".Length;
            } while (true);
            return sb.ToString();
        }

        public static void Trace(Exception e, string message)
        {
            LogInitializer.Configure();

            string loggerName = getLoggerName();
            ILog log = LogManager.GetLogger(loggerName);
            if (log.IsInfoEnabled)
            {
                // The exception is passed as log4net's exception argument instead of being folded
                // into the message text.
                log.Info(Indent.indent() + message, e);
            }
        }

        public static void Trace(Exception e, Func<string> fMessage)
        {
            LogInitializer.Configure();

            string loggerName = getLoggerName();
            ILog log = LogManager.GetLogger(loggerName);
            if (log.IsInfoEnabled)
            {
                log.Info(Indent.indent() + fMessage(), e);
            }
        }

        public static void Error(string message)
        {
            LogInitializer.Configure();

            string loggerName = getLoggerName();
            ILog log = LogManager.GetLogger(loggerName);
            if (log.IsErrorEnabled)
            {
                log.Error(message);
            }
       }

        public static void Error(Func<string> fMessage)
        {
            LogInitializer.Configure();

            string loggerName = getLoggerName();
            ILog log = LogManager.GetLogger(loggerName);
            if (log.IsErrorEnabled)
            {
                log.Error(fMessage());
            }
        }

        public static void Error(Exception e)
        {
            LogInitializer.Configure();

            string loggerName = getLoggerName();
            ILog log = LogManager.GetLogger(loggerName);
            if (log.IsErrorEnabled)
            {
                // The exception's Message doubles as the log text.
                log.Error(e.Message, e);
            }
        }

        public static void Error(Exception e, string message)
        {
            LogInitializer.Configure();

            string loggerName = getLoggerName();
            ILog log = LogManager.GetLogger(loggerName);
            if (log.IsErrorEnabled)
            {
                log.Error(message, e);
            }
        }

        public static void Error(Exception e, Func<string> fMessage)
        {
            LogInitializer.Configure();

            string loggerName = getLoggerName();
            ILog log = LogManager.GetLogger(loggerName);
            if (log.IsErrorEnabled)
            {
                log.Error(fMessage(), e);
            }
        }
    }
}
