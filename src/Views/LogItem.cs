/*
 * One event-log row for display; its colour brush defaults to gray.
 */
using System.Windows.Media;

namespace DradeTo.App.Views;

public class LogItem
{
    public string? Time { get; set; }
    public string? Icon { get; set; }
    public string? Text { get; set; }
    public Brush Color { get; set; } = Brushes.Gray;
}
