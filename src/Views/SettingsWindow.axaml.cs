/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace LanriNor.Launcher.Views;

public partial class SettingsWindow : UserControl
{
    public SettingsWindow()
    {
        // Named controls from the markup exist only after this call.
        InitializeComponent();
    }
}
