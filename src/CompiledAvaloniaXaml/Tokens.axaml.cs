/*
 * Fills an Avalonia ResourceDictionary with shared style tokens: font families, icons, colors and
 * brushes, each stored under a dotted string key such as "Clr.Footer.Text". Colors go in as ready
 * Color values. Fonts, icons and brushes go in as deferred entries, and their ResourceBuilders
 * functions run only when a key is first looked up. PopulateResources does the work through a
 * XamlIl context: the dictionary is pushed as the context's parent before any entry is added and
 * popped after the last one. Build is the shorter path, which creates an empty dictionary and
 * hands it to PopulateResources.
 */
namespace CompiledAvaloniaXaml
{
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
    public partial class Styles_Tokens
    {
        /// <summary>
        /// Adds entries to a dictionary the caller owns, which may already hold entries of its own.
        /// Nothing here checks for key collisions with those entries. The serviceProvider is kept
        /// in the context built below, and every deferred entry captures that context. The provider
        /// is therefore still referenced long after this method returns, whenever a deferred key is
        /// first resolved.
        /// </summary>
        public static unsafe void PopulateResources(System.IServiceProvider serviceProvider, Avalonia.Controls.ResourceDictionary resDict)
        {
            XamlIlContext.Context<Avalonia.Controls.ResourceDictionary> context = new XamlIlContext.Context<Avalonia.Controls.ResourceDictionary>(serviceProvider, new object[] {
                        NamespaceInfo.Singleton}, "avares://Pelbelix-Launcher/Styles/Tokens.axaml");
            // The dictionary is both root and intermediate root because it is the top object being
            // filled; there is no outer element wrapping it.
            context.RootObject = resDict;
            context.IntermediateRoot = resDict;
            // Makes the dictionary the current parent in the context while entries are added. The
            // context outlives this method through the deferred entries, so the PopParent call
            // further down must stay paired with this push.
            context.PushParent(resDict);
            // 106 is exactly the number of entries added below: 6 fonts, 12 icons, 40 colors and
            // 48 brushes. Adding resDict.Count reserves that space on top of whatever the caller
            // already put in, so a dictionary holding 10 entries is asked for room for 116. Keep
            // the number in step when an entry is added or removed.
            resDict.EnsureCapacity(resDict.Count + 106);
            // Each deferred entry wraps a static builder. The address of
            // ResourceBuilders.FontInter is taken as an unmanaged function pointer, which is why
            // the method is marked unsafe. That pointer is passed as nint, together with the
            // context, to DeferredTransformationFactoryV3. The factory it returns is stored under
            // the key in place of a font, so the builder runs on first lookup and never during
            // this method.
            resDict.AddDeferred("Font.Inter", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.FontInter
                    , context));
            resDict.AddDeferred("Font.InterFallback", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.FontInterFallback
                    , context));
            resDict.AddDeferred("Font.BebasNeueCyrillic", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.FontBebasNeueCyrillic
                    , context));
            resDict.AddDeferred("Font.Righteous", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.FontRighteous
                    , context));
            resDict.AddDeferred("Font.Gilroy", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.FontGilroy
                    , context));
            resDict.AddDeferred("Font.GilroyExtraBold", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.FontGilroyExtraBold
                    , context));
            // Icons follow the same deferred pattern as the fonts. Because no builder runs during
            // this method, the order of these calls creates no dependency between entries, and
            // moving a line up or down changes nothing but iteration order.
            resDict.AddDeferred("ChevronDown", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.ChevronDown
                    , context));
            resDict.AddDeferred("CloseIcon", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.CloseIcon
                    , context));
            resDict.AddDeferred("MinIcon", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.MinIcon
                    , context));
            resDict.AddDeferred("MaxIcon", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.MaxIcon
                    , context));
            resDict.AddDeferred("RestoreIcon", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.RestoreIcon
                    , context));
            resDict.AddDeferred("PlayIcon", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.PlayIcon
                    , context));
            resDict.AddDeferred("SettingsIcon", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.SettingsIcon
                    , context));
            resDict.AddDeferred("SaveIcon", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.SaveIcon
                    , context));
            resDict.AddDeferred("CancelIcon", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.CancelIcon
                    , context));
            resDict.AddDeferred("TelegramIcon", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.TelegramIcon
                    , context));
            resDict.AddDeferred("DiscordIcon", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.DiscordIcon
                    , context));
            resDict.AddDeferred("WebLinkIcon", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.WebLinkIcon
                    , context));
            // Colors, unlike the other groups, are stored directly as values. Color.FromUInt32
            // takes one packed 32-bit ARGB number with alpha in the top byte, and the Color struct
            // is created now, while this method runs, rather than on first lookup.
            resDict.Add("Clr.Green", Avalonia.Media.Color.FromUInt32(4280966954));
            resDict.Add("Clr.Red", Avalonia.Media.Color.FromUInt32(4292165686));
            resDict.Add("Clr.White", Avalonia.Media.Color.FromUInt32(4294967295));
            resDict.Add("Clr.ButtonPressed", Avalonia.Media.Color.FromUInt32(4279310110));
            resDict.Add("Clr.Orange", Avalonia.Media.Color.FromUInt32(4293497875));
            resDict.Add("Clr.ProfileActionBusy", Avalonia.Media.Color.FromUInt32(4292901432));
            resDict.Add("Clr.LightGray", Avalonia.Media.Color.FromUInt32(4292467161));
            resDict.Add("Clr.DarkGray", Avalonia.Media.Color.FromUInt32(4284900966));
            resDict.Add("Clr.VeryDarkGray", Avalonia.Media.Color.FromUInt32(4281545523));
            resDict.Add("Clr.Settings.TextBoxBorder", Avalonia.Media.Color.FromUInt32(4283387727));
            resDict.Add("Clr.Settings.SliderBackground", Avalonia.Media.Color.FromUInt32(4279045389));
            resDict.Add("Clr.Settings.BrowseBackground", Avalonia.Media.Color.FromUInt32(4279112473));
            resDict.Add("Clr.VersionBorder", Avalonia.Media.Color.FromUInt32(4282335298));
            resDict.Add("Clr.VersionText", Avalonia.Media.Color.FromUInt32(4291085508));
            resDict.Add("Clr.LanguageText", Avalonia.Media.Color.FromUInt32(4292993505));
            // Clr.LanguageArrow repeats the literal used by Clr.LightGray. The two are separate
            // entries, so changing one value leaves the other as it is.
            resDict.Add("Clr.LanguageArrow", Avalonia.Media.Color.FromUInt32(4292467161));
            resDict.Add("Clr.TitleFill", Avalonia.Media.Color.FromUInt32(4294111472));
            resDict.Add("Clr.TitleStroke", Avalonia.Media.Color.FromUInt32(4279046672));
            resDict.Add("Clr.Slider.Fill", Avalonia.Media.Color.FromUInt32(4287571475));
            resDict.Add("Clr.Slider.Track", Avalonia.Media.Color.FromUInt32(4289835441));
            // The BackdropBlur colors form their own group, and each of them has a
            // Brush.BackdropBlur entry with the same suffix further down. Their values, like every
            // color here, are plain literals that are not computed from any other entry.
            resDict.Add("Clr.BackdropBlur.ServerBlock", Avalonia.Media.Color.FromUInt32(318767103));
            resDict.Add("Clr.BackdropBlur.Button", Avalonia.Media.Color.FromUInt32(637534208));
            resDict.Add("Clr.BackdropBlur.ProgressTrack", Avalonia.Media.Color.FromUInt32(1305267404));
            resDict.Add("Clr.BackdropBlur.Language", Avalonia.Media.Color.FromUInt32(67108863));
            // Clr.BackdropBlur.WindowControl and Clr.BackdropBlur.Language share one literal but
            // stay independent entries; editing either leaves the other unchanged.
            resDict.Add("Clr.BackdropBlur.WindowControl", Avalonia.Media.Color.FromUInt32(67108863));
            resDict.Add("Clr.Footer.Background", Avalonia.Media.Color.FromUInt32(4279242768));
            // Clr.Footer.Border carries the same literal as Clr.VersionBorder; the values are
            // duplicated, not linked.
            resDict.Add("Clr.Footer.Border", Avalonia.Media.Color.FromUInt32(4282335298));
            resDict.Add("Clr.Footer.Text", Avalonia.Media.Color.FromUInt32(4285295724));
            resDict.Add("Clr.NewsCard.Border", Avalonia.Media.Color.FromUInt32(1358954495));
            resDict.Add("Clr.NewsCard.Spacer", Avalonia.Media.Color.FromUInt32(1862270975));
            resDict.Add("Clr.NewsCard.Text.Primary", Avalonia.Media.Color.FromUInt32(4294375158));
            resDict.Add("Clr.NewsCard.Text.Secondary", Avalonia.Media.Color.FromUInt32(4293585642));
            resDict.Add("Clr.NewsCard.Text.Link", Avalonia.Media.Color.FromUInt32(4292396177));
            resDict.Add("Clr.NewsCard.Text.Muted", Avalonia.Media.Color.FromUInt32(4289967027));
            resDict.Add("Clr.NewsCard.Text.Date", Avalonia.Media.Color.FromUInt32(4291480266));
            resDict.Add("Clr.NewsCard.Backdrop", Avalonia.Media.Color.FromUInt32(0));
            // The ServerBlock text colors reuse literals that also appear among the NewsCard text
            // colors: Primary matches NewsCard Primary, Secondary matches NewsCard Date, and Muted
            // matches NewsCard Muted. Each is still a separate entry, so restyling one card type
            // leaves the other alone.
            resDict.Add("Clr.ServerBlock.Text.Primary", Avalonia.Media.Color.FromUInt32(4294375158));
            resDict.Add("Clr.ServerBlock.Text.Secondary", Avalonia.Media.Color.FromUInt32(4291480266));
            resDict.Add("Clr.ServerBlock.Text.Muted", Avalonia.Media.Color.FromUInt32(4289967027));
            resDict.Add("Clr.ServerBlock.Text.Count", Avalonia.Media.Color.FromUInt32(4288585374));
            // Brush keys reuse the suffixes of the Clr keys, but nothing in this method ties a
            // brush to its color. Any such link lives in the builder function. A change to a Clr
            // value above therefore reaches a brush only if its builder reads that key.
            resDict.AddDeferred("Brush.Green", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushGreen
                    , context));
            resDict.AddDeferred("Brush.Red", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushRed
                    , context));
            resDict.AddDeferred("Brush.White", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushWhite
                    , context));
            resDict.AddDeferred("Brush.ButtonPressed", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushButtonPressed
                    , context));
            resDict.AddDeferred("Brush.Orange", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushOrange
                    , context));
            resDict.AddDeferred("Brush.ProfileActionBusy", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushProfileActionBusy
                    , context));
            resDict.AddDeferred("Brush.LightGray", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushLightGray
                    , context));
            resDict.AddDeferred("Brush.DarkGray", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushDarkGray
                    , context));
            resDict.AddDeferred("Brush.VeryDarkGray", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushVeryDarkGray
                    , context));
            resDict.AddDeferred("Brush.Settings.TextBoxBorder", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushSettingsTextBoxBorder
                    , context));
            resDict.AddDeferred("Brush.Settings.SliderBackground", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushSettingsSliderBackground
                    , context));
            resDict.AddDeferred("Brush.Settings.BrowseBackground", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushSettingsBrowseBackground
                    , context));
            resDict.AddDeferred("Brush.VersionBorder", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushVersionBorder
                    , context));
            resDict.AddDeferred("Brush.VersionText", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushVersionText
                    , context));
            resDict.AddDeferred("Brush.LanguageText", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushLanguageText
                    , context));
            resDict.AddDeferred("Brush.LanguageArrow", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushLanguageArrow
                    , context));
            resDict.AddDeferred("Brush.TitleFill", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushTitleFill
                    , context));
            resDict.AddDeferred("Brush.TitleStroke", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushTitleStroke
                    , context));
            // Brush.ProgressGradient, ProgressTrack, ProgressBorder and ProgressTrackBlur have no
            // Clr key with the same suffix in this dictionary, so what they hold is decided
            // entirely by their builders.
            resDict.AddDeferred("Brush.ProgressGradient", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushProgressGradient
                    , context));
            resDict.AddDeferred("Brush.ProgressTrack", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushProgressTrack
                    , context));
            resDict.AddDeferred("Brush.ProgressBorder", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushProgressBorder
                    , context));
            resDict.AddDeferred("Brush.ProgressTrackBlur", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushProgressTrackBlur
                    , context));
            resDict.AddDeferred("Brush.Slider.Fill", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushSliderFill
                    , context));
            resDict.AddDeferred("Brush.Slider.Track", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushSliderTrack
                    , context));
            // These five BackdropBlur brushes pair by name with the five Clr.BackdropBlur colors
            // added above. The pairing is by name only, as with every other brush.
            resDict.AddDeferred("Brush.BackdropBlur.ServerBlock", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushBackdropBlurServerBlock
                    , context));
            resDict.AddDeferred("Brush.BackdropBlur.Button", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushBackdropBlurButton
                    , context));
            resDict.AddDeferred("Brush.BackdropBlur.ProgressTrack", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushBackdropBlurProgressTrack
                    , context));
            resDict.AddDeferred("Brush.BackdropBlur.Language", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushBackdropBlurLanguage
                    , context));
            resDict.AddDeferred("Brush.BackdropBlur.WindowControl", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushBackdropBlurWindowControl
                    , context));
            resDict.AddDeferred("Brush.Footer.Background", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushFooterBackground
                    , context));
            resDict.AddDeferred("Brush.Footer.Border", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushFooterBorder
                    , context));
            resDict.AddDeferred("Brush.Footer.Text", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushFooterText
                    , context));
            // Brush.Text.Gold, Brush.Text.Secondary and Brush.Overlay.Dark also have no matching
            // Clr key among the colors added here.
            resDict.AddDeferred("Brush.Text.Gold", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushTextGold
                    , context));
            resDict.AddDeferred("Brush.Text.Secondary", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushTextSecondary
                    , context));
            resDict.AddDeferred("Brush.Overlay.Dark", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushOverlayDark
                    , context));
            resDict.AddDeferred("Brush.NewsCard.Border", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushNewsCardBorder
                    , context));
            resDict.AddDeferred("Brush.NewsCard.Spacer", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushNewsCardSpacer
                    , context));
            resDict.AddDeferred("Brush.NewsCard.Text.Primary", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushNewsCardTextPrimary
                    , context));
            resDict.AddDeferred("Brush.NewsCard.Text.Secondary", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushNewsCardTextSecondary
                    , context));
            resDict.AddDeferred("Brush.NewsCard.Text.Link", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushNewsCardTextLink
                    , context));
            resDict.AddDeferred("Brush.NewsCard.Text.Muted", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushNewsCardTextMuted
                    , context));
            resDict.AddDeferred("Brush.NewsCard.Text.Date", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushNewsCardTextDate
                    , context));
            resDict.AddDeferred("Brush.NewsCard.Backdrop", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushNewsCardBackdrop
                    , context));
            resDict.AddDeferred("Brush.ServerBlock.Text.Primary", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushServerBlockTextPrimary
                    , context));
            resDict.AddDeferred("Brush.ServerBlock.Text.Secondary", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushServerBlockTextSecondary
                    , context));
            resDict.AddDeferred("Brush.ServerBlock.Text.Muted", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushServerBlockTextMuted
                    , context));
            resDict.AddDeferred("Brush.ServerBlock.Text.Count", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushServerBlockTextCount
                    , context));
            // Brush.Transparent is the last of the 48 brushes and brings the total to the 106
            // entries reserved above.
            resDict.AddDeferred("Brush.Transparent", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&ResourceBuilders.BrushTransparent
                    , context));
            // Balances the PushParent above. Every deferred entry has captured this context, so
            // leaving the push in place would leave the dictionary on the context's parent stack
            // when those builders later run.
            context.PopParent();
            // The cast to object lets the type test compile whatever the root's static type is.
            // Only a root that is a StyledElement gets the name scope attached, and a plain
            // ResourceDictionary skips this branch.
            if ((object)resDict is Avalonia.StyledElement styledElement)
            {
                // Attaches the context's name scope to the element, so names registered while
                // loading can be looked up from it.
                Avalonia.Controls.NameScope.SetNameScope(styledElement, context.AvaloniaNameScope);
            }
            // Closes the context's name scope once every entry is in. It runs after PopParent and
            // after the optional attachment, and only once per call.
            context.AvaloniaNameScope.Complete();
        }
        
        /// <summary>
        /// Gives callers without a dictionary of their own a fresh one holding only these 106
        /// entries. The fonts, icons and brushes in the result are still deferred and are built on
        /// first lookup.
        /// </summary>
        public static Avalonia.Controls.ResourceDictionary Build(System.IServiceProvider serviceProvider)
        {
            Avalonia.Controls.ResourceDictionary resDict = new Avalonia.Controls.ResourceDictionary();
            // With the new dictionary empty, the capacity request inside PopulateResources works
            // out to 0 + 106 entries.
            PopulateResources(serviceProvider, resDict);
            // The dictionary is returned already populated, and the name scope was completed
            // inside PopulateResources.
            return resDict;
        }
    }
}
