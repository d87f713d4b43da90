using System.Windows.Controls;

namespace DradeTo.App.Views;

// placeholder until the pilots page lands
public class PilotsPage : UserControl { }
