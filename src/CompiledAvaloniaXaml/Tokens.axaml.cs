namespace CompiledAvaloniaXaml
{
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
    public partial class Styles_Tokens
    {
        /// <summary>
        /// Fills resDict with the theme's 106 keyed entries: 18 fonts and icons, 40 colours and 48
        /// brushes. Calling it twice on the same dictionary fails, because every key is added with
        /// Add or AddDeferred and a repeated key is rejected.
        /// </summary>
        public static unsafe void PopulateResources(System.IServiceProvider serviceProvider, Avalonia.Controls.ResourceDictionary resDict)
        {
            // The context carries the service provider and the resource URI that the deferred
            // builders later resolve against. Each factory keeps a reference to this context, so
            // it must stay usable after this method returns.
            XamlIlContext.Context<Avalonia.Controls.ResourceDictionary> contextInc = new XamlIlContext.Context<Avalonia.Controls.ResourceDictionary>(serviceProvider, new object[] {
                        ((object)NamespaceInfo.Singleton)}, "avares://Pelbelix-Launcher/Styles/Tokens.axaml");
            // The root and the intermediate root are both the dictionary being filled, so lookups
            // made during building see this dictionary as the top of the tree.
            contextInc.RootObject = resDict;
            contextInc.IntermediateRoot = resDict;
            Avalonia.Controls.ResourceDictionary root = resDict;
            Avalonia.Controls.ResourceDictionary parent = root;
            // Pushed so that anything built while the dictionary is being filled sees it as its
            // parent. It is popped once all entries are in.
            contextInc.PushParent(parent);
            Avalonia.Controls.ResourceDictionary resources = parent;
            // This cast reassigns parent to the same object, so it only narrows the type for the
            // capacity call below.
            parent = ((Avalonia.Controls.ResourceDictionary)(((object)resources)));
            // The null check does not fire for the resDict parameter itself unless a caller passes
            // null. In that case the earlier assignments already let a null through, and the first
            // Add would fail instead.
            if ((parent != null))
            {
                // The added capacity of 106 is the exact number of entries below: 18 font and icon
                // factories, 40 colours and 48 brush factories. If entries are added or removed
                // without changing this figure, the dictionary may resize again while filling.
                parent.EnsureCapacity((parent.Count + 106));
            }
            // Fonts and icons are added as deferred entries. Each builder runs only when its key
            // is first looked up, not here. A failure inside a builder therefore shows up at that
            // lookup, not during theme loading.
            resources.AddDeferred(((object)"Font.Inter"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_1
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Font.InterFallback"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_2
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Font.BebasNeueCyrillic"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_3
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Font.Righteous"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_4
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Font.Gilroy"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_5
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Font.GilroyExtraBold"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_6
                    , ((System.IServiceProvider)(contextInc))));
            // The icon keys have no prefix, unlike the Font., Clr. and Brush. groups. Views must
            // look them up by these exact names.
            resources.AddDeferred(((object)"ChevronDown"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_7
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"CloseIcon"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_8
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"MinIcon"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_9
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"MaxIcon"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_10
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"RestoreIcon"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_11
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"PlayIcon"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_12
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"SettingsIcon"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_13
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"SaveIcon"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_14
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"CancelIcon"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_15
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"TelegramIcon"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_16
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"DiscordIcon"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_17
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"WebLinkIcon"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_18
                    , ((System.IServiceProvider)(contextInc))));
            // Colours are stored as plain Color values, not deferred. They exist as soon as this
            // method returns, so any lookup of a Clr. key can succeed even if no brush has been
            // built yet.
            resources.Add(((object)"Clr.Green"), Avalonia.Media.Color.FromUInt32(4280966954));
            resources.Add(((object)"Clr.Red"), Avalonia.Media.Color.FromUInt32(4292165686));
            resources.Add(((object)"Clr.White"), Avalonia.Media.Color.FromUInt32(4294967295));
            resources.Add(((object)"Clr.ButtonPressed"), Avalonia.Media.Color.FromUInt32(4279310110));
            resources.Add(((object)"Clr.Orange"), Avalonia.Media.Color.FromUInt32(4293497875));
            resources.Add(((object)"Clr.ProfileActionBusy"), Avalonia.Media.Color.FromUInt32(4292901432));
            // Clr.LightGray and Clr.LanguageArrow hold the same value. Changing one does not
            // change the other, because each key gets its own value.
            resources.Add(((object)"Clr.LightGray"), Avalonia.Media.Color.FromUInt32(4292467161));
            resources.Add(((object)"Clr.DarkGray"), Avalonia.Media.Color.FromUInt32(4284900966));
            resources.Add(((object)"Clr.VeryDarkGray"), Avalonia.Media.Color.FromUInt32(4281545523));
            resources.Add(((object)"Clr.Settings.TextBoxBorder"), Avalonia.Media.Color.FromUInt32(4283387727));
            resources.Add(((object)"Clr.Settings.SliderBackground"), Avalonia.Media.Color.FromUInt32(4279045389));
            resources.Add(((object)"Clr.Settings.BrowseBackground"), Avalonia.Media.Color.FromUInt32(4279112473));
            // Clr.VersionBorder and Clr.Footer.Border share one value, but they are separate
            // entries. Keep them in step by hand if they should match.
            resources.Add(((object)"Clr.VersionBorder"), Avalonia.Media.Color.FromUInt32(4282335298));
            resources.Add(((object)"Clr.VersionText"), Avalonia.Media.Color.FromUInt32(4291085508));
            resources.Add(((object)"Clr.LanguageText"), Avalonia.Media.Color.FromUInt32(4292993505));
            resources.Add(((object)"Clr.LanguageArrow"), Avalonia.Media.Color.FromUInt32(4292467161));
            resources.Add(((object)"Clr.TitleFill"), Avalonia.Media.Color.FromUInt32(4294111472));
            resources.Add(((object)"Clr.TitleStroke"), Avalonia.Media.Color.FromUInt32(4279046672));
            resources.Add(((object)"Clr.Slider.Fill"), Avalonia.Media.Color.FromUInt32(4287571475));
            resources.Add(((object)"Clr.Slider.Track"), Avalonia.Media.Color.FromUInt32(4289835441));
            // The BackdropBlur colours have a partial alpha in their top byte. They are meant to
            // be drawn over other content rather than used as solid fills.
            resources.Add(((object)"Clr.BackdropBlur.ServerBlock"), Avalonia.Media.Color.FromUInt32(318767103));
            resources.Add(((object)"Clr.BackdropBlur.Button"), Avalonia.Media.Color.FromUInt32(637534208));
            resources.Add(((object)"Clr.BackdropBlur.ProgressTrack"), Avalonia.Media.Color.FromUInt32(1305267404));
            // Clr.BackdropBlur.Language and Clr.BackdropBlur.WindowControl are the same value,
            // stored under two keys.
            resources.Add(((object)"Clr.BackdropBlur.Language"), Avalonia.Media.Color.FromUInt32(67108863));
            resources.Add(((object)"Clr.BackdropBlur.WindowControl"), Avalonia.Media.Color.FromUInt32(67108863));
            resources.Add(((object)"Clr.Footer.Background"), Avalonia.Media.Color.FromUInt32(4279242768));
            resources.Add(((object)"Clr.Footer.Border"), Avalonia.Media.Color.FromUInt32(4282335298));
            resources.Add(((object)"Clr.Footer.Text"), Avalonia.Media.Color.FromUInt32(4285295724));
            resources.Add(((object)"Clr.NewsCard.Border"), Avalonia.Media.Color.FromUInt32(1358954495));
            resources.Add(((object)"Clr.NewsCard.Spacer"), Avalonia.Media.Color.FromUInt32(1862270975));
            // The primary text colours for the news card and the server block are the same value,
            // as are their Muted colours, but each key is set on its own.
            resources.Add(((object)"Clr.NewsCard.Text.Primary"), Avalonia.Media.Color.FromUInt32(4294375158));
            resources.Add(((object)"Clr.NewsCard.Text.Secondary"), Avalonia.Media.Color.FromUInt32(4293585642));
            resources.Add(((object)"Clr.NewsCard.Text.Link"), Avalonia.Media.Color.FromUInt32(4292396177));
            resources.Add(((object)"Clr.NewsCard.Text.Muted"), Avalonia.Media.Color.FromUInt32(4289967027));
            resources.Add(((object)"Clr.NewsCard.Text.Date"), Avalonia.Media.Color.FromUInt32(4291480266));
            // A value of 0 means all channels and alpha are zero, so this backdrop colour is fully
            // transparent.
            resources.Add(((object)"Clr.NewsCard.Backdrop"), Avalonia.Media.Color.FromUInt32(0));
            resources.Add(((object)"Clr.ServerBlock.Text.Primary"), Avalonia.Media.Color.FromUInt32(4294375158));
            resources.Add(((object)"Clr.ServerBlock.Text.Secondary"), Avalonia.Media.Color.FromUInt32(4291480266));
            resources.Add(((object)"Clr.ServerBlock.Text.Muted"), Avalonia.Media.Color.FromUInt32(4289967027));
            resources.Add(((object)"Clr.ServerBlock.Text.Count"), Avalonia.Media.Color.FromUInt32(4288585374));
            // The brushes are deferred like the fonts. Each one is created by its own builder only
            // on first lookup. The keys mirror the Clr. names, but the link between a brush and a
            // colour lives inside the builders, not in this method.
            resources.AddDeferred(((object)"Brush.Green"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_19
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.Red"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_20
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.White"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_21
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.ButtonPressed"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_22
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.Orange"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_23
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.ProfileActionBusy"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_24
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.LightGray"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_25
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.DarkGray"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_26
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.VeryDarkGray"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_27
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.Settings.TextBoxBorder"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_28
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.Settings.SliderBackground"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_29
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.Settings.BrowseBackground"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_30
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.VersionBorder"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_31
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.VersionText"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_32
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.LanguageText"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_33
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.LanguageArrow"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_34
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.TitleFill"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_35
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.TitleStroke"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_36
                    , ((System.IServiceProvider)(contextInc))));
            // Progress and overlay brushes such as ProgressGradient, ProgressBorder, Text.Gold and
            // Overlay.Dark have no matching Clr. entry here. Whatever they draw is defined
            // entirely by their builders.
            resources.AddDeferred(((object)"Brush.ProgressGradient"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_37
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.ProgressTrack"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_38
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.ProgressBorder"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_39
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.ProgressTrackBlur"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_40
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.Slider.Fill"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_41
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.Slider.Track"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_42
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.BackdropBlur.ServerBlock"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_43
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.BackdropBlur.Button"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_44
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.BackdropBlur.ProgressTrack"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_45
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.BackdropBlur.Language"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_46
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.BackdropBlur.WindowControl"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_47
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.Footer.Background"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_48
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.Footer.Border"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_49
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.Footer.Text"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_50
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.Text.Gold"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_51
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.Text.Secondary"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_52
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.Overlay.Dark"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_53
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.NewsCard.Border"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_54
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.NewsCard.Spacer"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_55
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.NewsCard.Text.Primary"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_56
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.NewsCard.Text.Secondary"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_57
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.NewsCard.Text.Link"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_58
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.NewsCard.Text.Muted"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_59
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.NewsCard.Text.Date"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_60
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.NewsCard.Backdrop"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_61
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.ServerBlock.Text.Primary"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_62
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.ServerBlock.Text.Secondary"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_63
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.ServerBlock.Text.Muted"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_64
                    , ((System.IServiceProvider)(contextInc))));
            resources.AddDeferred(((object)"Brush.ServerBlock.Text.Count"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_65
                    , ((System.IServiceProvider)(contextInc))));
            // Brush.Transparent is deferred like the other brushes, even though
            // Clr.NewsCard.Backdrop above already holds a fully transparent colour.
            resources.AddDeferred(((object)"Brush.Transparent"), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)&XamlClosure_4.Build_66
                    , ((System.IServiceProvider)(contextInc))));
            // Pops the parent pushed earlier, which keeps the context's parent stack balanced
            // after all entries are added.
            contextInc.PopParent();
            Avalonia.StyledElement styledElement;
            // A name scope is attached only when the root is a styled element. A plain resource
            // dictionary is skipped, and the scope is still completed below.
            if ((((styledElement = ((object)root as Avalonia.StyledElement))) != null))
            {
                Avalonia.Controls.NameScope.SetNameScope(styledElement, contextInc.AvaloniaNameScope);
            }
            // Completing the scope closes it to further registrations, so this must come after
            // every entry has been added.
            contextInc.AvaloniaNameScope.Complete();
        }
        
        /// <summary>
        /// Builds a fresh dictionary on each call. Callers that share one theme should keep the
        /// result rather than call this again, since every call creates its own set of colour
        /// values and brush factories.
        /// </summary>
        public static Avalonia.Controls.ResourceDictionary Build(System.IServiceProvider serviceProvider)
        {
            Avalonia.Controls.ResourceDictionary resDict = new Avalonia.Controls.ResourceDictionary();
            PopulateResources(serviceProvider, resDict);
            return resDict;
        }
    }
}
