/*
 * Builds, in code, the style rules for a settings screen and appends them to the caller's Styles
 * collection. PopulateSettings creates one Style per control class: a card Border, label and value
 * TextBlocks, a TextBox, a browse Button, a Slider and a CheckBox toggle. It fills each Style with
 * Setters, nests state rules under the Button and CheckBox styles, and adds each Style to styles
 * in a fixed order. The serviceProvider is used only to build the deferred Slider and CheckBox
 * templates. Calling the method twice on the same collection adds every rule twice.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Styling;

namespace CompiledAvaloniaXaml
{
    public partial class SettingsStyles
    {
        /// <summary>
        /// Changes styles in place and returns nothing. The order of the Add calls matters where
        /// two rules can match one control. Both TextBlock rules target the same type, so a
        /// TextBlock carrying both the SettingsLabel and SettingsValue classes takes FontFamily,
        /// FontSize, Foreground, TextAlignment and HorizontalAlignment from SettingsValue, because
        /// that rule is added later.
        /// </summary>
        public static void PopulateSettings(IServiceProvider serviceProvider, Styles styles)
        {
            // Matches only Border elements that carry the SettingsCard class, so the selector
            // chain reads as Border.SettingsCard. The background and border brushes are dynamic
            // resources: they are looked up by key at runtime and follow later changes to those
            // resources.
            var settingsCard = new Style { Selector = Selectors.Class(Selectors.OfType(default(Selector), typeof(Border)), "SettingsCard") };
            settingsCard.Add(new Setter { Property = Border.BackgroundProperty, Value = new DynamicResourceExtension("Brush.BackdropBlur.ServerBlock") });
            settingsCard.Add(new Setter { Property = Border.BorderBrushProperty, Value = new DynamicResourceExtension("Brush.Footer.Border") });
            settingsCard.Add(new Setter { Property = Border.BorderThicknessProperty, Value = new Thickness(1, 1, 1, 1) });
            settingsCard.Add(new Setter { Property = Border.CornerRadiusProperty, Value = new CornerRadius(20, 20, 20, 20) });
            // Padding is given as left, top, right, bottom. MinWidth applies to the whole Border,
            // so at minimum width the content gets 600 - 2*36 padding - 2*1 border = 526 units.
            settingsCard.Add(new Setter { Property = Decorator.PaddingProperty, Value = new Thickness(36, 32, 36, 32) });
            settingsCard.Add(new Setter { Property = Layoutable.MinWidthProperty, Value = 600d });
            styles.Add(settingsCard);

            var settingsLabel = new Style { Selector = Selectors.Class(Selectors.OfType(default(Selector), typeof(TextBlock)), "SettingsLabel") };
            settingsLabel.Add(new Setter { Property = TextBlock.FontFamilyProperty, Value = new DynamicResourceExtension("Font.Gilroy") });
            settingsLabel.Add(new Setter { Property = TextBlock.FontSizeProperty, Value = 14d });
            settingsLabel.Add(new Setter { Property = TextBlock.FontWeightProperty, Value = FontWeight.Normal });
            // This foreground literal is also used for SettingsValue text and for the toggle's
            // border brush, so changing only one of them breaks that visual match.
            settingsLabel.Add(new Setter { Property = TextBlock.ForegroundProperty, Value = new ImmutableSolidColorBrush(4291085508u) });
            // TextAlignment right-aligns the lines within the block, while HorizontalAlignment
            // right-aligns the block itself in its cell. Both are needed when the block is wider
            // than its text.
            settingsLabel.Add(new Setter { Property = TextBlock.TextAlignmentProperty, Value = TextAlignment.Right });
            settingsLabel.Add(new Setter { Property = Layoutable.HorizontalAlignmentProperty, Value = HorizontalAlignment.Right });
            settingsLabel.Add(new Setter { Property = Layoutable.VerticalAlignmentProperty, Value = VerticalAlignment.Center });
            styles.Add(settingsLabel);

            var settingsTextBox = new Style { Selector = Selectors.Class(Selectors.OfType(default(Selector), typeof(TextBox)), "SettingsTextBox") };
            settingsTextBox.Add(new Setter { Property = TemplatedControl.FontFamilyProperty, Value = new DynamicResourceExtension("Font.Gilroy") });
            settingsTextBox.Add(new Setter { Property = TemplatedControl.FontSizeProperty, Value = 14d });
            // The fixed height leaves little room for text: 30 minus 5+5 padding minus 2*1.48
            // border gives 17.04 units for a line at font size 14.
            settingsTextBox.Add(new Setter { Property = Layoutable.HeightProperty, Value = 30d });
            settingsTextBox.Add(new Setter { Property = TemplatedControl.BackgroundProperty, Value = new ImmutableSolidColorBrush(1305267404u) });
            settingsTextBox.Add(new Setter { Property = TemplatedControl.BorderBrushProperty, Value = new ImmutableSolidColorBrush(1305267404u) });
            settingsTextBox.Add(new Setter { Property = TemplatedControl.BorderThicknessProperty, Value = new Thickness(1.48, 1.48, 1.48, 1.48) });
            settingsTextBox.Add(new Setter { Property = TemplatedControl.ForegroundProperty, Value = new ImmutableSolidColorBrush(4292730333u) });
            settingsTextBox.Add(new Setter { Property = TemplatedControl.PaddingProperty, Value = new Thickness(15, 5, 15, 5) });
            settingsTextBox.Add(new Setter { Property = TemplatedControl.CornerRadiusProperty, Value = new CornerRadius(15, 15, 15, 15) });
            settingsTextBox.Add(new Setter { Property = Layoutable.VerticalAlignmentProperty, Value = VerticalAlignment.Center });
            settingsTextBox.Add(new Setter { Property = Layoutable.HorizontalAlignmentProperty, Value = HorizontalAlignment.Stretch });
            // These content alignments are passed to the template's text area, so the text stays
            // left-aligned and vertically centred inside a box that stretches horizontally.
            settingsTextBox.Add(new Setter { Property = TextBox.HorizontalContentAlignmentProperty, Value = HorizontalAlignment.Left });
            settingsTextBox.Add(new Setter { Property = TextBox.VerticalContentAlignmentProperty, Value = VerticalAlignment.Center });
            styles.Add(settingsTextBox);

            var browseButton = new Style { Selector = Selectors.Class(Selectors.OfType(default(Selector), typeof(Button)), "BrowseButton") };
            browseButton.Add(new Setter { Property = TemplatedControl.FontFamilyProperty, Value = new DynamicResourceExtension("Font.Gilroy") });
            browseButton.Add(new Setter { Property = TemplatedControl.FontSizeProperty, Value = 11d });
            // Width and height are fixed, so a long caption does not make the button grow. 180
            // minus 20+20 padding minus 2*1.48 border leaves 137.04 units for content at font size
            // 11.
            browseButton.Add(new Setter { Property = Layoutable.WidthProperty, Value = 180d });
            browseButton.Add(new Setter { Property = Layoutable.HeightProperty, Value = 40d });
            browseButton.Add(new Setter { Property = TemplatedControl.FontWeightProperty, Value = FontWeight.Normal });
            browseButton.Add(new Setter { Property = TemplatedControl.ForegroundProperty, Value = new ImmutableSolidColorBrush(4291151301u) });
            browseButton.Add(new Setter { Property = TemplatedControl.BackgroundProperty, Value = new ImmutableSolidColorBrush(4279242768u) });
            browseButton.Add(new Setter { Property = TemplatedControl.BorderBrushProperty, Value = new ImmutableSolidColorBrush(2154589292u) });
            browseButton.Add(new Setter { Property = TemplatedControl.BorderThicknessProperty, Value = new Thickness(1.48, 1.48, 1.48, 1.48) });
            browseButton.Add(new Setter { Property = TemplatedControl.CornerRadiusProperty, Value = new CornerRadius(20, 20, 20, 20) });
            browseButton.Add(new Setter { Property = Layoutable.VerticalAlignmentProperty, Value = VerticalAlignment.Center });
            browseButton.Add(new Setter { Property = ContentControl.HorizontalContentAlignmentProperty, Value = HorizontalAlignment.Center });
            browseButton.Add(new Setter { Property = ContentControl.VerticalContentAlignmentProperty, Value = VerticalAlignment.Center });
            browseButton.Add(new Setter { Property = TemplatedControl.PaddingProperty, Value = new Thickness(20, 5, 20, 5) });
            // The nesting selector stands for the parent's Button.BrowseButton, so this rule reads
            // Button.BrowseButton:pointerover. While the button is pressed both nested rules
            // match, and the pressed rule is added after this one, so its 0.6 opacity wins.
            var browseButtonPointerOver = new Style { Selector = Selectors.Class(Selectors.Nesting(default(Selector)), ":pointerover") };
            browseButtonPointerOver.Add(new Setter { Property = Visual.OpacityProperty, Value = 0.8 });
            browseButton.Add(browseButtonPointerOver);
            var browseButtonPressed = new Style { Selector = Selectors.Class(Selectors.Nesting(default(Selector)), ":pressed") };
            browseButtonPressed.Add(new Setter { Property = Visual.OpacityProperty, Value = 0.6 });
            browseButton.Add(browseButtonPressed);
            styles.Add(browseButton);

            var settingsSlider = new Style { Selector = Selectors.Class(Selectors.OfType(default(Selector), typeof(Slider)), "SettingsSlider") };
            settingsSlider.Add(new Setter { Property = Layoutable.HeightProperty, Value = 24d });
            settingsSlider.Add(new Setter { Property = Layoutable.MinHeightProperty, Value = 24d });
            settingsSlider.Add(new Setter { Property = Layoutable.MarginProperty, Value = new Thickness(0, 0, 0, 0) });
            // With ClipToBounds false, any part of the template drawn beyond the 24-unit height
            // stays visible instead of being cut off at the slider's edge.
            settingsSlider.Add(new Setter { Property = Visual.ClipToBoundsProperty, Value = false });
            settingsSlider.Add(new Setter { Property = Layoutable.VerticalAlignmentProperty, Value = VerticalAlignment.Center });
            // With Center alignment and no Width set, the slider is only as wide as its own
            // measured size rather than filling its cell.
            settingsSlider.Add(new Setter { Property = Layoutable.HorizontalAlignmentProperty, Value = HorizontalAlignment.Center });
            // The template tree is not built here. DeferredTransformationFactoryV2 wraps
            // TemplateFactories.SliderTemplate with the captured serviceProvider, and the tree is
            // created each time the template is applied to a Slider.
            settingsSlider.Add(new Setter
            {
                Property = TemplatedControl.TemplateProperty,
                Value = new ControlTemplate
                {
                    TargetType = typeof(Slider),
                    Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<Control>(TemplateFactories.SliderTemplate, serviceProvider)
                }
            });
            styles.Add(settingsSlider);

            // SettingsValue uses a different font key from the other text rules, and it centres
            // both its lines and its block.
            var settingsValue = new Style { Selector = Selectors.Class(Selectors.OfType(default(Selector), typeof(TextBlock)), "SettingsValue") };
            settingsValue.Add(new Setter { Property = TextBlock.FontFamilyProperty, Value = new DynamicResourceExtension("Font.InterFallback") });
            settingsValue.Add(new Setter { Property = TextBlock.FontSizeProperty, Value = 12d });
            settingsValue.Add(new Setter { Property = TextBlock.ForegroundProperty, Value = new ImmutableSolidColorBrush(4291085508u) });
            settingsValue.Add(new Setter { Property = TextBlock.TextAlignmentProperty, Value = TextAlignment.Center });
            settingsValue.Add(new Setter { Property = Layoutable.HorizontalAlignmentProperty, Value = HorizontalAlignment.Center });
            styles.Add(settingsValue);

            var settingsToggle = new Style { Selector = Selectors.Class(Selectors.OfType(default(Selector), typeof(CheckBox)), "SettingsToggle") };
            // Because the toggle is not focusable, keyboard focus navigation skips it; pointer
            // clicks still change its checked state.
            settingsToggle.Add(new Setter { Property = InputElement.FocusableProperty, Value = false });
            settingsToggle.Add(new Setter { Property = TemplatedControl.BackgroundProperty, Value = new ImmutableSolidColorBrush(4279242768u) });
            settingsToggle.Add(new Setter { Property = TemplatedControl.BorderBrushProperty, Value = new ImmutableSolidColorBrush(4291085508u) });
            settingsToggle.Add(new Setter { Property = TemplatedControl.BorderThicknessProperty, Value = new Thickness(1.48, 1.48, 1.48, 1.48) });
            settingsToggle.Add(new Setter { Property = TemplatedControl.CornerRadiusProperty, Value = new CornerRadius(4, 4, 4, 4) });
            settingsToggle.Add(new Setter { Property = Layoutable.HorizontalAlignmentProperty, Value = HorizontalAlignment.Center });
            settingsToggle.Add(new Setter { Property = Layoutable.VerticalAlignmentProperty, Value = VerticalAlignment.Center });
            settingsToggle.Add(new Setter { Property = Layoutable.WidthProperty, Value = 25d });
            settingsToggle.Add(new Setter { Property = Layoutable.HeightProperty, Value = 25d });
            // Same deferred pattern as the slider template, this time using ToggleTemplate, so
            // each CheckBox gets its own tree when its template is applied.
            settingsToggle.Add(new Setter
            {
                Property = TemplatedControl.TemplateProperty,
                Value = new ControlTemplate
                {
                    Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<Control>(TemplateFactories.ToggleTemplate, serviceProvider)
                }
            });
            // This rule only takes effect if ToggleTemplate builds a Path named PART_Check. If
            // that part is renamed or becomes another type, checking the box no longer changes its
            // look.
            var checkedMark = new Style { Selector = Selectors.Name(Selectors.OfType(Selectors.Template(Selectors.Class(Selectors.Nesting(default(Selector)), ":checked")), typeof(Path)), "PART_Check") };
            checkedMark.Add(new Setter { Property = Visual.OpacityProperty, Value = 1d });
            settingsToggle.Add(checkedMark);
            // Like the rule above, this one reaches into the template by part name and type, so it
            // needs a Border named PART_Root from ToggleTemplate.
            var checkedRoot = new Style { Selector = Selectors.Name(Selectors.OfType(Selectors.Template(Selectors.Class(Selectors.Nesting(default(Selector)), ":checked")), typeof(Border)), "PART_Root") };
            // This background applies only while the box is checked. Once it is unchecked, the
            // root Border's background falls back to whatever the template or other rules give it.
            checkedRoot.Add(new Setter { Property = Border.BackgroundProperty, Value = new ImmutableSolidColorBrush(4279900698u) });
            settingsToggle.Add(checkedRoot);
            // The pointerover and pressed rules set different properties, so a toggle pressed
            // under the pointer is both at 0.9 opacity and scaled down.
            var togglePointerOver = new Style { Selector = Selectors.Class(Selectors.Nesting(default(Selector)), ":pointerover") };
            togglePointerOver.Add(new Setter { Property = Visual.OpacityProperty, Value = 0.9 });
            settingsToggle.Add(togglePointerOver);
            var togglePressed = new Style { Selector = Selectors.Class(Selectors.Nesting(default(Selector)), ":pressed") };
            // The transform string is parsed once here, and the result is shared by every matching
            // toggle. RenderTransform scales around the default centre origin, so the 25 by 25 box
            // draws at 24.5 by 24.5 without affecting layout.
            togglePressed.Add(new Setter { Property = Visual.RenderTransformProperty, Value = TransformOperations.Parse("scale(0.98)") });
            settingsToggle.Add(togglePressed);
            // The toggle style is added last and carries its four nested rules with it, so none of
            // them exists in styles on its own.
            styles.Add(settingsToggle);
        }
    }
}
