/*
 * Fills the static ConfigHelper.Config from appsettings.json, optionally starts downtime
 * monitoring, and then runs the web host as a Windows service. The order matters: the database
 * type and check interval must be set before StartSLA reads them, and Port must be set before
 * CreateHostBuilder builds the URL.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.UserSecrets;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using RalleLor.TMS.CRIMS.Service.Helper;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.AspNetCore.Http;
using System.Net.NetworkInformation;

namespace RalleLor.TMS.CRIMS.Service
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var configuration = new ConfigurationBuilder()
               .AddJsonFile("appsettings.json").Build();

            ConfigHelper.Config.WriteLogOnConsole = true;

            ConfigHelper.Config.Port = configuration.GetSection("Port").Value;
            ConfigHelper.Config.LogPath = configuration.GetSection("LogPath").Value;
            // Convert.ToInt32 returns 0 for a missing value, which would make the monitor loop
            // sleep 0 ms between passes.
            ConfigHelper.Config.CheckHardwareDowntime = Convert.ToInt32(configuration.GetSection("CheckHardwareDowntime").Value);
            // Only the exact text "1" enables the monitor.
            ConfigHelper.Config.ActivateDowntimeMonitor = configuration.GetSection("ActivateDowntimeMonitor").Value == "1";

            ConfigHelper.Config.ServerConString = configuration.GetSection("Connection").Value;
            // The Connection value is a format string whose {0} and {1} receive DbUser and
            // DbPassword.
            ConfigHelper.Config.ServerConString = String.Format(ConfigHelper.Config.ServerConString, configuration.GetSection("DbUser").Value, configuration.GetSection("DbPassword").Value);
            // Enum.Parse throws when the value is missing or is not a member name, which stops
            // Main before the host starts.
            ConfigHelper.Config.ServerDbType = Enum.Parse<ConfigHelper.DbConnectionType>(configuration.GetSection("ServerDbType").Value);
            ConfigHelper.Config.Drive = configuration.GetSection("Drive").Value;
            ConfigHelper.Config.Seperator = System.IO.Path.DirectorySeparatorChar.ToString();

            if (ConfigHelper.Config.ActivateDowntimeMonitor)
            {
                // Starts before the host is built, so monitoring runs alongside the web host.
                HardwareDowntime.StartSLA();
            }

            CreateHostBuilder(args).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .UseWindowsService()
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder
                        .UseStartup<Startup>()
                        .UseUrls($"http://*:{ConfigHelper.Config.Port}");
                })
                .ConfigureServices((hostContext, services) =>
                {
                    // Exposes the host's configuration through the shared static config.
                    ConfigHelper.Config.Configuration = hostContext.Configuration;
                });
    }
}
