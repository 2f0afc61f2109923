/*
 * Shows the bookmarks of one document in a list window and lets the user jump to, enable or
 * disable, delete or annotate the selected one. RefreshRows rebuilds the row view models from the
 * store's entries for the current document path, then updates the title, hint text and button
 * states. Toggling, deleting and saving a note change the selected Bookmark or the store, call the
 * navigator's Reset, and then refresh the list. After a toggle or a note save the same bookmark is
 * selected again; after a delete nothing is selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace Bookmarks;

public partial class BookmarkWindow : Window
{
    private readonly BookmarkManager _store;
    private readonly IAddressNavigator _listener;
    private string _documentPath;
    private string _documentName;
    private List<BookmarkViewModel> _rows = new();

    /// <summary>
    /// 디자이너 전용.
    /// </summary>
    public BookmarkWindow()
        : this(new BookmarkManager(BookmarkManager.DefaultStorePath), new NullBookmarkSaver(), "", "")
    {
    }

    /// <summary>
    /// A null documentPath or documentName becomes "", so the Length checks in RefreshRows cannot
    /// throw.
    /// </summary>
    public BookmarkWindow(BookmarkManager store, IAddressNavigator listener, string documentPath, string documentName)
    {
        InitializeComponent();
        _store = store;
        _listener = listener;
        _documentPath = documentPath ?? "";
        _documentName = documentName ?? "";
        RefreshRows();
    }

    public IReadOnlyList<BookmarkViewModel> Rows => _rows;

    public Bookmark? SelectedBookmark => (List.SelectedItem as BookmarkViewModel)?.Bookmark;

    /// <summary>문서가 다시 열리면 다른 문서의 북마크를 보여준다.</summary>
    public void SetDocument(string documentPath, string documentName)
    {
        _documentPath = documentPath ?? "";
        _documentName = documentName ?? "";
        RefreshRows();
    }

    public void RefreshRows()
    {
        // Selection and ItemsSource are cleared before the rows are rebuilt, so after any refresh
        // no row is selected and ApplySelection disables the actions until a row is picked.
        List.SelectedItem = null;
        List.ItemsSource = null;

        var rows = new List<BookmarkViewModel>();
        foreach (var bookmark in _store.FindByDocument(_documentPath))
            rows.Add(new BookmarkViewModel(bookmark));
        _rows = rows;
        List.ItemsSource = _rows;

        Title.Text = global::App.Icons.Localizer.Translate("bookmark.list.title",
            _documentName.Length == 0 ? global::App.Icons.Localizer.Translate("document.unnamed") : _documentName, _rows.Count);
        // An empty path shows the no-document hint whatever the row count. Otherwise zero rows
        // shows the empty message, and one or more rows shows the usage hint.
        Note.Text = _documentPath.Length == 0 ? global::App.Icons.Localizer.Translate("bookmark.list.nodocument")
            : _rows.Count == 0 ? global::App.Icons.Localizer.Translate("bookmark.list.empty")
            : global::App.Icons.Localizer.Translate("bookmark.list.hint");
        ApplySelection();
    }

    private void List_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        var bookmark = SelectedBookmark;
        NoteBox.Text = bookmark?.Note ?? "";
        Selected.Text = bookmark == null ? "" : bookmark.Label + "   " + bookmark.AnchorText;
        ApplySelection();
    }

    private void ApplySelection()
    {
        bool hasSelection = SelectedBookmark != null;
        GoButton.IsEnabled = hasSelection;
        DeleteButton.IsEnabled = hasSelection;
        ToggleButton.IsEnabled = hasSelection;
        NoteButton.IsEnabled = hasSelection;
        NoteBox.IsEnabled = hasSelection;
    }

    // 행을 클릭하면 해당 북마크 위치로 이동한다.
    private async void List_Tapped(object? sender, TappedEventArgs e)
    {
        await GoToSelectedAsync();
    }

    private async void GoButton_Click(object? sender, RoutedEventArgs e)
    {
        await GoToSelectedAsync();
    }

    /// <summary>
    /// Row taps and the Go button both come here. Without a selection this does nothing.
    /// </summary>
    private async System.Threading.Tasks.Task GoToSelectedAsync()
    {
        var bookmark = SelectedBookmark;
        if (bookmark == null)
            return;

        await _listener.SubmitAsync(bookmark);
    }

    private void ToggleButton_Click(object? sender, RoutedEventArgs e)
    {
        var bookmark = SelectedBookmark;
        if (bookmark == null)
            return;

        // The flag is flipped on the Bookmark object itself. RefreshKeepingSelection then rebuilds
        // the rows so the new state shows.
        bookmark.Enabled = !bookmark.Enabled;
        _listener.Reset();
        RefreshKeepingSelection(bookmark);
    }

    private void DeleteButton_Click(object? sender, RoutedEventArgs e)
    {
        var bookmark = SelectedBookmark;
        if (bookmark == null)
            return;

        _store.Remove(bookmark);
        _listener.Reset();
        // A plain refresh is used because the removed bookmark has no row left to reselect.
        RefreshRows();
    }

    private void NoteBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Return)
            return;

        // The Return key is marked handled here, so it is not processed any further after the note
        // is saved.
        e.Handled = true;
        SaveNote();
    }

    private void NoteButton_Click(object? sender, RoutedEventArgs e)
    {
        SaveNote();
    }

    private void SaveNote()
    {
        var bookmark = SelectedBookmark;
        if (bookmark == null)
            return;

        // Each CR and each LF becomes a space, and only the ends are trimmed. For example, "
        // a\r\nb " becomes "a  b" with two inner spaces.
        bookmark.Note = (NoteBox.Text ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        _listener.Reset();
        RefreshKeepingSelection(bookmark);
    }

    private void RefreshKeepingSelection(Bookmark bookmark)
    {
        RefreshRows();
        foreach (var row in _rows)
        {
            // Rows are matched by reference. The old row is found again only if FindByDocument
            // returns the same Bookmark instance; if no row matches, nothing is selected.
            if (ReferenceEquals(row.Bookmark, bookmark))
            {
                List.SelectedItem = row;
                return;
            }
        }
    }

    /// <summary>
    /// A navigator that does nothing, used by the designer constructor.
    /// </summary>
    private sealed class NullBookmarkSaver : IAddressNavigator
    {
        public System.Threading.Tasks.Task SubmitAsync(Bookmark bookmark)
        {
            return System.Threading.Tasks.Task.CompletedTask;
        }

        public void Reset()
        {
        }
    }
}
