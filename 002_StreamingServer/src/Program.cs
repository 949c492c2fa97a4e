/*
 * Runs a web app that can also run as a Windows service. It loads zalnomex.init.json, binds its
 * StreamingOptions section into a singleton, starts StreamingWorker in the background and serves
 * Startup's pipeline. The content root is the executable's folder, so the default wwwroot lies
 * beside it, the same folder the worker writes to.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using StreamingServer.Model;
using System;
using Microsoft.Extensions.Hosting.WindowsServices;

namespace StreamingServer
{
    public class Program
    {
        public static void Main(string[] args)
        {
            try
            {
                Console.WriteLine(AppContext.BaseDirectory);
                IHost host = CreateHostBuilder(args).Build();
                host.Run();
            }
            catch (Exception)
            {
                throw;
            }
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .UseContentRoot(AppContext.BaseDirectory)
                .UseWindowsService()
                .ConfigureAppConfiguration(hostContext =>
               {
                   // Passing false makes the file required, so startup fails without it.
                   // Reload-on-change has no effect on the worker, because the options are read
                   // once below.
                   hostContext.AddJsonFile(@"zalnomex.init.json", false, true);
               })
               .ConfigureServices((hostContext, services) =>
               {
                   IConfiguration settings = hostContext.Configuration;
                   // This binds one snapshot of the section. The worker reads only Endpoint and
                   // Sucursal from it.
                   StreamingOptions options = settings.GetSection("StreamingOptions").Get<StreamingOptions>();
                   services.AddSingleton<StreamingOptions>(options);
                   services.AddHostedService<StreamingWorker>();
               })
               .ConfigureWebHostDefaults(webBuilder =>
               {
                   webBuilder.UseStartup<Startup>();
               });
    }
}
