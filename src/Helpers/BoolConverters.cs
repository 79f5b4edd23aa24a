using System.Globalization;
using Microsoft.Maui.Controls;

namespace PyStudio.Helpers;

/// <summary>
/// 🔁 محوّل مشترك: يعكس قيمة بوليانية (true → false, false → true).
/// </summary>
public class InvertBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool b && !b;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool b && !b;
}

/// <summary>
/// 🎨 محوّل متعدّد الوسائط: يلوّن فقاعة الدردشة حسب (هل الرسالة مني؟ + الثيم الحالي).
/// </summary>
public class ChatBubbleColorConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Only the first binding value, "is this message mine", is read; the theme comes from the
        // running application instead of a binding.
        if (values.Length > 0 && values[0] is bool isMine)
        {
            // With no current application the comparison is false, so the light colours are used.
            var isDark = Application.Current?.RequestedTheme == AppTheme.Dark;
            return isMine
                ? Color.FromArgb(isDark ? "#1a3a5c" : "#ddf4ff")
                : Color.FromArgb(isDark ? "#2d333b" : "#f0f0f0");
        }
        // A missing or non-bool first value falls back to the dark-theme colour for other people's
        // messages, whatever the theme.
        return Color.FromArgb("#2d333b");
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
