using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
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

            /// <summary>
            /// A track part takes presses over the whole height and draws a thin bar in its brush.
            /// </summary>
            private static RepeatButton TrackPart(IServiceProvider provider, string name, string brushKey)
            {
                var button = Named(provider, name, new RepeatButton
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    Focusable = false,
                    Template = new FuncControlTemplate<RepeatButton>((b, _) => new Grid
                    {
                        Background = Brushes.Transparent,
                        Children =
                        {
                            new Border
                            {
                                Height = 4,
                                CornerRadius = new CornerRadius(2),
                                VerticalAlignment = VerticalAlignment.Center,
                                [!Border.BackgroundProperty] = b[!TemplatedControl.BackgroundProperty]
                            }
                        }
                    })
                });
                button[!TemplatedControl.BackgroundProperty] = new DynamicResourceExtension(brushKey);
                return button;
            }

            /// <summary>
            /// The Slider template of SettingsSlider.
            /// </summary>
            public static object SliderTemplate(IServiceProvider provider)
            {
                var thumb = new Thumb
                {
                    Width = 16,
                    Height = 16,
                    Template = new FuncControlTemplate<Thumb>((_, _) => new Ellipse { Fill = Brushes.White })
                };
                var track = Named(provider, "PART_Track", new Track
                {
                    [!Track.MinimumProperty] = new TemplateBinding(RangeBase.MinimumProperty),
                    [!Track.MaximumProperty] = new TemplateBinding(RangeBase.MaximumProperty),
                    [!Track.ValueProperty] = new TemplateBinding(RangeBase.ValueProperty) { Mode = BindingMode.TwoWay },
                    Orientation = Orientation.Horizontal,
                    DecreaseButton = TrackPart(provider, "PART_DecreaseButton", "Brush.Slider.Fill"),
                    IncreaseButton = TrackPart(provider, "PART_IncreaseButton", "Brush.Slider.Track"),
                    Thumb = thumb
                });
                return new Grid { Background = Brushes.Transparent, Children = { track } };
            }

            /// <summary>
            /// The CheckBox template of SettingsToggle: the mark stays hidden until :checked shows it.
            /// </summary>
            public static object ToggleTemplate(IServiceProvider provider)
            {
                var check = Named(provider, "PART_Check", new Path
                {
                    Data = Geometry.Parse("M2,6 L5,9 L10,3"),
                    Stroke = Brushes.White,
                    StrokeThickness = 2,
                    Stretch = Stretch.Uniform,
                    Margin = new Thickness(5)
                });
                // At template priority, as XAML sets template values, so the :checked style can show it.
                check.SetValue(Visual.OpacityProperty, 0d, BindingPriority.Template);
                return Named(provider, "PART_Root", new Border
                {
                    [!Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty),
                    [!Border.BorderBrushProperty] = new TemplateBinding(TemplatedControl.BorderBrushProperty),
                    [!Border.BorderThicknessProperty] = new TemplateBinding(TemplatedControl.BorderThicknessProperty),
                    [!Border.CornerRadiusProperty] = new TemplateBinding(TemplatedControl.CornerRadiusProperty),
                    Child = check
                });
            }
        }
    }
}
