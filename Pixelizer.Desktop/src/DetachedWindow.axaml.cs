using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace Pixelizer.Desktop;

/// <summary>
/// A tab view detached into its own window. The view keeps its state;
/// pressing Attach returns it to its tab.
/// </summary>
public partial class DetachedWindow : Window
{
    private string _tabTitle = "";

    public string TabKey { get; }
    public Control View { get; }

    public DetachedWindow(string tabKey, string title, Control view)
    {
        InitializeComponent();
        TabKey = tabKey;
        View = view;
        SetTabTitle(title);

        ContentHost.Children.Add(view);
        FleckChrome.Attach(this, TitleBar, MinimizeButton, MaximizeButton, CloseButton);

        AttachButton.Click += (_, _) => ReturnToTabs();

        // Posted so activation or focus runs once the window is shown.
        Opened += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            if (View is IFleckTabView tab) tab.OnTabActivated();
            else View.Focus();
        });
    }

    public void SetTabTitle(string title)
    {
        // Kept so reattaching uses the latest title.
        _tabTitle = title;
        TitleText.Text = title;
        Title = "FLECK — " + title;
    }

    /// <summary>Reattach: hand the view back to the main tab strip at its tab.</summary>
    private void ReturnToTabs()
    {
        var shell = ShellWindow.Current;
        // With no shell window, the view stays detached and this window stays open.
        if (shell == null) return;
        // Remove before attaching: an Avalonia control can have only one parent.
        ContentHost.Children.Remove(View);
        shell.AttachView(TabKey, _tabTitle, View);
        Close();
    }
}
