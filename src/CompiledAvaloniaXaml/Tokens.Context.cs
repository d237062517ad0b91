using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;

namespace CompiledAvaloniaXaml
{
    // Nested rather than at namespace level: Avalonia's XAML compiler adds its own
    // CompiledAvaloniaXaml.XamlIlContext to the assembly after C# compiles.
    public partial class Styles_Tokens
    {
        public static class XamlIlContext
        {
            /// <summary>
            /// The service provider that the code-built theme hands to its builders: parent stack and
            /// root object of its own, other services from the static providers, then the parent.
            /// </summary>
            public class Context<T> : IServiceProvider, IAvaloniaXamlIlParentStackProvider, IRootObjectProvider
            {
                private readonly IServiceProvider? _parentProvider;
                private readonly object[] _staticProviders;
                private readonly List<object> _parents = new();

                public Context(IServiceProvider? parentProvider, object[] staticProviders, string baseUri)
                {
                    _parentProvider = parentProvider;
                    _staticProviders = staticProviders;
                    BaseUri = new Uri(baseUri);
                }

                public Uri BaseUri { get; }

                public T? RootObject { get; set; }

                public object? IntermediateRoot { get; set; }

                public NameScope AvaloniaNameScope { get; } = new();

                public IEnumerable<object> Parents => Enumerable.Reverse(_parents);

                object IRootObjectProvider.RootObject => RootObject!;

                object IRootObjectProvider.IntermediateRootObject => IntermediateRoot ?? RootObject!;

                public void PushParent(object parent) => _parents.Add(parent);

                public void PopParent() => _parents.RemoveAt(_parents.Count - 1);

                public object? GetService(Type serviceType)
                {
                    if (serviceType == typeof(IAvaloniaXamlIlParentStackProvider) || serviceType == typeof(IRootObjectProvider))
                        return this;
                    if (serviceType == typeof(INameScope))
                        return AvaloniaNameScope;
                    return _staticProviders.FirstOrDefault(serviceType.IsInstanceOfType)
                           ?? _parentProvider?.GetService(serviceType);
                }
            }
        }

        public sealed class NamespaceInfo : IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            public static readonly NamespaceInfo Singleton = new();

            public IReadOnlyDictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>> XmlNamespaces { get; } =
                new Dictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>>();
        }

        /// <summary>
        /// Builders of the deferred entries that PopulateResources names. The theme's own font files
        /// and icon drawings are art that the project does not have: the fonts fall back to Inter, and
        /// each icon is the plainest shape that tells it apart.
        /// </summary>
        public static class ResourceBuilders
        {
            private const string Inter = "avares://Avalonia.Fonts.Inter/Assets#Inter";

            private static object Font(string family) => new FontFamily($"{family}, {Inter}");

            private static object Icon(string data) => StreamGeometry.Parse(data);

            // Each brush takes the colour of the same name, so every colour is defined once.
            private static object ColorBrush(IServiceProvider provider, string colorKey) =>
                new SolidColorBrush((Color)new StaticResourceExtension(colorKey).ProvideValue(provider)!);

            public static object FontInter(IServiceProvider provider) => new FontFamily(Inter);
            public static object FontInterFallback(IServiceProvider provider) => new FontFamily(Inter);
            public static object FontBebasNeueCyrillic(IServiceProvider provider) => Font("Bebas Neue Cyrillic");
            public static object FontRighteous(IServiceProvider provider) => Font("Righteous");
            public static object FontGilroy(IServiceProvider provider) => Font("Gilroy");
            public static object FontGilroyExtraBold(IServiceProvider provider) => Font("Gilroy ExtraBold");

            public static object ChevronDown(IServiceProvider provider) => Icon("M0,0 L5,5 L10,0");
            public static object CloseIcon(IServiceProvider provider) => Icon("M0,0 L10,10 M10,0 L0,10");
            public static object MinIcon(IServiceProvider provider) => Icon("M0,4 L10,4 L10,6 L0,6 Z");
            public static object MaxIcon(IServiceProvider provider) => Icon("M0,0 L10,0 L10,10 L0,10 Z M1,2 L9,2 L9,9 L1,9 Z");
            public static object RestoreIcon(IServiceProvider provider) => Icon("M2,0 L10,0 L10,8 L8,8 L8,2 L2,2 Z M0,3 L7,3 L7,10 L0,10 Z");
            public static object PlayIcon(IServiceProvider provider) => Icon("M0,0 L10,5 L0,10 Z");
            public static object SettingsIcon(IServiceProvider provider) => Icon("M5,0 A5,5 0 1 1 4.99,0 Z M5,3 A2,2 0 1 0 5.01,3 Z");
            public static object SaveIcon(IServiceProvider provider) => Icon("M0,5 L4,9 L10,1 L11,2 L4,11 L-1,6 Z");
            public static object CancelIcon(IServiceProvider provider) => Icon("M0,1 L1,0 L5,4 L9,0 L10,1 L6,5 L10,9 L9,10 L5,6 L1,10 L0,9 L4,5 Z");
            public static object TelegramIcon(IServiceProvider provider) => Icon("M0,5 L10,0 L8,10 L5,7 L3,9 L3,6 Z");
            public static object DiscordIcon(IServiceProvider provider) => Icon("M1,2 L9,2 L10,8 L7,9 L6,7 L4,7 L3,9 L0,8 Z");
            public static object WebLinkIcon(IServiceProvider provider) => Icon("M5,0 A5,5 0 1 1 4.99,0 Z M0,5 L10,5 M5,0 L5,10");

            public static object BrushGreen(IServiceProvider provider) => ColorBrush(provider, "Clr.Green");
            public static object BrushRed(IServiceProvider provider) => ColorBrush(provider, "Clr.Red");
            public static object BrushWhite(IServiceProvider provider) => ColorBrush(provider, "Clr.White");
            public static object BrushButtonPressed(IServiceProvider provider) => ColorBrush(provider, "Clr.ButtonPressed");
            public static object BrushOrange(IServiceProvider provider) => ColorBrush(provider, "Clr.Orange");
            public static object BrushProfileActionBusy(IServiceProvider provider) => ColorBrush(provider, "Clr.ProfileActionBusy");
            public static object BrushLightGray(IServiceProvider provider) => ColorBrush(provider, "Clr.LightGray");
            public static object BrushDarkGray(IServiceProvider provider) => ColorBrush(provider, "Clr.DarkGray");
            public static object BrushVeryDarkGray(IServiceProvider provider) => ColorBrush(provider, "Clr.VeryDarkGray");
            public static object BrushSettingsTextBoxBorder(IServiceProvider provider) => ColorBrush(provider, "Clr.Settings.TextBoxBorder");
            public static object BrushSettingsSliderBackground(IServiceProvider provider) => ColorBrush(provider, "Clr.Settings.SliderBackground");
            public static object BrushSettingsBrowseBackground(IServiceProvider provider) => ColorBrush(provider, "Clr.Settings.BrowseBackground");
            public static object BrushVersionBorder(IServiceProvider provider) => ColorBrush(provider, "Clr.VersionBorder");
            public static object BrushVersionText(IServiceProvider provider) => ColorBrush(provider, "Clr.VersionText");
            public static object BrushLanguageText(IServiceProvider provider) => ColorBrush(provider, "Clr.LanguageText");
            public static object BrushLanguageArrow(IServiceProvider provider) => ColorBrush(provider, "Clr.LanguageArrow");
            public static object BrushTitleFill(IServiceProvider provider) => ColorBrush(provider, "Clr.TitleFill");
            public static object BrushTitleStroke(IServiceProvider provider) => ColorBrush(provider, "Clr.TitleStroke");

            public static object BrushProgressGradient(IServiceProvider provider) => new LinearGradientBrush
            {
                GradientStops = { new GradientStop(Colors.White, 0), new GradientStop(Color.FromArgb(0x80, 0xFF, 0xFF, 0xFF), 1) }
            };
            public static object BrushProgressTrack(IServiceProvider provider) => new SolidColorBrush(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF));
            public static object BrushProgressBorder(IServiceProvider provider) => new SolidColorBrush(Color.FromArgb(0x44, 0xFF, 0xFF, 0xFF));
            public static object BrushProgressTrackBlur(IServiceProvider provider) => new SolidColorBrush(Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF));

            public static object BrushSliderFill(IServiceProvider provider) => ColorBrush(provider, "Clr.Slider.Fill");
            public static object BrushSliderTrack(IServiceProvider provider) => ColorBrush(provider, "Clr.Slider.Track");
            public static object BrushBackdropBlurServerBlock(IServiceProvider provider) => ColorBrush(provider, "Clr.BackdropBlur.ServerBlock");
            public static object BrushBackdropBlurButton(IServiceProvider provider) => ColorBrush(provider, "Clr.BackdropBlur.Button");
            public static object BrushBackdropBlurProgressTrack(IServiceProvider provider) => ColorBrush(provider, "Clr.BackdropBlur.ProgressTrack");
            public static object BrushBackdropBlurLanguage(IServiceProvider provider) => ColorBrush(provider, "Clr.BackdropBlur.Language");
            public static object BrushBackdropBlurWindowControl(IServiceProvider provider) => ColorBrush(provider, "Clr.BackdropBlur.WindowControl");
            public static object BrushFooterBackground(IServiceProvider provider) => ColorBrush(provider, "Clr.Footer.Background");
            public static object BrushFooterBorder(IServiceProvider provider) => ColorBrush(provider, "Clr.Footer.Border");
            public static object BrushFooterText(IServiceProvider provider) => ColorBrush(provider, "Clr.Footer.Text");

            public static object BrushTextGold(IServiceProvider provider) => new SolidColorBrush(Colors.Gold);
            public static object BrushTextSecondary(IServiceProvider provider) => new SolidColorBrush(Colors.LightGray);
            public static object BrushOverlayDark(IServiceProvider provider) => new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0));

            public static object BrushNewsCardBorder(IServiceProvider provider) => ColorBrush(provider, "Clr.NewsCard.Border");
            public static object BrushNewsCardSpacer(IServiceProvider provider) => ColorBrush(provider, "Clr.NewsCard.Spacer");
            public static object BrushNewsCardTextPrimary(IServiceProvider provider) => ColorBrush(provider, "Clr.NewsCard.Text.Primary");
            public static object BrushNewsCardTextSecondary(IServiceProvider provider) => ColorBrush(provider, "Clr.NewsCard.Text.Secondary");
            public static object BrushNewsCardTextLink(IServiceProvider provider) => ColorBrush(provider, "Clr.NewsCard.Text.Link");
            public static object BrushNewsCardTextMuted(IServiceProvider provider) => ColorBrush(provider, "Clr.NewsCard.Text.Muted");
            public static object BrushNewsCardTextDate(IServiceProvider provider) => ColorBrush(provider, "Clr.NewsCard.Text.Date");
            public static object BrushNewsCardBackdrop(IServiceProvider provider) => ColorBrush(provider, "Clr.NewsCard.Backdrop");
            public static object BrushServerBlockTextPrimary(IServiceProvider provider) => ColorBrush(provider, "Clr.ServerBlock.Text.Primary");
            public static object BrushServerBlockTextSecondary(IServiceProvider provider) => ColorBrush(provider, "Clr.ServerBlock.Text.Secondary");
            public static object BrushServerBlockTextMuted(IServiceProvider provider) => ColorBrush(provider, "Clr.ServerBlock.Text.Muted");
            public static object BrushServerBlockTextCount(IServiceProvider provider) => ColorBrush(provider, "Clr.ServerBlock.Text.Count");
            public static object BrushTransparent(IServiceProvider provider) => new SolidColorBrush(Colors.Transparent);
        }
    }
}
