using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using BigPlatformLauncher.Models;

namespace BigPlatformLauncher.Services
{
    /// <summary>
    /// Reads launcher.json and resolves the paths in it against the file's own folder, so the
    /// launcher works wherever it is installed.
    /// </summary>
    public sealed class ConfigService
    {
        public ConfigService(string configPath)
        {
            ConfigPath = Path.GetFullPath(configPath);
        }

        public string ConfigPath { get; private set; }

        /// <summary>
        /// Fills every value the controller relies on, so no caller has to check for missing
        /// sections; errors throw with a message the management window can show as is.
        /// </summary>
        public RootConfiguration Load()
        {
            if (!File.Exists(ConfigPath))
            {
                throw new FileNotFoundException("找不到配置文件：" + ConfigPath, ConfigPath);
            }

            RootConfiguration configuration;
            try
            {
                configuration = new JavaScriptSerializer().Deserialize<RootConfiguration>(
                    File.ReadAllText(ConfigPath, Encoding.UTF8));
            }
            catch (Exception exception)
            {
                throw new InvalidDataException("配置文件格式错误：" + exception.Message, exception);
            }

            configuration = configuration ?? new RootConfiguration();
            configuration.Launcher = configuration.Launcher ?? new LauncherConfiguration();
            configuration.Applications = configuration.Applications ?? new List<ApplicationConfiguration>();
            configuration.Routes = configuration.Routes ?? new List<RouteConfiguration>();

            LauncherConfiguration launcher = configuration.Launcher;
            if (string.IsNullOrWhiteSpace(launcher.PipeName))
            {
                launcher.PipeName = LauncherConfiguration.DefaultPipeName;
            }
            if (launcher.DefaultTimeoutSeconds <= 0)
            {
                launcher.DefaultTimeoutSeconds = 30;
            }
            if (string.IsNullOrWhiteSpace(launcher.LogDirectory))
            {
                launcher.LogDirectory = "logs";
            }

            // Ids compare ignoring case everywhere, so two spellings of one id are a repeat.
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ApplicationConfiguration application in configuration.Applications)
            {
                if (string.IsNullOrWhiteSpace(application.Id))
                {
                    throw new InvalidDataException("配置文件中有程序缺少 Id");
                }
                if (!ids.Add(application.Id))
                {
                    throw new InvalidDataException("配置文件中的程序 Id 重复：" + application.Id);
                }
            }

            return configuration;
        }

        /// <summary>
        /// A relative path is taken against the configuration file's folder, not the current
        /// directory, which differs when the launcher is started from a shortcut.
        /// </summary>
        public string ResolvePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return path;
            }

            string expanded = Environment.ExpandEnvironmentVariables(path);
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(ConfigPath), expanded));
        }

        public string ResolveExecutablePath(ApplicationConfiguration application)
        {
            return ResolvePath(application.ExecutablePath);
        }

        public string ResolveWorkingDirectory(ApplicationConfiguration application)
        {
            if (!string.IsNullOrWhiteSpace(application.WorkingDirectory))
            {
                return ResolvePath(application.WorkingDirectory);
            }

            string executablePath = ResolveExecutablePath(application);
            return string.IsNullOrWhiteSpace(executablePath) ? executablePath : Path.GetDirectoryName(executablePath);
        }
    }
}
