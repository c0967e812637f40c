/*
 * Runs Worker as a hosted service that can also run as a Windows service. It adds an optional
 * appSettings.json under the common application data folder after the default sources, so its
 * values override theirs, and it binds the Syvidex_Config section to options.
 */
using System;
using System.IO;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace in_ad_sync_worker
{
    public class Program
    {
        public static void Main(string[] args)
        {
            Host.CreateDefaultBuilder(args)
                .UseWindowsService()
                .ConfigureAppConfiguration(config =>
                {
                    config.AddJsonFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Syvidex\\ADSync\\appSettings.json"), optional: true);
                })
                .ConfigureServices((hostContext, services) =>
                {
                    services.Configure<Syvidex_Config>(hostContext.Configuration.GetSection("Syvidex_Config"));
                    services.AddHostedService<Worker>();
                })
                .Build()
                .Run();
        }
    }
}
