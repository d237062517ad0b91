/*
 * Builds views for ReactiveUI view models: two view models map to fixed windows, and any other is
 * looked up by replacing "ViewModel" in its type name with "View".
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using ReactiveUI;
using System;
using LanriNor.Launcher.ViewModels;
using LanriNor.Launcher.Views;

namespace LanriNor.Launcher;

public class ViewLocator : IDataTemplate
{

    public Control Build(object data)
    {
        if (data is null)
            return new TextBlock { Text = "View not found: null" };

        return data switch
        {
            MainWindowViewModel => new MainWindow(),
            SettingsViewModel   => new SettingsWindow(),
            _                   => CreateDefaultView(data),
        };
    }

    private Control CreateDefaultView(object data)
    {
        // Replaces every occurrence, so LanriNor.Launcher.ViewModels.ShellWindowViewModel becomes
        // LanriNor.Launcher.Views.ShellWindowView.
        var name     = data.GetType().FullName!.Replace("ViewModel", "View");
        var viewType = Type.GetType(name);

        return viewType is not null
            ? (Control)Activator.CreateInstance(viewType)!
            : new TextBlock { Text = $"View not found for {data}" };
    }

    public bool Match(object? data) => data is ReactiveObject;
}
