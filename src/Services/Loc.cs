/*
 * Looks up a localized text by key through the shared LocalizationManager instance.
 */
namespace DradeTo.App.Services
{
    /// <summary>Kurz-Accessor für Code-behind-Texte: Loc.T("pages.bid.empty").</summary>
    public static class Loc
    {
        public static string T(string key) => LocalizationManager.Instance[key];
    }
}
