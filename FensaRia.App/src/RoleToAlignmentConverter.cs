using System.Globalization;
using System.Windows;
using System.Windows.Data;
using FensaRia.Core.Chat;

namespace FensaRia.App;

/// <summary>The user's questions sit on the right, activity lines in the middle, Yoco's replies on the left.</summary>
public sealed class RoleToAlignmentConverter : IValueConverter
{
    /// <summary>
    /// A value that is not a ChatRole, such as null while the item is being bound, falls back to
    /// the reply side.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is ChatRole role
            ? role switch
            {
                ChatRole.User => HorizontalAlignment.Right,
                ChatRole.Activity => HorizontalAlignment.Center,
                _ => HorizontalAlignment.Left,
            }
            : HorizontalAlignment.Left;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
