/*
 * Checks that SaveSettings stores ServerName, Port, WorkPlaceNum and RunAutomatically, and that
 * ReadSettings replaces unsaved changes with the stored values. ServiceSettings.Current is a
 * shared instance that the server link tests also write WorkPlaceNum to.
 */
using NetExamClient.Settings;
using Xunit;

namespace NetExamClient.Tests
{
    public class ServiceSettingsTests
    {
        [Fact]
        public void SavedValuesSurviveAFreshReadAndUnsavedOnesDoNot()
        {
            var settings = ServiceSettings.Current;
            settings.ServerName = "exam-server";
            settings.Port = 9001;
            settings.WorkPlaceNum = 7;
            settings.RunAutomatically = true;
            settings.SaveSettings();

            // Each value differs from the saved one, so a read that kept the in-memory values
            // would fail every assertion.
            settings.ServerName = "elsewhere";
            settings.Port = 1;
            settings.WorkPlaceNum = 2;
            settings.RunAutomatically = false;
            settings.ReadSettings();

            Assert.Equal("exam-server", settings.ServerName);
            Assert.Equal(9001, settings.Port);
            Assert.Equal(7, settings.WorkPlaceNum);
            Assert.True(settings.RunAutomatically);
        }
    }
}
