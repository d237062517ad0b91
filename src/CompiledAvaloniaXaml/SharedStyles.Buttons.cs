/*
 * Registers the app's Button looks as Avalonia styles keyed by style class, so a button picks one
 * up by adding a class such as GreenFilledButton. Local helper functions build setters, resource
 * lookups, brush transitions and nested state styles. Each button family is assembled from these
 * helpers and then appended to the caller's Styles collection. Nested :pointerover, :pressed and
 * :disabled styles refine their parent's selector, so they apply only to buttons that already
 * carry that class. Brushes and fonts given by key are resolved at runtime, so those keys must
 * exist in a resource dictionary the button can reach.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Styling;

namespace CompiledAvaloniaXaml
{
    public partial class SharedStyles
    {
        /// <summary>
        /// Builds every shared Button style and appends it to styles. The order of styles.Add calls
        /// decides precedence: when two classes on one button set the same property, the style
        /// added later wins.
        /// </summary>
        public static void PopulateButtonStyles(IServiceProvider serviceProvider, Styles styles)
        {
            // Every style property in this method goes through this helper, which appends a Setter
            // for the given property and value to the style's setter list.
            void Set(Style style, AvaloniaProperty property, object value) => style.Setters.Add(new Setter(property, value));

            // Wraps a resource key in a dynamic lookup. The setter then follows the resource's
            // current value and picks up later changes, rather than capturing the value once.
            DynamicResourceExtension Resource(string key) => new DynamicResourceExtension(key);

            // Builds a new collection on each call, so every style that uses it owns its own
            // Transitions instance. With it set, changes to the button's Background and
            // BorderBrush fade over 150 ms instead of switching at once.
            Transitions BrushTransitions() => new Transitions
            {
                new BrushTransition { Property = TemplatedControl.BackgroundProperty, Duration = TimeSpan.FromMilliseconds(150) },
                new BrushTransition { Property = TemplatedControl.BorderBrushProperty, Duration = TimeSpan.FromMilliseconds(150) },
            };

            void SetCenteredHand(Style style)
            {
                Set(style, ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center);
                Set(style, ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center);
                Set(style, InputElement.CursorProperty, new Cursor(StandardCursorType.Hand));
            }

            // Makes a child style for the hover state. Nesting() ties the selector to the
            // parent's, so it matches only buttons the parent already matches. A render transform
            // takes no part in layout, so the enlarged button draws over its neighbours without
            // moving them.
            Style PointerOverScale(string scale)
            {
                var style = new Style(x => x.Nesting().Class(":pointerover"));
                Set(style, Visual.RenderTransformProperty, TransformOperations.Parse(scale));
                return style;
            }

            Style PressedPresenter()
            {
                // Targets the template's ContentPresenter named PART_ContentPresenter while the
                // button is pressed; a template without a presenter of that name and type gets
                // none of these setters. This scale sits on the presenter while the hover scale
                // sits on the Button, so both apply together: when hovered and pressed, the
                // content renders at 1.05 × 0.98 ≈ 1.029 of its size.
                var style = new Style(x => x.Nesting().Class(":pressed").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"));
                Set(style, Visual.RenderTransformProperty, TransformOperations.Parse("scale(0.98)"));
                Set(style, ContentPresenter.BackgroundProperty, Resource("Brush.ButtonPressed"));
                Set(style, ContentPresenter.BorderBrushProperty, Resource("Brush.ButtonPressed"));
                return style;
            }

            // Builds solid buttons that differ only in brush. brushKey supplies both fill and
            // border, while white text, the fixed 200 × 60 size and corner radius 17 are shared.
            Style FilledButton(string className, string brushKey)
            {
                var style = new Style(x => x.OfType<Button>().Class(className));
                Set(style, TemplatedControl.FontFamilyProperty, Resource("Font.InterFallback"));
                Set(style, TemplatedControl.FontSizeProperty, 22d);
                Set(style, TemplatedControl.FontWeightProperty, FontWeight.Normal);
                Set(style, Layoutable.WidthProperty, 200d);
                Set(style, Layoutable.HeightProperty, 60d);
                Set(style, TemplatedControl.BorderThicknessProperty, new Thickness(1.48));
                Set(style, TemplatedControl.CornerRadiusProperty, new CornerRadius(17));
                SetCenteredHand(style);
                Set(style, Animatable.TransitionsProperty, BrushTransitions());
                // Background and BorderBrush read the same key, so the 1.48-wide border takes the
                // fill colour and does not show as a separate outline.
                Set(style, TemplatedControl.BackgroundProperty, Resource(brushKey));
                Set(style, TemplatedControl.BorderBrushProperty, Resource(brushKey));
                Set(style, TemplatedControl.ForegroundProperty, Resource("Brush.White"));
                style.Children.Add(PointerOverScale("scale(1.05)"));
                style.Children.Add(PressedPresenter());
                return style;
            }

            // Gives the outline-style buttons a shared look. It only adds brushes, transitions and
            // the hover and press children, so the caller supplies size, font and padding itself.
            void SetOutlineLook(Style style)
            {
                Set(style, Animatable.TransitionsProperty, BrushTransitions());
                Set(style, TemplatedControl.BackgroundProperty, Resource("Brush.BackdropBlur.Button"));
                Set(style, TemplatedControl.BorderBrushProperty, Resource("Brush.LightGray"));
                Set(style, TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFCACACAu));
                style.Children.Add(PointerOverScale("scale(1.05)"));
                style.Children.Add(PressedPresenter());
            }

            // Builds a smaller translucent button used for more than one class. Each call returns
            // a separate Style object, so editing one returned style does not touch the other.
            Style SubtleButton(string className)
            {
                var style = new Style(x => x.OfType<Button>().Class(className));
                Set(style, TemplatedControl.FontFamilyProperty, Resource("Font.Gilroy"));
                Set(style, TemplatedControl.FontSizeProperty, 14d);
                Set(style, TemplatedControl.FontWeightProperty, FontWeight.Light);
                Set(style, Layoutable.WidthProperty, 160d);
                Set(style, Layoutable.HeightProperty, 40d);
                Set(style, TemplatedControl.BorderThicknessProperty, new Thickness(0.9));
                Set(style, TemplatedControl.CornerRadiusProperty, new CornerRadius(20));
                SetCenteredHand(style);
                Set(style, TemplatedControl.PaddingProperty, new Thickness(20, 8));
                // These brush values are ARGB, with alpha as the leading byte. The resting
                // background is therefore a faint white tint, which the pressed style below
                // replaces with one of higher alpha.
                Set(style, TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x12FFFFFFu));
                Set(style, TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0xFFD9D9D9u));
                Set(style, TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFCACACAu));
                style.Children.Add(PointerOverScale("scale(1.03)"));

                // Unlike PressedPresenter, this pressed style sets RenderTransform on the Button
                // itself, the same property the hover child sets. It is added after the hover
                // child, so when both states are active the 0.98 press scale replaces the 1.03
                // hover scale instead of multiplying with it.
                var pressed = new Style(x => x.Nesting().Class(":pressed"));
                Set(pressed, Visual.RenderTransformProperty, TransformOperations.Parse("scale(0.98)"));
                Set(pressed, TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x22FFFFFFu));
                style.Children.Add(pressed);
                return style;
            }

            styles.Add(FilledButton("GreenFilledButton", "Brush.Green"));
            styles.Add(FilledButton("RedFilledButton", "Brush.Red"));
            styles.Add(FilledButton("OrangeFilledButton", "Brush.Orange"));

            var grayOutline = new Style(x => x.OfType<Button>().Class("GrayOutlineButton"));
            Set(grayOutline, TemplatedControl.FontFamilyProperty, Resource("Font.Gilroy"));
            Set(grayOutline, TemplatedControl.FontSizeProperty, 19.8);
            Set(grayOutline, TemplatedControl.FontWeightProperty, FontWeight.Light);
            Set(grayOutline, Layoutable.WidthProperty, 203d);
            Set(grayOutline, Layoutable.HeightProperty, 51d);
            Set(grayOutline, TemplatedControl.BorderThicknessProperty, new Thickness(0.81));
            Set(grayOutline, TemplatedControl.CornerRadiusProperty, new CornerRadius(29.565));
            SetCenteredHand(grayOutline);
            // Thickness(horizontal, vertical) gives 41.4 on the left and right and 14.4 on the top
            // and bottom.
            Set(grayOutline, TemplatedControl.PaddingProperty, new Thickness(41.4, 14.4));
            SetOutlineLook(grayOutline);
            styles.Add(grayOutline);

            var action = new Style(x => x.OfType<Button>().Class("ActionButton"));
            Set(action, TemplatedControl.FontFamilyProperty, Resource("Font.Gilroy"));
            Set(action, TemplatedControl.FontSizeProperty, 14d);
            Set(action, TemplatedControl.FontWeightProperty, FontWeight.Light);
            Set(action, Layoutable.WidthProperty, 140d);
            Set(action, Layoutable.HeightProperty, 40d);
            Set(action, TemplatedControl.BorderThicknessProperty, new Thickness(1));
            Set(action, TemplatedControl.CornerRadiusProperty, new CornerRadius(20));
            SetCenteredHand(action);
            Set(action, TemplatedControl.PaddingProperty, new Thickness(20, 10));
            SetOutlineLook(action);
            styles.Add(action);

            styles.Add(SubtleButton("SaveButton"));

            var settingsIcon = new Style(x => x.OfType<Button>().Class("SettingsIconButton"));
            Set(settingsIcon, Layoutable.WidthProperty, 40d);
            Set(settingsIcon, Layoutable.HeightProperty, 40d);
            Set(settingsIcon, TemplatedControl.BorderThicknessProperty, new Thickness(1));
            // A corner radius of 20 on a 40 × 40 square is half of each side, which rounds the
            // button into a circle.
            Set(settingsIcon, TemplatedControl.CornerRadiusProperty, new CornerRadius(20));
            SetCenteredHand(settingsIcon);
            Set(settingsIcon, TemplatedControl.PaddingProperty, new Thickness(8));
            SetOutlineLook(settingsIcon);
            styles.Add(settingsIcon);

            styles.Add(SubtleButton("CancelButton"));

            var profileChrome = new Style(x => x.OfType<Button>().Class("ProfileChromeButton"));
            Set(profileChrome, TemplatedControl.FontFamilyProperty, Resource("Font.Gilroy"));
            Set(profileChrome, TemplatedControl.FontSizeProperty, 15d);
            Set(profileChrome, TemplatedControl.FontWeightProperty, FontWeight.SemiBold);
            // Unlike the other classes, Width is not set, so width comes from the button's own
            // layout; only height is fixed.
            Set(profileChrome, Layoutable.HeightProperty, 55.94);
            Set(profileChrome, TemplatedControl.BorderThicknessProperty, new Thickness(0));
            Set(profileChrome, TemplatedControl.CornerRadiusProperty, new CornerRadius(13.99));
            SetCenteredHand(profileChrome);
            Set(profileChrome, TemplatedControl.PaddingProperty, new Thickness(20, 0));
            Set(profileChrome, TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFFu));
            // An alpha byte of 00 makes the background fully transparent, so this class shows its
            // text over whatever lies behind it.
            Set(profileChrome, TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu));
            // This class animates Opacity, not brushes. The state children below change only
            // Opacity, and the 120 ms transition eases between their values.
            Set(profileChrome, Animatable.TransitionsProperty, new Transitions
            {
                new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(120) },
            });

            // All three state children set Opacity, so when several states hold at once the one
            // added last wins. Hovered and pressed gives 0.82, and disabled gives 0.45 whatever
            // else is true.
            var profilePointerOver = new Style(x => x.Nesting().Class(":pointerover"));
            Set(profilePointerOver, Visual.OpacityProperty, 0.92);
            profileChrome.Children.Add(profilePointerOver);

            var profilePressed = new Style(x => x.Nesting().Class(":pressed"));
            Set(profilePressed, Visual.OpacityProperty, 0.82);
            profileChrome.Children.Add(profilePressed);

            var profileDisabled = new Style(x => x.Nesting().Class(":disabled"));
            Set(profileDisabled, Visual.OpacityProperty, 0.45);
            profileChrome.Children.Add(profileDisabled);

            styles.Add(profileChrome);
        }
    }
}
