namespace DradeTo.App.Tests;

public class StartTests
{
    [Fact]
    public void Placeholder() { }
}
