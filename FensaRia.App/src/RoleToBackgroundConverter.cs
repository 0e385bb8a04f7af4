/*
 * Picks a chat message's bubble background from its role: user questions take the
 * UserMessageBackground resource, activity lines get a transparent brush, and every other role, or
 * a value that isn't a ChatRole, takes AssistantMessageBackground.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using FensaRia.Core.Chat;

namespace FensaRia.App;

public sealed class RoleToBackgroundConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is ChatRole role
            ? role switch
            {
                ChatRole.User => Application.Current.Resources["UserMessageBackground"],
                ChatRole.Activity => Brushes.Transparent,
                _ => Application.Current.Resources["AssistantMessageBackground"],
            }
            : Application.Current.Resources["AssistantMessageBackground"];

    /// <summary>
    /// The binding only runs one way; DoNothing leaves the source unchanged.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
