namespace DradeTo.App.Services;

public static class Fmt
{
    public static string Hm(int minutes) => throw new NotImplementedException();
    public static int EstMinutes(int distanceNm) => throw new NotImplementedException();
}
