namespace DradeTo.App;

public class App : System.Windows.Application
{
    [STAThread] public static void Main() => new App().Run();
}
