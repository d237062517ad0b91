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
        public static class XamlClosure_4
        {
            private const string Inter = "avares://Avalonia.Fonts.Inter/Assets#Inter";

            private static object Font(string family) => new FontFamily($"{family}, {Inter}");

            private static object Icon(string data) => StreamGeometry.Parse(data);

            // Each brush takes the colour of the same name, so every colour is defined once.
            private static object ColorBrush(IServiceProvider provider, string colorKey) =>
                new SolidColorBrush((Color)new StaticResourceExtension(colorKey).ProvideValue(provider)!);

            public static object Build_1(IServiceProvider provider) => new FontFamily(Inter);
            public static object Build_2(IServiceProvider provider) => new FontFamily(Inter);
            public static object Build_3(IServiceProvider provider) => Font("Bebas Neue Cyrillic");
            public static object Build_4(IServiceProvider provider) => Font("Righteous");
            public static object Build_5(IServiceProvider provider) => Font("Gilroy");
            public static object Build_6(IServiceProvider provider) => Font("Gilroy ExtraBold");

            public static object Build_7(IServiceProvider provider) => Icon("M0,0 L5,5 L10,0");                               // ChevronDown
            public static object Build_8(IServiceProvider provider) => Icon("M0,0 L10,10 M10,0 L0,10");                       // CloseIcon
            public static object Build_9(IServiceProvider provider) => Icon("M0,4 L10,4 L10,6 L0,6 Z");                       // MinIcon
            public static object Build_10(IServiceProvider provider) => Icon("M0,0 L10,0 L10,10 L0,10 Z M1,2 L9,2 L9,9 L1,9 Z"); // MaxIcon
            public static object Build_11(IServiceProvider provider) => Icon("M2,0 L10,0 L10,8 L8,8 L8,2 L2,2 Z M0,3 L7,3 L7,10 L0,10 Z"); // RestoreIcon
            public static object Build_12(IServiceProvider provider) => Icon("M0,0 L10,5 L0,10 Z");                           // PlayIcon
            public static object Build_13(IServiceProvider provider) => Icon("M5,0 A5,5 0 1 1 4.99,0 Z M5,3 A2,2 0 1 0 5.01,3 Z"); // SettingsIcon
            public static object Build_14(IServiceProvider provider) => Icon("M0,5 L4,9 L10,1 L11,2 L4,11 L-1,6 Z");          // SaveIcon
            public static object Build_15(IServiceProvider provider) => Icon("M0,1 L1,0 L5,4 L9,0 L10,1 L6,5 L10,9 L9,10 L5,6 L1,10 L0,9 L4,5 Z"); // CancelIcon
            public static object Build_16(IServiceProvider provider) => Icon("M0,5 L10,0 L8,10 L5,7 L3,9 L3,6 Z");           // TelegramIcon
            public static object Build_17(IServiceProvider provider) => Icon("M1,2 L9,2 L10,8 L7,9 L6,7 L4,7 L3,9 L0,8 Z");   // DiscordIcon
            public static object Build_18(IServiceProvider provider) => Icon("M5,0 A5,5 0 1 1 4.99,0 Z M0,5 L10,5 M5,0 L5,10"); // WebLinkIcon

            public static object Build_19(IServiceProvider provider) => ColorBrush(provider, "Clr.Green");
            public static object Build_20(IServiceProvider provider) => ColorBrush(provider, "Clr.Red");
            public static object Build_21(IServiceProvider provider) => ColorBrush(provider, "Clr.White");
            public static object Build_22(IServiceProvider provider) => ColorBrush(provider, "Clr.ButtonPressed");
            public static object Build_23(IServiceProvider provider) => ColorBrush(provider, "Clr.Orange");
            public static object Build_24(IServiceProvider provider) => ColorBrush(provider, "Clr.ProfileActionBusy");
            public static object Build_25(IServiceProvider provider) => ColorBrush(provider, "Clr.LightGray");
            public static object Build_26(IServiceProvider provider) => ColorBrush(provider, "Clr.DarkGray");
            public static object Build_27(IServiceProvider provider) => ColorBrush(provider, "Clr.VeryDarkGray");
            public static object Build_28(IServiceProvider provider) => ColorBrush(provider, "Clr.Settings.TextBoxBorder");
            public static object Build_29(IServiceProvider provider) => ColorBrush(provider, "Clr.Settings.SliderBackground");
            public static object Build_30(IServiceProvider provider) => ColorBrush(provider, "Clr.Settings.BrowseBackground");
            public static object Build_31(IServiceProvider provider) => ColorBrush(provider, "Clr.VersionBorder");
            public static object Build_32(IServiceProvider provider) => ColorBrush(provider, "Clr.VersionText");
            public static object Build_33(IServiceProvider provider) => ColorBrush(provider, "Clr.LanguageText");
            public static object Build_34(IServiceProvider provider) => ColorBrush(provider, "Clr.LanguageArrow");
            public static object Build_35(IServiceProvider provider) => ColorBrush(provider, "Clr.TitleFill");
            public static object Build_36(IServiceProvider provider) => ColorBrush(provider, "Clr.TitleStroke");

            public static object Build_37(IServiceProvider provider) => new LinearGradientBrush // ProgressGradient
            {
                GradientStops = { new GradientStop(Colors.White, 0), new GradientStop(Color.FromArgb(0x80, 0xFF, 0xFF, 0xFF), 1) }
            };
            public static object Build_38(IServiceProvider provider) => new SolidColorBrush(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF)); // ProgressTrack
            public static object Build_39(IServiceProvider provider) => new SolidColorBrush(Color.FromArgb(0x44, 0xFF, 0xFF, 0xFF)); // ProgressBorder
            public static object Build_40(IServiceProvider provider) => new SolidColorBrush(Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF)); // ProgressTrackBlur

            public static object Build_41(IServiceProvider provider) => ColorBrush(provider, "Clr.Slider.Fill");
            public static object Build_42(IServiceProvider provider) => ColorBrush(provider, "Clr.Slider.Track");
            public static object Build_43(IServiceProvider provider) => ColorBrush(provider, "Clr.BackdropBlur.ServerBlock");
            public static object Build_44(IServiceProvider provider) => ColorBrush(provider, "Clr.BackdropBlur.Button");
            public static object Build_45(IServiceProvider provider) => ColorBrush(provider, "Clr.BackdropBlur.ProgressTrack");
            public static object Build_46(IServiceProvider provider) => ColorBrush(provider, "Clr.BackdropBlur.Language");
            public static object Build_47(IServiceProvider provider) => ColorBrush(provider, "Clr.BackdropBlur.WindowControl");
            public static object Build_48(IServiceProvider provider) => ColorBrush(provider, "Clr.Footer.Background");
            public static object Build_49(IServiceProvider provider) => ColorBrush(provider, "Clr.Footer.Border");
            public static object Build_50(IServiceProvider provider) => ColorBrush(provider, "Clr.Footer.Text");

            public static object Build_51(IServiceProvider provider) => new SolidColorBrush(Colors.Gold);                          // Text.Gold
            public static object Build_52(IServiceProvider provider) => new SolidColorBrush(Colors.LightGray);                     // Text.Secondary
            public static object Build_53(IServiceProvider provider) => new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0));        // Overlay.Dark

            public static object Build_54(IServiceProvider provider) => ColorBrush(provider, "Clr.NewsCard.Border");
            public static object Build_55(IServiceProvider provider) => ColorBrush(provider, "Clr.NewsCard.Spacer");
            public static object Build_56(IServiceProvider provider) => ColorBrush(provider, "Clr.NewsCard.Text.Primary");
            public static object Build_57(IServiceProvider provider) => ColorBrush(provider, "Clr.NewsCard.Text.Secondary");
            public static object Build_58(IServiceProvider provider) => ColorBrush(provider, "Clr.NewsCard.Text.Link");
            public static object Build_59(IServiceProvider provider) => ColorBrush(provider, "Clr.NewsCard.Text.Muted");
            public static object Build_60(IServiceProvider provider) => ColorBrush(provider, "Clr.NewsCard.Text.Date");
            public static object Build_61(IServiceProvider provider) => ColorBrush(provider, "Clr.NewsCard.Backdrop");
            public static object Build_62(IServiceProvider provider) => ColorBrush(provider, "Clr.ServerBlock.Text.Primary");
            public static object Build_63(IServiceProvider provider) => ColorBrush(provider, "Clr.ServerBlock.Text.Secondary");
            public static object Build_64(IServiceProvider provider) => ColorBrush(provider, "Clr.ServerBlock.Text.Muted");
            public static object Build_65(IServiceProvider provider) => ColorBrush(provider, "Clr.ServerBlock.Text.Count");
            public static object Build_66(IServiceProvider provider) => new SolidColorBrush(Colors.Transparent);                   // Transparent
        }
    }
}
