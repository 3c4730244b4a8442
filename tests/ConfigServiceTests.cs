/*
 * xUnit tests for ConfigService. Each test instance creates its own temporary folder in the
 * constructor and deletes it in Dispose. Write always puts launcher.json in that folder, so
 * resolved paths are checked against it. The first test instead loads the launcher.json that sits
 * beside the test assembly.
 */
using System;
using System.IO;
using BigPlatformLauncher.Models;
using BigPlatformLauncher.Services;
using Xunit;

namespace BigPlatformLauncher.Tests
{
    public sealed class ConfigServiceTests : IDisposable
    {
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "bpl-config-" + Guid.NewGuid().ToString("N"));

        public ConfigServiceTests()
        {
            Directory.CreateDirectory(_directory);
        }

        public void Dispose()
        {
            // Deletes recursively, so files written by a test don't block the cleanup.
            Directory.Delete(_directory, true);
        }

        [Fact]
        public void ShippedConfigurationLoadsWithARouteBetweenItsTwoApplications()
        {
            // Reads the configuration file found in the test run's base directory.
            var service = new ConfigService(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.json"));
            RootConfiguration configuration = service.Load();

            Assert.Equal(LauncherConfiguration.DefaultPipeName, configuration.Launcher.PipeName);
            Assert.Equal(30, configuration.Launcher.DefaultTimeoutSeconds);
            Assert.True(configuration.Launcher.LoadingVideoMuted);
            Assert.Equal(2, configuration.Applications.Count);
            RouteConfiguration route = Assert.Single(configuration.Routes);
            Assert.Equal(configuration.Applications[0].Id, route.SourceAppId);
            Assert.Equal(configuration.Applications[1].Id, route.TargetAppId);
            Assert.Equal("Hide", route.SourceAction);
            // Because the configuration sits in the base directory, "logs" resolves to a logs
            // folder inside it.
            Assert.Equal(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs"),
                service.ResolvePath(configuration.Launcher.LogDirectory));
        }

        [Fact]
        public void MissingValuesAreFilledAndPathsResolveAgainstTheFilesFolder()
        {
            // A timeout of 0 must become 30, and the missing PipeName, LogDirectory and Routes
            // must be filled by Load.
            string path = Write("{\"Launcher\":{\"DefaultTimeoutSeconds\":0},\"Applications\":[{\"Id\":\"a\",\"ExecutablePath\":\"bin/a.exe\"},{\"Id\":\"b\",\"ExecutablePath\":\"b.exe\",\"WorkingDirectory\":\"work\"}]}");
            var service = new ConfigService(path);
            RootConfiguration configuration = service.Load();

            Assert.Equal(LauncherConfiguration.DefaultPipeName, configuration.Launcher.PipeName);
            Assert.Equal(30, configuration.Launcher.DefaultTimeoutSeconds);
            Assert.Equal("logs", configuration.Launcher.LogDirectory);
            Assert.Empty(configuration.Routes);
            ApplicationConfiguration first = configuration.Applications[0];
            Assert.Equal(Path.Combine(_directory, "bin", "a.exe"), service.ResolveExecutablePath(first));
            // The first application has no WorkingDirectory, so it falls back to the executable's
            // folder, bin.
            Assert.Equal(Path.Combine(_directory, "bin"), service.ResolveWorkingDirectory(first));
            Assert.Equal(Path.Combine(_directory, "work"), service.ResolveWorkingDirectory(configuration.Applications[1]));
            // A blank path comes back unchanged instead of being resolved to the folder.
            Assert.Equal(string.Empty, service.ResolvePath(string.Empty));
        }

        /// <summary>
        /// The three cases are a whitespace id, "a" and "A" counting as a repeat because ids ignore
        /// case, and truncated JSON wrapped as a format error; ThrowsAny is used because Load
        /// throws InvalidDataException for all three.
        /// </summary>
        [Theory]
        [InlineData("{\"Applications\":[{\"Id\":\" \"}]}", "Id")]
        [InlineData("{\"Applications\":[{\"Id\":\"a\"},{\"Id\":\"A\"}]}", "重复")]
        [InlineData("{\"Applications\":[", "格式错误")]
        public void InvalidFilesThrowWithTheProblemNamed(string json, string named)
        {
            var exception = Assert.ThrowsAny<Exception>(() => new ConfigService(Write(json)).Load());
            Assert.Contains(named, exception.Message);
        }

        [Fact]
        public void MissingFileThrows()
        {
            // Throws requires exactly FileNotFoundException, which Load raises before any reading.
            Assert.Throws<FileNotFoundException>(() => new ConfigService(Path.Combine(_directory, "none.json")).Load());
        }

        private string Write(string json)
        {
            string path = Path.Combine(_directory, "launcher.json");
            File.WriteAllText(path, json);
            return path;
        }
    }
}
