/*
 * A modal yes/no window: ShowAsync shows it over an owner, waits for it to close and reports which
 * button was pressed.
 */
using Avalonia.Controls;

namespace Bookmarks;

public partial class ConfirmDialog : Avalonia.Controls.Window
{
    /// <summary>
    /// Stays false if the window is closed without pressing either button, so ShowAsync then
    /// reports no.
    /// </summary>
    private bool confirmed;

    public ConfirmDialog()
    {
        InitializeComponent();
    }

    public ConfirmDialog(string head, string body) : this()
    {
        Head.Text = head;
        Body.Text = body;
    }

    private void OnYesClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        confirmed = true;
        Close();
    }

    private void OnNoClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        confirmed = false;
        Close();
    }

    public static async System.Threading.Tasks.Task<bool> ShowAsync(Avalonia.Controls.Window owner, string head, string body)
    {
        ConfirmDialog dialog = new(head, body);
        await dialog.ShowDialog(owner);
        return dialog.confirmed;
    }
}
