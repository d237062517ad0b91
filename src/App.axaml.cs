using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using CompiledAvaloniaXaml;
using Microsoft.Extensions.DependencyInjection;
using LanriNor.Launcher.ViewModels;
using LanriNor.Launcher.Views;

namespace LanriNor.Launcher;

public partial class App : Application
{
    /// <summary>
    /// Set by Program before Avalonia starts.
    /// </summary>
    public static IServiceProvider? Services { get; private set; }

    public static void SetServices(IServiceProvider services) => Services = services;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);

        // The launcher's theme is built in code (CompiledAvaloniaXaml); its builders share one
        // provider whose root object is the application.
        var provider = new Styles_Tokens.XamlIlContext.Context<App>(
            XamlIlRuntimeHelpers.CreateRootServiceProviderV2(),
            new object[] { Styles_Tokens.NamespaceInfo.Singleton },
            "avares://Pelbelix-Launcher/App.axaml") { RootObject = this };

        Resources.MergedDictionaries.Add(Styles_Tokens.Build(provider));
        Styles.Add(SharedStyles.BuildButtonStyles(provider));
        Styles.Add(SharedStyles.BuildVersionStyles(provider));
        SharedStyles.PopulateLinkStyles(provider, Styles);
        SettingsStyles.PopulateSettings(provider, Styles);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new ShellWindow
            {
                DataContext = Services!.GetRequiredService<ShellWindowViewModel>()
            };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
