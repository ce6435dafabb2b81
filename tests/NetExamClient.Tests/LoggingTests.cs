/*
 * Writes one line through ServiceSettings.LoggerWrite and one through Trace, with the client's
 * logger listening, under the shipped NLog.config. It then checks that both lines reach a log file
 * in a folder the test owns, which the finally block deletes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using NetExamClient.Settings;
using NLog;
using NLog.Config;
using NLog.Layouts;
using Xunit;

namespace NetExamClient.Tests
{
    public class LoggingTests
    {
        [Fact]
        public void LoggerWriteAndTraceOutputReachTheShippedLog()
        {
            // The shipped NLog.config, with the folder App.ConfigureLogger sets made the test's own.
            var folder = "NetExamClient.Tests-" + Guid.NewGuid().ToString("N");
            var config = new XmlLoggingConfiguration(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NLog.config"));
            config.Variables["ClientParentDirectory"] = (SimpleLayout)folder;
            LogManager.Configuration = config;
            var logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), folder);
            Trace.Listeners.Add(ServiceSettings.LoggerInstance);
            try
            {
                ServiceSettings.LoggerWrite("page shown");
                Trace.WriteLine("caching option: true");
                // Dropping the configuration closes NLog's targets, which flushes the file before
                // it is read.
                LogManager.Configuration = null;

                // All .log files at any depth are joined, so the check does not depend on file
                // names.
                var text = string.Concat(Directory.GetFiles(logs, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));
                Assert.Contains("page shown", text);
                Assert.Contains("caching option: true", text);
            }
            finally
            {
                Trace.Listeners.Remove(ServiceSettings.LoggerInstance);
                LogManager.Configuration = null;
                if (Directory.Exists(logs)) Directory.Delete(logs, true);
            }
        }
    }
}
