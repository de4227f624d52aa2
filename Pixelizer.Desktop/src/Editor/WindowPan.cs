using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace Pixelizer.Desktop.Editor;

/// <summary>
/// Lets a middle-button drag (or a Space + left drag) anywhere in the editor's root panel pan its
/// canvas, not only over the canvas itself — the stage margins, the status bar and so on.
/// </summary>
public static class WindowPan
{
    public static void Install(Panel root, Control canvas)
    {
        // How each canvas moves its view by a screen-space delta, and whether Space is held.
        (Action<Vector> Pan, Func<bool> SpacePan)? target = canvas switch
        {
            TilemapCanvas tc => (tc.PanBy, () => tc.SpacePan),
            EditorCanvas ec => (d =>
            {
                var (x, y) = ec.DocPointAt(new Point(ec.Bounds.Width / 2 - d.X, ec.Bounds.Height / 2 - d.Y));
                ec.CenterViewOn(x, y);
            }, () => ec.SpacePan),
            _ => null,
        };
        if (target is not { } t) return;
        Point? last = null;

        root.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            // Presses over the canvas are the canvas's own business (it pans and paints itself).
            if (e.Source is Visual v && (v == canvas || canvas.IsVisualAncestorOf(v))) return;
            var props = e.GetCurrentPoint(root).Properties;
            if (!props.IsMiddleButtonPressed && !(props.IsLeftButtonPressed && t.SpacePan())) return;
            last = e.GetPosition(root);
            e.Pointer.Capture(root);
            e.Handled = true;
        }, RoutingStrategies.Tunnel);

        root.AddHandler(InputElement.PointerMovedEvent, (_, e) =>
        {
            if (last is not { } from) return;
            var now = e.GetPosition(root);
            t.Pan(now - from);
            last = now;
            e.Handled = true;
        }, RoutingStrategies.Tunnel);

        root.AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
        {
            if (last is null) return;
            last = null;
            e.Pointer.Capture(null);
            e.Handled = true;
        }, RoutingStrategies.Tunnel);

        root.AddHandler(InputElement.PointerCaptureLostEvent, (_, _) => last = null);
    }
}
