/*
 * Builds Avalonia styles in code for a version label and for footer link pills. Each Populate
 * method appends its Style objects to a collection the caller passes in, and each Build method
 * wraps that call around a new collection. Fonts and brushes are referenced through
 * DynamicResourceExtension keys, so they resolve from the resource tree at runtime and follow
 * resource changes, while sizes, padding and alignment are fixed numbers. Order matters inside a
 * collection, since Avalonia lets a later matching style override an earlier one for the same
 * property.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;

namespace CompiledAvaloniaXaml
{
    public partial class SharedStyles
    {
        public static Styles BuildButtonStyles(IServiceProvider serviceProvider)
        {
            // This builds a new collection on every call and fills it through PopulateButtonStyles.
            var styles = new Styles();
            PopulateButtonStyles(serviceProvider, styles);
            return styles;
        }

        /// <summary>
        /// Appends three styles and never clears the collection first, so calling it twice on the
        /// same collection adds duplicate styles.
        /// </summary>
        public static void PopulateVersionStyles(IServiceProvider serviceProvider, Styles styles)
        {
            // Matches only Border elements with the VersionBorder class; zero padding and left
            // alignment keep the border tight to the left of its slot.
            styles.Add(new Style(x => x.OfType<Border>().Class("VersionBorder"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Brush.Transparent")),
                    new Setter(Decorator.PaddingProperty, new Thickness(0, 0, 0, 0)),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
                }
            });

            // A TextBlock with this class uses the Brush.VersionText resource and centred text,
            // unlike the text inside a VersionDisplay border.
            styles.Add(new Style(x => x.OfType<TextBlock>().Class("VersionText"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontFamilyProperty, new DynamicResourceExtension("Font.InterFallback")),
                    new Setter(TextBlock.FontSizeProperty, (double)16),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.Normal),
                    new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Brush.VersionText")),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                    new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center)
                }
            });

            // The fixed 126 by 36 size minus 14/8 padding on each side leaves a 98 by 20 content
            // area for the text, so a longer string is clipped or wraps rather than widening the
            // border.
            styles.Add(new Style(x => x.OfType<Border>().Class("VersionDisplay"))
            {
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, (double)126),
                    new Setter(Layoutable.HeightProperty, (double)36),
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Brush.Transparent")),
                    new Setter(Decorator.PaddingProperty, new Thickness(14, 8, 14, 8)),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
                },
                Children =
                {
                    new Style(x => x.Nesting().Descendant().OfType<TextBlock>())
                    {
                        // This nested style reaches any TextBlock below the border, not only
                        // direct children. A TextBlock that also has the VersionText class gets
                        // its foreground and alignment from here, because this style is added
                        // later: Brush.Footer.Text and left alignment win over Brush.VersionText
                        // and centring.
                        Setters =
                        {
                            new Setter(TextBlock.FontFamilyProperty, new DynamicResourceExtension("Font.InterFallback")),
                            new Setter(TextBlock.FontSizeProperty, (double)16),
                            new Setter(TextBlock.FontWeightProperty, FontWeight.Normal),
                            new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Brush.Footer.Text")),
                            new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
                            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                            new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Left)
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Returns a new collection on each call, so two callers never share the same Style
        /// instances.
        /// </summary>
        public static Styles BuildVersionStyles(IServiceProvider serviceProvider)
        {
            var styles = new Styles();
            PopulateVersionStyles(serviceProvider, styles);
            return styles;
        }

        /// <summary>
        /// Appends two styles, one for bare link text and one for a bordered link container,
        /// without checking for styles already present.
        /// </summary>
        public static void PopulateLinkStyles(IServiceProvider serviceProvider, Styles styles)
        {
            // Setting TextDecorations to null clears any underline the text might inherit or set,
            // and the hand cursor marks the text as clickable.
            styles.Add(new Style(x => x.OfType<TextBlock>().Class("LinkText"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontFamilyProperty, new DynamicResourceExtension("Font.InterFallback")),
                    new Setter(TextBlock.FontSizeProperty, (double)16),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.Normal),
                    new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Brush.Footer.Text")),
                    new Setter(TextBlock.TextDecorationsProperty, null),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))
                },
                Children =
                {
                    new Style(x => x.Nesting().Class(":pointerover"))
                    {
                        // The scale string is parsed once, when the style is built, into a
                        // transform. A render transform does not change layout, so the 16 pixel
                        // text draws at about 18.4 pixels without moving neighbouring controls.
                        Setters =
                        {
                            new Setter(Visual.RenderTransformProperty, new TransformConverter().ConvertFromInvariantString("scale(1.15)")),
                            new Setter(Visual.OpacityProperty, 0.8)
                        }
                    },
                    new Style(x => x.Nesting().Class(":pressed"))
                    {
                        Setters =
                        {
                            new Setter(Visual.OpacityProperty, 0.5)
                        }
                    }
                }
            });

            // A corner radius of 18 is half of the fixed 36 height, which makes the ends fully
            // round. The 150 width minus 14 padding on each side leaves 122 pixels for the text.
            styles.Add(new Style(x => x.OfType<Border>().Class("LinkContainer"))
            {
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, (double)150),
                    new Setter(Layoutable.HeightProperty, (double)36),
                    new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Brush.Footer.Border")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(18, 18, 18, 18)),
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Brush.Footer.Background")),
                    new Setter(Decorator.PaddingProperty, new Thickness(14, 8, 14, 8)),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
                },
                Children =
                {
                    new Style(x => x.Nesting().Descendant().OfType<TextBlock>())
                    {
                        // Descendant text gets the hand cursor and centred alignment, but unlike
                        // LinkText it has no pointer-over or pressed feedback here.
                        Setters =
                        {
                            new Setter(TextBlock.FontFamilyProperty, new DynamicResourceExtension("Font.InterFallback")),
                            new Setter(TextBlock.FontSizeProperty, (double)16),
                            new Setter(TextBlock.FontWeightProperty, FontWeight.Normal),
                            new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Brush.Footer.Text")),
                            new Setter(TextBlock.TextDecorationsProperty, null),
                            new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                            new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center),
                            new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))
                        }
                    }
                }
            });
        }
    }
}
