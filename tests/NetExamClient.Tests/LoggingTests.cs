using System.Diagnostics;
using NetExamClient.Settings;
using NLog;
using NLog.Config;
using NLog.Targets;
using Xunit;

namespace NetExamClient.Tests
{
    public class LoggingTests
    {
        [Fact]
        public void LoggerWriteAndTraceOutputReachTheLog()
        {
            var log = new MemoryTarget { Layout = "${message}" };
            var config = new LoggingConfiguration();
            config.AddRuleForAllLevels(log);
            LogManager.Configuration = config;
            Trace.Listeners.Add(ServiceSettings.LoggerInstance);
            try
            {
                ServiceSettings.LoggerWrite("page shown");
                Trace.WriteLine("caching option: true");
                LogManager.Flush();

                Assert.Contains("page shown", log.Logs);
                Assert.Contains("caching option: true", log.Logs);
            }
            finally
            {
                Trace.Listeners.Remove(ServiceSettings.LoggerInstance);
                LogManager.Configuration = null;
            }
        }
    }
}
