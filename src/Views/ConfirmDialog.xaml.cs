/*
 * Modal yes/cancel dialog for delete confirmations, with localized texts and a caller-supplied
 * message. AskDelete builds the message around an item name and reports whether Yes was chosen.
 */
using System.Windows;
using System.Windows.Input;
using DradeTo.App.Services;

namespace DradeTo.App.Views;

public partial class ConfirmDialog : Window
{
    public ConfirmDialog(string message)
    {
        InitializeComponent();
        Title = TitleText.Text = Loc.T("confirm_delete_title");
        YesText.Text = Loc.T("confirm_delete_yes");
        NoBtn.Content = Loc.T("common_cancel");
        MsgText.Text = message;
    }

    /// <summary>
    /// Returns true only when Yes set DialogResult true; Cancel or closing the window gives false.
    /// </summary>
    public static bool AskDelete(Window owner, string itemName)
    {
        var d = new ConfirmDialog(string.Format(Loc.T("confirm_delete_msg"), itemName));
        if (owner is not null) d.Owner = owner;
        return d.ShowDialog() == true;
    }

    private void Yes_Click(object sender, MouseButtonEventArgs e) => DialogResult = true;
    private void No_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
