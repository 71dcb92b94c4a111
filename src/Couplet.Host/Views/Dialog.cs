using System.Windows.Input;
using System.Windows.Media.Effects;
using Couplet.Host.Services;

namespace Couplet.Host.Views;

/// <summary>Own-UI dialog: a modal window with a shared frame (surface card, title, body, and a right-aligned
/// button row). Subclasses fill <see cref="Body"/> and the button row; buttons set
/// <see cref="Window.DialogResult"/> to close. Enter closes without accepting, unless a button is the default.</summary>
public class Dialog : Window
{
    protected readonly StackPanel Body = new();
    protected readonly StackPanel Buttons = new() { Orientation = Orientation.Horizontal,
        HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 20, 0, 0) };

    public Dialog(Window? owner, string title)
    {
        // Only a visible owner is used; otherwise the dialog centres on screen.
        Owner = owner?.IsVisible == true ? owner : null;
        WindowStartupLocation = Owner is not null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        WindowStyle = WindowStyle.None;
        // Needed together with WindowStyle.None so the card's rounded frame and shadow show over a
        // transparent window.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        ShowInTaskbar = false;
        Title = title;
        // Direction follows the UI language, so the right-aligned button row mirrors in
        // right-to-left languages.
        FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        SetResourceReference(FontFamilyProperty, "UiFont");
        UseLayoutRounding = true;
        var content = Ui.V(Ui.T(title, "ScreenTitle", 19, false), Body, Buttons);
        Body.Margin = new Thickness(0, 10, 0, 0);
        var card = Ui.Panel(content, new(24, 20, 24, 20));
        card.Width = 440;
        card.Margin = new Thickness(24); // room for the shadow inside the transparent window
        Ui.Bg(card, "SurfaceBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "Line2Brush");
        card.Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 4, Opacity = 0.45 };
        // DragMove throws InvalidOperationException if the button is already up by the time it
        // runs; the drag is simply skipped then.
        card.MouseLeftButtonDown += (_, e) => { if (e.ButtonState == MouseButtonState.Pressed)
            { try { DragMove(); } catch (InvalidOperationException) { } } };
        Content = card;
        // Enter closes the dialog without accepting; a default button takes Enter itself.
        KeyDown += (_, e) => { if (e.Key == Key.Enter && !Buttons.Children.OfType<Button>().Any(b => b.IsDefault)) DialogResult = false; };
    }

    protected Button AddButton(string key, bool primary, Action? onClick)
    {
        var b = Ui.B(primary ? "PrimaryButton" : "OutlineButton", key, onClick: onClick);
        b.Margin = new Thickness(8, 0, 0, 0);
        Buttons.Children.Add(b);
        return b;
    }
}

/// <summary>The confirm dialog: a body text, Cancel, and a confirm button that is the default button.</summary>
public sealed class ConfirmDialog : Dialog
{
    public ConfirmDialog(Window? owner, string title, string body, string yesKey) : base(owner, title)
    {
        Body.Children.Add(Ui.T(body, "Body2"));
        AddButton("Cancel", false, () => DialogResult = false);
        var yes = AddButton(yesKey, true, () => DialogResult = true);
        // IsDefault gives the confirm button Enter-key activation.
        yes.IsDefault = true;
    }
}
