/*
 * A modal message window: the two-string constructor fills the Head and Body text blocks, the
 * close button handler shuts it, and ShowNotice returns a task that completes once the window
 * closes.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace App.Core;

public partial class NoticeDialog : Window
{
    public NoticeDialog()
    {
        InitializeComponent(true);
    }

    public NoticeDialog(string head, string body) : this()
    {
        Head.Text = head;
        Body.Text = body;
    }

    private void OnCloseClicked(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    public static Task ShowNotice(Window owner, string head, string body)
    {
        return new NoticeDialog(head, body).ShowDialog(owner);
    }
}
