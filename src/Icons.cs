using System.Windows;

namespace Torvorix;

/// <summary>Each service's picture. The art is missing, so every picture is a blank of the size asked for.</summary>
public static class Icons
{
    public static FrameworkElement Make(Preset? preset, double size) => new System.Windows.Controls.Border { Width = size, Height = size };
}
