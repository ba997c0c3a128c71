// Stand-in for the game's localization, written from this project's callers.
using System.Collections.Generic;
using System.Text.RegularExpressions;

/// <summary>
/// Turns $tokens into text: $KEY_name into the key bound to button name, a known word into its
/// translation, an unknown one into [word].
/// </summary>
public class Localization
{
    static Localization s_instance;
    static readonly Regex s_token = new Regex(@"\$([A-Za-z0-9_]+)");

    public static Localization instance => s_instance ??= new Localization();

    public Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public void AddWord(string key, string text) => m_translations[key.TrimStart('$')] = text;

    public string Translate(string word)
    {
        word = word.TrimStart('$');
        if (word.StartsWith("KEY_")) return ZInput.GetBoundKeyString(word.Substring(4));
        return m_translations.TryGetValue(word, out var t) ? t : "[" + word + "]";
    }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        return s_token.Replace(text, m => Translate(m.Groups[1].Value));
    }

}
