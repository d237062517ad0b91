using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace CompiledAvaloniaXaml
{
    public partial class SettingsStyles
    {
        /// <summary>
        /// Template builders for DeferredTransformationFactoryV2: the provider carries the template's
        /// name scope, where the PART_ names that Slider and the :checked rules look for are registered.
        /// </summary>
        public static class TemplateFactories
        {
            private static T Named<T>(IServiceProvider provider, string name, T control) where T : Control
            {
                control.Name = name;
                ((INameScope)provider.GetService(typeof(INameScope))!).Register(name, control);
                return control;
            }

            private static RepeatButton TrackPart(IServiceProvider provider, string name, string brushKey)
            {
                var button = Named(provider, name, new RepeatButton
                {
                    Height = 4,
                    Padding = new Thickness(0),
                    BorderThickness = new Thickness(0),
                    CornerRadius = new CornerRadius(2),
                    Focusable = false
                });
                button.Template = new FuncControlTemplate<RepeatButton>((b, _) => new Border
                {
                    [!Border.BackgroundProperty] = b[!TemplatedControl.BackgroundProperty],
                    CornerRadius = new CornerRadius(2)
                });
                button[!TemplatedControl.BackgroundProperty] = new DynamicResourceExtension(brushKey);
                return button;
            }

            /// <summary>
            /// The Slider template of SettingsSlider.
            /// </summary>
            public static object Build_1(IServiceProvider provider)
            {
                var thumb = new Thumb
                {
                    Width = 16,
                    Height = 16,
                    Template = new FuncControlTemplate<Thumb>((_, _) => new Ellipse { Fill = Brushes.White })
                };
                var track = Named(provider, "PART_Track", new Track
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    DecreaseButton = TrackPart(provider, "PART_DecreaseButton", "Brush.Slider.Fill"),
                    IncreaseButton = TrackPart(provider, "PART_IncreaseButton", "Brush.Slider.Track"),
                    Thumb = thumb
                });
                track.Bind(Track.MinimumProperty, new TemplateBinding(RangeBase.MinimumProperty));
                track.Bind(Track.MaximumProperty, new TemplateBinding(RangeBase.MaximumProperty));
                track.Bind(Track.ValueProperty, new TemplateBinding(RangeBase.ValueProperty) { Mode = BindingMode.TwoWay });
                return new Grid { Background = Brushes.Transparent, Children = { track } };
            }

            /// <summary>
            /// The CheckBox template of SettingsToggle: the mark stays hidden until :checked shows it.
            /// </summary>
            public static object Build_3(IServiceProvider provider)
            {
                var check = Named(provider, "PART_Check", new Path
                {
                    Data = Geometry.Parse("M2,6 L5,9 L10,3"),
                    Stroke = Brushes.White,
                    StrokeThickness = 2,
                    Stretch = Stretch.Uniform,
                    Margin = new Thickness(5),
                    Opacity = 0
                });
                var root = Named(provider, "PART_Root", new Border { Child = check });
                root.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
                root.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
                root.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
                root.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
                return root;
            }
        }
    }
}
