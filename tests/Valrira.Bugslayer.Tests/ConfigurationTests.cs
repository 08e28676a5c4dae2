/*
 * Tests which log4net configuration the library picks up and where file logs land. Each run
 * happens in a fresh AppDomain or ASP.NET host over a temporary folder of copied assemblies. The
 * message crosses the domain boundary as domain data and is logged from a static callback. The
 * domain is then unloaded, and the test reads the files the run wrote.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Hosting;
using Valrira.Bugslayer.Logging;
using Xunit;

namespace Valrira.Bugslayer.Tests
{
    /// <summary>
    /// Configuration runs once per AppDomain, so each case logs from a new domain whose base
    /// directory is a temporary folder holding the assemblies.
    /// </summary>
    public class ConfigurationTests
    {
        [Fact]
        public void EmbeddedDefaultLogsToApplicationData()
        {
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Valrira.Bugslayer", "Valrira.Bugslayer.log");
            // Only text appended after the log's current end is read, so earlier runs do not
            // affect the check.
            long before = File.Exists(log) ? new FileInfo(log).Length : 0;
            string id = Guid.NewGuid().ToString();

            TraceInNewDomain(Captured.NewFolder(), id);

            string added = Captured.ReadShared(log, before);
            // The configuration notice must come before the traced id; if either is missing,
            // IndexOf gives -1 and the range check fails.
            Assert.InRange(added.IndexOf("XmlConfigurator configured with Valrira.Bugslayer integrated config"), 0, added.IndexOf(id));
        }

        [Fact]
        public void FirstFoundConfigurationWins()
        {
            string folder = Captured.NewFolder();
            File.WriteAllText(Path.Combine(folder, "Valrira.Bugslayer.log4net.xml"), Log4NetSection("log4net.Appender.FileAppender", "xml.log"));
            // The app.config registers the log4net section handler so that the same element can be
            // read from there.
            File.WriteAllText(Path.Combine(folder, "app.config"), "<configuration><configSections><section name=\"log4net\" type=\"log4net.Config.Log4NetConfigurationSectionHandler, log4net\" /></configSections>" + Log4NetSection("log4net.Appender.FileAppender", "config.log") + "</configuration>");
            TraceInNewDomain(folder, "xml wins");
            // With the XML file gone, the second domain falls back to app.config.
            File.Delete(Path.Combine(folder, "Valrira.Bugslayer.log4net.xml"));
            TraceInNewDomain(folder, "config wins");

            // Each file holds only its own run's line, so neither source was used in the other
            // run.
            Assert.Equal("xml wins\n", File.ReadAllText(Path.Combine(folder, "xml.log")));
            Assert.Equal("config wins\n", File.ReadAllText(Path.Combine(folder, "config.log")));
        }

        [Fact]
        public void AspNetAppenderMapsTheFileIntoTheApplication()
        {
            string folder = Captured.NewFolder();
            // The ASP.NET host loads assemblies from the bin folder under the application root.
            CopyAssemblies(Path.Combine(folder, "bin"));
            File.WriteAllText(Path.Combine(folder, "Valrira.Bugslayer.log4net.xml"), Log4NetSection("Valrira.Bugslayer.Logging.AspNetRollingFileAppender, Valrira.Bugslayer", "~/App_Data/app.log"));
            string id = Guid.NewGuid().ToString();

            var host = (AspNetApplication)ApplicationHost.CreateApplicationHost(typeof(AspNetApplication), "/", folder);
            host.TraceInRequest(id);

            // The ~ resolves to the application folder passed to CreateApplicationHost.
            Assert.Equal(id + "\n", Captured.ReadShared(Path.Combine(folder, "App_Data", "app.log")));
        }

        public class AspNetApplication : MarshalByRefObject
        {
            public void TraceInRequest(string message)
            {
                // The message is logged while HttpContext.Current is set, as it would be inside a
                // request.
                HttpContext.Current = new HttpContext(new SimpleWorkerRequest("", "", new StringWriter()));
                Log.Trace(message);
            }
        }

        private static string Log4NetSection(string appenderType, string file)
        {
            // One appender of the given type writes bare messages to the given file, and the root
            // logger sends DEBUG and above to it.
            return "<log4net><appender name=\"File\" type=\"" + appenderType + "\"><file value=\"" + file + "\" />"
                + "<layout type=\"log4net.Layout.PatternLayout\"><conversionPattern value=\"%message%newline\" /></layout></appender>"
                + "<root><level value=\"DEBUG\" /><appender-ref ref=\"File\" /></root></log4net>";
        }

        private static void TraceInNewDomain(string folder, string message)
        {
            CopyAssemblies(folder);
            var setup = new AppDomainSetup { ApplicationBase = folder, ConfigurationFile = Path.Combine(folder, "app.config") };
            AppDomain domain = AppDomain.CreateDomain(message, null, setup);
            try
            {
                domain.SetData("message", message);
                // DoCallBack takes a delegate with no arguments, so the message travels as domain
                // data.
                domain.DoCallBack(TraceMessage);
            }
            finally
            {
                // Unloading in finally ends the domain even when logging throws, so the next run
                // configures afresh.
                AppDomain.Unload(domain);
            }
        }

        private static void TraceMessage()
        {
            Log.Trace((string)AppDomain.CurrentDomain.GetData("message"));
        }

        private static void CopyAssemblies(string folder)
        {
            Directory.CreateDirectory(folder);
            foreach (Type type in new[] { typeof(ConfigurationTests), typeof(Log), typeof(log4net.LogManager) })
            {
                // Overwriting lets the same folder be prepared twice, as
                // FirstFoundConfigurationWins does.
                File.Copy(type.Assembly.Location, Path.Combine(folder, Path.GetFileName(type.Assembly.Location)), true);
            }
        }
    }
}
