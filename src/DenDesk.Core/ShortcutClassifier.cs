namespace DenDesk.Core;

/// <summary>
/// Picks a category id for a shortcut from keywords in its name; the first matching category wins.
/// </summary>
public static class ShortcutClassifier
{
    private static readonly (string Category, string[] Keywords)[] Rules =
    [
        ("browsers", ["Chrome", "Firefox", "Edge", "Opera", "Yandex", "Brave", "Vivaldi", "Tor Browser"]),
        ("games", ["Steam", "Epic Games", "GOG", "Battle.net", "Ubisoft", "Origin", "EA app", "Riot"]),
        ("work", ["Word", "Excel", "PowerPoint", "Outlook", "Acrobat", "Visual Studio", "Teams", "Notepad++"]),
        ("media", ["VLC", "Spotify", "Player", "Photoshop", "OBS", "Audacity", "GIMP", "Winamp"]),
    ];

    public static string CategoryFor(string name)
    {
        foreach (var (category, keywords) in Rules)
            if (keywords.Any(k => name.Contains(k, StringComparison.OrdinalIgnoreCase))) return category;
        return "other";
    }
}
