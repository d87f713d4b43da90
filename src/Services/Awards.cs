namespace DradeTo.App.Services;

public class AwardTier
{
    public int Threshold { get; set; }
    public int Pct { get; set; }
    public string Color1 { get; set; } = "";
    public string Color2 { get; set; } = "";
    public string Glyph { get; set; } = "";
}

/// <summary>
/// 20 badges in 5 % steps of the airline's routes: with 100 routes one badge every 5 flights,
/// and the last badge at one flight per route.
/// </summary>
public static class Awards
{
    // One colour pair per group of five tiers: bronze, silver, gold, platinum.
    private static readonly (string C1, string C2)[] Metals =
    {
        ("#E0A46E", "#8C4A1C"), ("#E5E5EA", "#8E8E93"), ("#FFD60A", "#C98B00"), ("#BF5AF2", "#5E5CE6"),
    };
    // Segoe MDL2 glyphs cycled within each group: map pin, airplane, world, flag, star.
    private static readonly string[] Glyphs = { "\uE707", "\uE709", "\uE909", "\uE7C1", "\uE735" };

    public static List<AwardTier> Build(int totalRoutes)
    {
        // An unknown route count (0) takes 100, the intro's "one badge for every 5 flights".
        int routes = totalRoutes > 0 ? totalRoutes : 100;
        var tiers = new List<AwardTier>();
        for (int i = 0; i < 20; i++)
        {
            int pct = (i + 1) * 5;
            tiers.Add(new AwardTier
            {
                Pct = pct,
                // Rounded up, and at least one flight so no badge comes without flying; few routes
                // make neighbouring tiers share a threshold.
                Threshold = Math.Max(1, (routes * pct + 99) / 100),
                Color1 = Metals[i / 5].C1,
                Color2 = Metals[i / 5].C2,
                Glyph = Glyphs[i % 5],
            });
        }
        return tiers;
    }

    public static int EarnedCount(long flights, int totalRoutes) =>
        Build(totalRoutes).Count(t => flights >= t.Threshold);
}

/// <summary>
/// Keeps the highest badge count seen per pilot in %AppData%/dradeTo/badges.txt ("pilotId=count"
/// lines), so a lower figure from the server never takes a badge away.
/// </summary>
public static class BadgeStore
{
    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "dradeTo", "badges.txt");

    public static int Bump(string? pilotId, int earnedRaw)
    {
        // Without a pilot id there is nothing to key the count on.
        if (string.IsNullOrEmpty(pilotId)) return earnedRaw;
        var counts = Load();
        if (counts.TryGetValue(pilotId, out var stored) && stored >= earnedRaw) return stored;
        counts[pilotId] = earnedRaw;
        Save(counts);
        return earnedRaw;
    }

    private static Dictionary<string, int> Load()
    {
        var counts = new Dictionary<string, int>();
        // A missing or unreadable file starts empty; malformed lines are skipped.
        try
        {
            if (!File.Exists(FilePath)) return counts;
            foreach (var line in File.ReadAllLines(FilePath))
            {
                int eq = line.LastIndexOf('=');
                if (eq > 0 && int.TryParse(line[(eq + 1)..], out var n)) counts[line[..eq]] = n;
            }
        }
        catch { }
        return counts;
    }

    private static void Save(Dictionary<string, int> counts)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllLines(FilePath, counts.Select(kv => $"{kv.Key}={kv.Value}"));
        }
        catch { }
    }
}
