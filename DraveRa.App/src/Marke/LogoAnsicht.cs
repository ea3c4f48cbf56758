using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace DraveRa.App.Marke;

/// <summary>Die Wortmarke: «eifach gäbig» auf einem grünen Leuchtstift-Strich.</summary>
public sealed class LogoAnsicht : Grid
{
    public LogoAnsicht()
    {
        // The band sits behind the lower part of the letters, like a highlighter stroke.
        Children.Add(new LeuchtstiftStrich { Margin = new Thickness(-2, 12, -4, 0) });
        Children.Add(new TextBlock
        {
            Text = "eifach gäbig",
            FontSize = 22,
            FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Color.Parse("#161514")),
            VerticalAlignment = VerticalAlignment.Center,
        });
    }
}
