using Avalonia.Controls;
using Avalonia.Input;

namespace Pixelizer.Desktop;

/// <summary>
/// Синхронизирует пользовательский заголовок окна с состоянием окна и помечает его
/// как перетаскиваемую область: даблклик разворачивает/восстанавливает, кнопки
/// «свернуть/развернуть/закрыть» дёргают окно. Хром строится в разметке — здесь
/// только состояние и маршрутизация.
/// </summary>
internal static class FleckChrome
{
    /// <summary>
    /// Wires the title bar and the three caption buttons to one window; every handler is added and
    /// never removed, so call this once per window.
    /// </summary>
    public static void Attach(
        Window window,
        Control titleBar,
        Button minimize,
        Button maximize,
        Button close)
    {
        titleBar.PointerPressed += (_, e) =>
        {
            // Only the left button drags or toggles; right and middle presses fall through to
            // whatever else handles them.
            if (!e.GetCurrentPoint(titleBar).Properties.IsLeftButtonPressed)
            {
                return;
            }

            // The second press of a double click arrives as a separate event with ClickCount 2, so
            // the first press has already started a move drag.
            if (e.ClickCount == 2)
            {
                ToggleMaximize(window);
            }
            else
            {
                window.BeginMoveDrag(e);
            }
        };

        minimize.Click += (_, _) => window.WindowState = WindowState.Minimized;
        maximize.Click += (_, _) => ToggleMaximize(window);
        close.Click += (_, _) => window.Close();

        // The maximise glyph follows WindowState from any source, including the double click, the
        // button and the system, not just this button.
        window.PropertyChanged += (_, e) =>
        {
            if (e.Property == Window.WindowStateProperty)
            {
                maximize.Content = window.WindowState == WindowState.Maximized
                    ? "\uE923" // restore
                    : "\uE922"; // maximize
            }
        };
    }

    private static void ToggleMaximize(Window window)
    {
        window.WindowState = window.WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }
}
