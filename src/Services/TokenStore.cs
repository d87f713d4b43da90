namespace DradeTo.App.Services;

public static class TokenStore
{
    public static void Clear() { }
}
