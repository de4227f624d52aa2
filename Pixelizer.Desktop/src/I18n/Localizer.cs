using System.Globalization;
using Avalonia;
using Avalonia.Data;

namespace Pixelizer.Desktop.I18n;

/// <summary>Interface languages — one column each in <see cref="LocStrings"/>.</summary>
public enum AppLang { En, Ru }

/// <summary>
/// The current interface language. Code reads strings through <see cref="T"/> and rebuilds its
/// texts on <see cref="Changed"/>; XAML uses <c>{i18n:T Key}</c>, which follows by itself.
/// </summary>
public sealed class Localizer
{
    public static Localizer Instance { get; } = new();

    private AppLang _language = AppLang.En;

    public event Action? Changed;

    public AppLang Language
    {
        get => _language;
        set
        {
            if (_language == value) return;
            _language = value;
            Changed?.Invoke();
        }
    }

    /// <summary>The string for <paramref name="key"/> in the current language, formatted with
    /// <paramref name="args"/>; an unknown key comes back as itself.</summary>
    public static string T(string key, params object?[] args)
    {
        var text = LocStrings.Get(key, Instance.Language);
        return args.Length == 0 ? text : string.Format(CultureInfo.CurrentCulture, text, args);
    }
}

/// <summary>
/// <c>{i18n:T Key}</c>: a binding to the string <see cref="Key"/> that updates on every language
/// switch. Also usable from code (the service provider is not used and may be null).
/// </summary>
public sealed class TExtension
{
    public TExtension() { }

    public TExtension(string key) => Key = key;

    public string Key { get; set; } = "";

    public IBinding ProvideValue(IServiceProvider? serviceProvider) => new LocText(Key).ToBinding();

    /// <summary>Pushes the current text on subscribe and again after each language change;
    /// the subscription ends with the binding.</summary>
    private sealed class LocText(string key) : IObservable<string>
    {
        public IDisposable Subscribe(IObserver<string> observer)
        {
            void Push() => observer.OnNext(Localizer.T(key));
            Action handler = Push;
            Localizer.Instance.Changed += handler;
            Push();
            return new Unsubscriber(() => Localizer.Instance.Changed -= handler);
        }
    }

    private sealed class Unsubscriber(Action dispose) : IDisposable
    {
        public void Dispose() => dispose();
    }
}
