/*
 * Builds and runs a generic host that can run as a Windows service. It reads an optional JSON file
 * that reloads on change, writes plain-text file logs into a folder per version and per start day,
 * and registers HTTP clients, the balancing service, the TCP server and the option objects. After
 * building, it starts the balancing service explicitly and then blocks in Run.
 */
using LoadBalancer.HttpClients;
using LoadBalancer.Options;
using LoadBalancer.Services.Balancing;
using LoadBalancer.Tcp;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using System.Text;
using Welletec.Plm.Common.Protect;

internal class Program
{
    private static void Main(string[] args)
    {
        // Lets Encoding.GetEncoding return legacy code-page encodings, which .NET does not provide
        // by default.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // A Windows service starts in the system directory, so this must run first: the relative
        // JSON path and the folder-based service name below depend on it.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        
        var hostBuilder = Host.CreateDefaultBuilder(args);
        
        hostBuilder.UseWindowsService();
        hostBuilder.ConfigureHostConfiguration(config =>
        {
            config.AddJsonFile("LoadBalancer.json", optional: true, reloadOnChange: true);
        });
        hostBuilder.ConfigureLogging((hostContext, logging) =>
        {
            var currentDate = DateTime.Now.ToString("yyyy-MM-dd");
            using (var process = System.Diagnostics.Process.GetCurrentProcess())
            {
                var mainModuleName = process.ProcessName;
                // Example: folder "Balancer" and process "LB.Host" give "Balancer-LB-Host",
                // because dots become dashes.
                var serviceName = $"{new DirectoryInfo(Directory.GetCurrentDirectory()).Name}-{mainModuleName}".Replace(".", "-");
                var currentVersion = typeof(Program).Assembly.GetName().Version;
                
                // Both branches add a Major.Minor.Build folder and a day folder. The date is read
                // once at startup, so a long-running process keeps logging into the folder for the
                // day it started.
                var logFolder = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows)
                    ? Path.Combine([Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WELLETEC", "LOODSMAN", "Logs", "LoadBalancer", $"LoadBalancer {currentVersion.Major}.{currentVersion.Minor}.{currentVersion.Build}", $"{currentDate}_{serviceName}" ])
                    : Path.Combine("/var/log/welletec/loodsman/load-balancer", $"load-balancer-{currentVersion.Major}.{currentVersion.Minor}.{currentVersion.Build}", $"{currentDate}_{serviceName}" );

                var logFilePath = Path.Combine(logFolder, "LoadBalancer.log");
                // Per-category levels come from Logging:LogLevel. Size and count limits default to
                // 100 MB and 7 files unless the Serilog section overrides them.
                logging.AddFile(
                    logFilePath,
                    LogLevel.Information,
                    hostContext.Configuration.GetSection("Logging:LogLevel").Get<Dictionary<string, LogLevel>>(),
                    isJson: false,
                    fileSizeLimitBytes: hostContext.Configuration.GetValue("Serilog:FileSizeLimitBytes", 100* 1024 * 1024),
                    retainedFileCountLimit: hostContext.Configuration.GetValue("Serilog:RetainedFileCountLimit", 7),
                    outputTemplate: "{Timestamp:HH:mm:ss:fff}\t[{Level:u4}] {SourceContext:l}:{NewLine}\t{Message}{NewLine}{Exception}");
            }
        });
        hostBuilder.ConfigureServices((hostContext, sc) =>  
        {  
            sc.AddHttpClient<ICodServiceHttpClient, CodServiceHttpClient>();  
            sc.AddHttpClient<ILoadTrackerHttpClient, LoadTrackerHttpClient>();  

            sc.AddSingleton<BalancingService>();  
            sc.AddSingleton<TrackerDataProviderThreadFactory>();  
            sc.AddSingleton(new ServerLicense(716));
            sc.AddTransient<TcpServer>();  
            
            var environmentVariablesOptions = hostContext.Configuration.Get<EnvironmentVariablesOptions>();  
            // Falls back to default option values when the BalancerOptions section is absent.
            var balancerOptions = hostContext.Configuration.GetSection(nameof(BalancerOptions)).Get<BalancerOptions>() ?? new BalancerOptions();
            
            sc.AddSingleton(environmentVariablesOptions);  
            sc.AddSingleton(balancerOptions);  
        });
        var host = hostBuilder.Build();  
        // BalancingService is registered as a plain singleton rather than a hosted service, so it
        // must be resolved and started by hand before Run.
        host.Services.GetRequiredService<BalancingService>().Start();  
        host.Run(); 
    }
}
