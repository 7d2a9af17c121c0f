/*
 * Checks that settings start empty and that a saved login and output folder are read back by a
 * fresh Settings instance.
 */
using System;
using System.IO;
using WildLifeLauncher.Properties;
using Xunit;

namespace WildLifeLauncher.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void FirstStartIsEmptyAndSavedLoginAndFolderSurviveARestart()
        {
            //The user's settings file goes under a new folder
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);
            // These values are empty because the new folder has no settings file yet, as on a
            // first start.
            Assert.Equal("", Settings.Default.lastAccessToken);
            Assert.Equal("", Settings.Default.lastOutputPath);

            DateTime received = new DateTime(2026, 12, 1, 10, 30, 0);
            Settings.Default.lastAccessToken = "access";
            Settings.Default.lastRefreshToken = "refresh";
            Settings.Default.lastTokenTimeReceived = received;
            Settings.Default.lastOutputPath = "/games";
            Settings.Default.Save();

            // A new instance loads what Save wrote, as the next start of the program would, so
            // each saved value must come back unchanged.
            Settings nextStart = new Settings();
            Assert.Equal("access", nextStart.lastAccessToken);
            Assert.Equal("refresh", nextStart.lastRefreshToken);
            Assert.Equal(received, nextStart.lastTokenTimeReceived);
            Assert.Equal("/games", nextStart.lastOutputPath);
        }
    }
}
