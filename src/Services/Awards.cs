namespace DradeTo.App.Services;

public class AwardTier
{
    public int Threshold { get; set; }
    public int Pct { get; set; }
    public string Color1 { get; set; } = "";
    public string Color2 { get; set; } = "";
    public string Glyph { get; set; } = "";
}

public static class Awards
{
    public static List<AwardTier> Build(int totalRoutes) => throw new NotImplementedException();
    public static int EarnedCount(long flights, int totalRoutes) => throw new NotImplementedException();
}

public static class BadgeStore
{
    public static int Bump(string? pilotId, int earnedRaw) => throw new NotImplementedException();
}
