/*
 * Wraps a Bookmark for display, passing most fields straight through and adding a localized on/off
 * text with a matching colour brush. The view label is worked out once in the constructor, and an
 * empty View gives an empty label without building a ViewItem.
 */
using App.Icons;

namespace Bookmarks;

public sealed class BookmarkViewModel
{
    private readonly string _viewText;

    public BookmarkViewModel(Bookmark bookmark)
    {
        Bookmark = bookmark;
        _viewText = bookmark.View.Length == 0 ? "" : new ViewItem(bookmark.View).Label;
    }

    public Bookmark Bookmark { get; }

    public string Label => Bookmark.Label;

    public string AnchorText => Bookmark.AnchorText;

    public string ViewText => _viewText;

    public string Note => Bookmark.Note;

    public string StateText => (Bookmark.Enabled ? Localizer.Translate("bookmark.state.on") : Localizer.Translate("bookmark.state.off"));

    public Avalonia.Media.IBrush StateBrush => (Bookmark.Enabled ? new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(78, 201, 176))
        : new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(154, 154, 154)));
}
