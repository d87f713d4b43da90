/*
 * Holds the current UI language in a single shared instance, looks up strings through Strings.Get,
 * and persists the choice to a text file under the user's application data folder. Init reads the
 * saved code and accepts it only if listed in Languages. SetLanguage validates, stores, saves,
 * then raises change notifications.
 */
using System;
using System.ComponentModel;
using System.IO;

namespace DradeTo.App.Services;

public record LangOption(string Code, string Name)
{
    /// <summary>
    /// Default text display shows the native name, e.g. "Deutsch", instead of the record's
    /// generated text.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// Tiny index-based localization: `Instance["key"]` returns the string in the
/// current language. Raises PropertyChanged with the binding indexer name
/// ("Item[]") so WPF {Binding [key]} live-refreshes on language switch.
/// </summary>
public class LocalizationManager : INotifyPropertyChanged
{
    public static LocalizationManager Instance { get; } = new();

    public static readonly LangOption[] Languages = new[]
    {
        new LangOption("en", "English"),
        new LangOption("tr", "Türkçe"),
        new LangOption("es", "Español"),
        new LangOption("de", "Deutsch"),
        new LangOption("fr", "Français"),
        new LangOption("ru", "Русский"),
    };

    /// <summary>
    /// Stays "en" until Init or SetLanguage assigns a code from Languages.
    /// </summary>
    private string _lang = "en";
    public string Language => _lang;

    public string this[string key] => Strings.Get(_lang, key);

    public void Init()
    {
        var saved = Load();
        // Init raises no PropertyChanged, so views already bound keep their old strings.
        if (!string.IsNullOrEmpty(saved) && Array.Exists(Languages, l => l.Code == saved))
            _lang = saved;
    }

    public void SetLanguage(string code)
    {
        // Repeating the current code returns early, skipping the save and notifications.
        if (string.IsNullOrEmpty(code) || code == _lang) return;
        if (!Array.Exists(Languages, l => l.Code == code)) return;
        _lang = code;
        Save(code);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));
    }

    private static string FilePath =>
        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "dradeTo", "lang.txt");

    private static void Save(string code)
    {
        // Write failures are swallowed, so the language changes for this session but is not kept.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, code);
        }
        catch { }
    }

    private static string? Load()
    {
        // Trim turns "de\n" into "de", which then passes Init's Languages check.
        try { return File.Exists(FilePath) ? File.ReadAllText(FilePath).Trim() : null; }
        catch { return null; }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
