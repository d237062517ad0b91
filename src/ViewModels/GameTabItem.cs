/*
 * Wraps a game profile and its icon as one launcher tab, fixing the label's font and margin once
 * at construction. Afterwards only the selection flag changes, and it notifies bound views.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ReactiveUI;
using LanriNor.Launcher.Models;
using System;

namespace LanriNor.Launcher.ViewModels;

public class GameTabItem : ReactiveObject
{
    private static readonly Thickness DefaultTabNameMargin = new(5);
    private static readonly Thickness MegaladderTabNameMargin = new(5, 0, 5, 5);

    private bool _isSelected;

    public GameProfile Profile { get; }
    public Bitmap TabIcon { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => this.RaiseAndSetIfChanged(ref _isSelected, value);
    }

    public string DisplayName => Profile.Name;

    public Thickness TabNameMargin { get; }

    public FontFamily TabNameFontFamily { get; }

    public GameTabItem(GameProfile profile, Bitmap tabIcon)
    {
        Profile = profile;
        TabIcon = tabIcon;
        TabNameFontFamily = ResolveTabNameFontFamily(profile);
        TabNameMargin = ResolveTabNameMargin(profile);
    }

    private static FontFamily ResolveTabNameFontFamily(GameProfile profile)
    {
        // A null, empty or whitespace key falls back to Font.Gilroy. Any other key is trimmed
        // before lookup.
        var key = string.IsNullOrWhiteSpace(profile.TabNameFontFamilyKey) ? "Font.Gilroy" : profile.TabNameFontFamilyKey.Trim();
        // Resolves only when an application exists and the resource is a FontFamily. Otherwise the
        // embedded font below is used.
        if (Application.Current is { } app && app.TryFindResource(key, out var res) && res is FontFamily ff)
            return ff;
        return new FontFamily("avares://Pelbelix-Launcher/Assets/Fonts/Gilroy-Regular.ttf#Gilroy");
    }

    private static Thickness ResolveTabNameMargin(GameProfile profile)
    {
        // Case is ignored, so "Megaladder" also gets the margin with zero top spacing.
        if (string.Equals(profile.Id, "megaladder", StringComparison.OrdinalIgnoreCase))
            return MegaladderTabNameMargin;
        return DefaultTabNameMargin;
    }
}
