using System.Windows;

namespace DradeTo.App.Views;

public class MainWindow : Window
{
    public void NavigateTo(string key) { }
}
