using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FennoRa;

/// <summary>A few keys of the booth's keyboard and keypad, drawn the way the booth draws them, for the operator's theme preview.</summary>
internal static class BoothKeyboard
{
    /// <summary>The booth's key colour when a theme has no art for a key (BoothEngine's Slate).</summary>
    static readonly Color Slate = Color.FromRgb(0x33, 0x41, 0x55);

    /// <summary>
    /// Some letters and an email key from the keyboard, then digits and Enter from the number keypad. A key the theme has art for shows
    /// that PNG; the others are drawn plain with white text, as the booth falls back to.
    /// </summary>
    public static IEnumerable<Border> PreviewKeys(KeyboardTheme? theme)
    {
        foreach (var (label, art) in new[] { "Q", "W", "E", "@", ".com" }.Select(k => (k, theme?.Key(k)))
                     .Concat(new[] { "1", "2", "3", "Enter" }.Select(k => (k, theme?.Pad(k)))))
        {
            double width = label.Length > 1 ? 88 : 44;
            var key = new Border { Width = width, Height = 44, Margin = new Thickness(0, 0, 6, 0), CornerRadius = new CornerRadius(8) };
            if (art != null && Platform.LoadBitmap(art) is { } image)
            {
                key.Child = new System.Windows.Controls.Image { Source = image, Stretch = Stretch.Fill };
            }
            else
            {
                key.Background = new SolidColorBrush(Slate);
                key.Child = new TextBlock { Text = label, Foreground = Brushes.White, FontSize = 16, FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            }
            yield return key;
        }
    }
}
