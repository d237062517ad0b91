/*
 * Checks the application's theme resources and the settings view's pointer handling under the
 * headless platform. The first test resolves brush, colour and font resources from
 * Application.Current. The second shows a real SettingsWindow bound to the shell's settings view
 * model and clicks its slider and toggle with simulated mouse input.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;
using LanriNor.Launcher.Models;
using LanriNor.Launcher.Views;

namespace Launcher.Tests;

public class ThemeTests
{
    [AvaloniaFact]
    public void Theme_brushes_take_their_colours_and_the_Inter_font_is_found()
    {
        var app = Application.Current!;
        var green = Assert.IsAssignableFrom<ISolidColorBrush>(app.FindResource("Brush.Green"));
        // The brush's colour must equal the Clr.Green resource.
        Assert.Equal(app.FindResource("Clr.Green"), green.Color);

        var inter = Assert.IsType<FontFamily>(app.FindResource("Font.Inter"));
        // The font resource must resolve to a real glyph typeface whose family name is Inter.
        Assert.True(FontManager.Current.TryGetGlyphTypeface(new Typeface(inter), out var glyphs));
        Assert.Equal("Inter", glyphs.FamilyName);
    }

    [AvaloniaFact]
    public async Task The_settings_slider_and_toggle_answer_the_pointer()
    {
        using var harness = new Harness();
        harness.PointAt(GameProfileRegistry.PelbelixGG);
        var shell = harness.CreateShell();
        await Wait.Until(() => shell.IsReady, "the configuration to load");
        // Fills the settings view model from the loaded config without navigating to it through
        // the shell.
        await harness.Config.LoadConfigAsync();
        await shell.Settings.ReloadSettingsAsync();
        var window = new Window { Width = 1280, Height = 720, Content = new SettingsWindow { DataContext = shell.Settings } };
        window.Show();

        void Click(Control control, double fractionX)
        {
            // The point is given in the control's coordinates and translated into the window's,
            // because the headless mouse events are sent to the window.
            var point = control.TranslatePoint(new Point(control.Bounds.Width * fractionX, control.Bounds.Height / 2), window)!.Value;
            window.MouseDown(point, MouseButton.Left);
            window.MouseUp(point, MouseButton.Left);
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        }

        var slider = window.GetVisualDescendants().OfType<Slider>().Single();
        // A click at 30 percent of the slider's width is expected to land on index 3, shown as "1
        // MB/s".
        Click(slider, 0.3);
        Assert.Equal(3, shell.Settings.DownloadLimitIndex);
        Assert.Equal("1 MB/s", shell.Settings.DownloadLimitText);

        var toggle = window.GetVisualDescendants().OfType<CheckBox>().Single();
        Assert.True(shell.Settings.AutoCheckUpdates);
        Click(toggle, 0.5);
        Assert.False(shell.Settings.AutoCheckUpdates);
        window.Close();
    }
}
