namespace Couplet.Host.Controls;

/// <summary>One of the app's line icons, by <see cref="Kind"/>. The glyph art is missing, so every
/// icon draws as a blank placeholder of its size.</summary>
public sealed class Icon : Control
{
    public string Kind { get; set; } = "";
    public double StrokeWidth { get; set; } = 1.5;

    public double Size
    {
        get => Width;
        set { Width = value; Height = value; }
    }
}
