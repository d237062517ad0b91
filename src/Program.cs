/*
 * Starts the app: Velopack's startup handling runs first, then a generic host is built with NLog
 * as the only logging provider and a container of launcher services. Its service provider is
 * handed to App, the Avalonia desktop lifetime runs until the windows close, and the host is
 * stopped before the exit code is returned.
 */
using System;
using System.Net.Http;
using Avalonia;
using Avalonia.ReactiveUI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NLog;
using NLog.Extensions.Logging;
using LanriNor.Launcher.Interfaces;
using LanriNor.Launcher.Models;
using LanriNor.Launcher.Services;
using LanriNor.Launcher.ViewModels;
using Velopack;

namespace LanriNor.Launcher;

internal class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        VelopackBootstrap();

        // Set before the host is built, so it exists before NLog is added as the logging provider.
        GlobalDiagnosticsContext.Set("LogsDirectory", PlatformConfig.GetLogsDirectory());

        using var host = Host.CreateDefaultBuilder()
            .ConfigureLogging(b => b.ClearProviders().AddNLog(new NLogProviderOptions
                                    {
                                      ParseMessageTemplates = true,
                                    }))
            .ConfigureServices((ctx, s) =>
            {
                s.AddSingleton<IFileManager,     FileManager>();
                s.AddSingleton<ILanguageManager, LanguageManager>();
                // A factory is used because ConfigManager also takes the config file path, a
                // string the container cannot resolve.
                s.AddSingleton<IConfigManager>(sp => new ConfigManager(
                                                   PlatformConfig.GetConfigFilePath(), sp.GetRequiredService<IFileManager>(),
                                                   sp.GetRequiredService<ILanguageManager>(), sp.GetRequiredService<ILogger<ConfigManager>>()));
                s.AddSingleton<IGameProfileService, GameProfileService>();
                s.AddSingleton<IGameManager,        GameManager>();
                s.AddSingleton<IUpdateEngine,       UpdateEngine>();
                s.AddSingleton<ILauncherCore,       LauncherCore>();
                // One shared HttpClient for the whole app, with a 10-second request timeout.
                s.AddSingleton(new HttpClient { Timeout = TimeSpan.FromSeconds(10) });

                // View models are transient, so each resolution gets a fresh instance.
                s.AddTransient<MainWindowViewModel>();
                s.AddTransient<ShellWindowViewModel>();
                s.AddTransient<SettingsViewModel>();
            })
            .Build();

        App.SetServices(host.Services);

        var exitCode = BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        // Wait blocks until the host has stopped before the Avalonia exit code is returned.
        host.StopAsync().Wait();
        return exitCode;
    }

    private static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
                     .UsePlatformDetect()
                     .UseReactiveUI();

    private static void VelopackBootstrap() => VelopackApp.Build().Run();
}
