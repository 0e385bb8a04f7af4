/*
 * Maps text to a FlowDirection from TextDirection.Detect, for both code and XAML bindings.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using FensaRia.Core.Text;

namespace FensaRia.App;

/// <summary>Binds a message's text to the FlowDirection its first strong letter runs.</summary>
public sealed class TextToFlowDirectionConverter : IValueConverter
{
    /// <summary>
    /// Any other Detect result yields the fallback; ChatBubbleWindow passes RightToLeft, so its
    /// undecided input and status text run right to left.
    /// </summary>
    public static FlowDirection For(string? text, FlowDirection fallback = FlowDirection.LeftToRight) =>
        TextDirection.Detect(text) switch
        {
            TextDir.RightToLeft => FlowDirection.RightToLeft,
            TextDir.LeftToRight => FlowDirection.LeftToRight,
            _ => fallback
        };

    /// <summary>
    /// Bindings pass no fallback here, so undecided text runs left to right.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        For(value as string);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
