using System.Windows;

namespace DradeTo.App.Views;

public class RouteDetailWindow : Window
{
    public RouteDetailWindow(string flightNo, string dep, string arr, string distanceText, string timeText, string typesText) { }
}
