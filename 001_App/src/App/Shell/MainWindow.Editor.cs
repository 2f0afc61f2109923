/*
 * Backs the main window's editor pane: it wraps comment text, turns clicks in the editor into
 * address navigation or location reveals, and sets menu items' enabled state from capability flags
 * and the current selection. It also draws bookmark markers on lines whose text starts with a
 * bookmark's address, and keeps a back/forward navigation history. These members share window
 * state: the selected node and view, the current document id, the current code with its segments,
 * and the history list with its index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using AvaloniaEdit.Document;
using App.Core;
using App.Icons;
using Bookmarks;
using JallaNex.Decompiler.Service.Contract;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace App.Shell;

public partial class MainWindow : Window, Prompts.IDocumentHost, ILicenceAware, Sessions.IStatusReporter, IAddressNavigator, ISearchable, IFolderHost
{
    /// <summary>
    /// Every input line becomes one or more output lines, each starting with "' " and ending in
    /// '\n'. Words come from splitting on single spaces with empty pieces dropped, so runs of
    /// spaces collapse. With width 10, "ab cd efgh" builds "' ab cd" (7 characters); adding " efgh"
    /// would make 12, so it yields "' ab cd\n' efgh\n". A single word longer than width is never
    /// split, and null or an empty line yields "' \n".
    /// </summary>
    private static string WrapCommentText(string text, int width)
    {
        var result = new System.Text.StringBuilder();
        // CRLF is reduced to '\n' first, so words never carry a trailing '\r'.
        var content = (text ?? "").Replace("\r\n", "\n").Split('\n');
        foreach (var rawLine in content)
        {
            var current = new System.Text.StringBuilder("' ");
            foreach (var word in rawLine.Split(' '))
            {
                if (word.Length == 0)
                    continue;
                // Length > 2 means the line already holds a word beyond the prefix, so a first
                // word is always placed even when it overflows.
                if (current.Length > 2 && current.Length + 1 + word.Length > width)
                {
                    result.Append(current).Append('\n');
                    current = new System.Text.StringBuilder("' ");
                }
                if (current.Length > 2)
                    current.Append(' ');
                current.Append(word);
            }
            result.Append(current).Append('\n');
        }
        return result.ToString();
    }

    private void UpdateSegmentControlsEnabled()
    {
        // Rename stays disabled until the rename capability is on and the current code reports its
        // segment list as complete.
        bool segmentsReady = canRename && currentCode != null
            && currentCode.SegmentsComplete;
        RenameMenu.IsEnabled = segmentsReady;
        RenameContextItem.IsEnabled = segmentsReady;
    }

    private void OnEditorPointerPressed(object sender, PointerPressedEventArgs e)
    {
        var editor = Editor;
        PointerPointProperties props = e.GetCurrentPoint(editor).Properties;
        var position = editor.GetPositionFromPoint(e.GetPosition(editor));
        if (position == null) return;
        // A right click moves the caret to the clicked spot, so Rename from the context menu,
        // which reads the caret, acts on that spot.
        if (props.IsRightButtonPressed)
        {
            editor.TextArea.Caret.Position = position.Value;
            return;
        }
        if (!props.IsLeftButtonPressed || e.ClickCount != 2) return;
        // Editor positions are 1-based, while segments use zero-based lines and columns.
        int line = position.Value.Line - 1;
        int column = position.Value.Column - 1;
        // Retrying one column left catches a click just past a segment's end: a segment with Start
        // 4 and Length 3 covers columns 4 to 6, so a click at 7 still matches it.
        var segment = FindSegmentAt(line, column)
            ?? FindSegmentAt(line, column - 1);
        // An address of 0 counts as no target, so the click falls back to revealing the location.
        if (segment != null && segment.Address != 0)
        {
            Dispatcher.UIThread.Post(() => TryNavigateToAddressAsync(segment.Address));
            return;
        }
        Dispatcher.UIThread.Post(() => RevealLocation(line, column));
    }

    private void OnRenameClicked(object sender, RoutedEventArgs e)
    {
        var caret = Editor.TextArea.Caret;
        RevealLocation(caret.Line - 1, caret.Column - 1);
    }

    private CodeSegmentDto FindSegmentAt(int zeroBasedLine, int column)
    {
        // A negative column returns null; this happens on the column-minus-one retry at column 0.
        if (currentCode == null || column < 0)
            return null;
        // The scan is linear and the first match wins; the end column (Start + Length) is
        // excluded.
        foreach (var seg in currentCode.Segments)
        {
            if (seg.Line == zeroBasedLine
                && column >= seg.Start
                && column < seg.Start + seg.Length)
                return seg;
        }
        return null;
    }

    private void UpdateAnalyzeEnabled()
    {
        bool editReady = canFindReferences && currentDocumentId != null;
        AnalyzeMenu.IsEnabled = editReady;
        AnalyzeContextItem.IsEnabled = editReady;
    }

    private void OnRefreshClicked(object sender, RoutedEventArgs e)
    {
        _ = RefreshViewAsync();
    }

    private static string CompletenessLabel(bool? complete)
    {
        string key;
        if (complete == true)
            key = "completeness.yes";
        else if (complete == false)
            key = "completeness.no";
        else
            key = "completeness.unknown";
        // The nullable flag selects one of three translation keys, so null gets its own "unknown"
        // label.
        return Localizer.Translate(key);
    }

    private void OnItemTapped(object sender, TappedEventArgs e)
    {
        if (AnalyzerList.SelectedItem is FileEntry item)
            _ = SelectItemAsync(item);
    }

    private void ResetAnalyzerView()
    {
        analyzerEntries.Clear();
        AnalyzerList.ItemsSource = null;
        AnalyzerTitle.Text = Localizer.Translate("analyzer.idle.title");
        AnalyzerNote.Text = Localizer.Translate("analyzer.idle.note");
    }

    private void UpdateMenuEnabled()
    {
        ControlFlowMenu.IsEnabled = canShowControlFlow && currentDocumentId != null
            && NodeKinds.IsProcedure(selectedNode?.Kind ?? "");
        CallGraphMenu.IsEnabled = currentDocumentId != null && IsTreeNodeEnabled(selectedNode);
        // Show Bytes also needs an address on the selected node and a non-empty hex buffer.
        ShowBytesMenu.IsEnabled = canShowHex && canResolveAddress && currentDocumentId != null
            && selectedNode != null && selectedNode.Address.HasValue
            && Hex.TotalSize > 0L;
        FormImageMenu.IsEnabled = canShowDesignerLayout && currentDocumentId != null
            && selectedNode != null && selectedNode.Views.Contains("designer");
    }

    /// <summary>
    /// The search covers a fixed depth: groups under each top-level child of rootNode, their
    /// children, and one more level inside member-group children. A match is by reference, and a
    /// node deeper than that, or no root, gives an empty string.
    /// </summary>
    private string FindOwningGroupName(TreeNode node)
    {
        if (rootNode == null)
            return "";
        foreach (TreeNode root in rootNode.Children)
        {
            foreach (TreeNode group in root.Children)
            {
                foreach (TreeNode child in group.Children)
                {
                    if (ReferenceEquals(child, node))
                        return group.Name;
                    if (NodeKinds.IsMemberGroup(child.Kind))
                    {
                        foreach (TreeNode member in child.Children)
                        {
                            if (ReferenceEquals(member, node))
                                return group.Name;
                        }
                    }
                }
            }
        }
        return "";
    }

    private static string BuildQualifiedName(TreeNode node)
    {
        // The walk starts at the parent, so a class node is qualified by its enclosing container,
        // not by itself. A node "Click" whose nearest form/class/module/usercontrol ancestor is
        // "Form1" gives "Form1.Click". With no such ancestor, the bare name is returned.
        TreeNode container = node.Parent;
        while (container != null
            && !(container.Kind == "form" || container.Kind == "class"
                || container.Kind == "module" || container.Kind == "usercontrol"))
            container = container.Parent;
        if (container != null)
            return container.Name + "." + node.Name;
        return node.Name;
    }

    private int IndexOfBookmarkNode(List<Bookmark> bookmarks)
    {
        // Returns the first bookmark whose NodeId equals the selected node's id, or -1 when none
        // matches or nothing is selected.
        for (int index = 0; index < bookmarks.Count; index++)
        {
            if (selectedNode != null && bookmarks[index].NodeId == selectedNode.Id)
                return index;
        }
        return -1;
    }

    private void ApplyBookmarkDecorations()
    {
        // Without bookmarkMargin there is nowhere to draw markers, so nothing is computed.
        if (bookmarkMargin == null)
            return;
        var enabledLines = new List<int>();
        var disabledLines = new List<int>();
        // With no selection or no document path, both lists stay empty and SetLines clears all
        // markers.
        if (selectedNode != null && documentPath.Length != 0)
        {
            foreach (Bookmark bookmark in bookmarkManager.FindByDocument(documentPath))
            {
                if (bookmark.NodeId != selectedNode.Id || bookmark.View != selectedView)
                    continue;
                int line = bookmark.Anchor == "address"
                    ? FindLineByAddress(bookmark.Address)
                    : 1;
                if (line >= 1)
                    (bookmark.Enabled ? enabledLines : disabledLines).Add(line);
            }
        }
        bookmarkMargin.SetLines(enabledLines, disabledLines);
    }

    private int FindLineByAddress(ulong address)
    {
        // "X8" gives uppercase hex padded to eight digits: 0x401A2C becomes "00401A2C". The
        // ordinal compare is case-sensitive. An address needing more than eight digits can never
        // equal the eight-character slice, so it yields -1.
        string prefix = address.ToString("X8");
        TextDocument document = Editor.Document;
        if (document == null)
            return -1;
        for (int lineNumber = 1; lineNumber <= document.LineCount; lineNumber++)
        {
            DocumentLine line = document.GetLineByNumber(lineNumber);
            if (line.Length >= 8
                && string.CompareOrdinal(document.GetText(line.Offset, 8), prefix) == 0)
                return lineNumber;
        }
        return -1;
    }

    private void OpenBookmarkStore()
    {
        // This must run before any other bookmark member uses bookmarkManager.
        bookmarkManager = new BookmarkManager(OpenSource(BookmarkStorePath, "bookmarks"));
        bookmarkManager.Load();
    }

    private void SaveBookmarks()
    {
        string error = bookmarkManager.Save();
        // A non-empty string from Save is treated as the error text and logged together with the
        // store path.
        if (error.Length != 0)
            AppendOutput(Localizer.Translate("log.bookmark.notsaved", bookmarkManager.StorePath, error));
    }

    private Task ShowBookmarkWindow()
    {
        // Only one bookmark window is kept; a repeat request brings it forward and reloads its
        // rows.
        if (bookmarkWindow != null)
        {
            bookmarkWindow.Activate();
            bookmarkWindow.RefreshRows();
            return Task.CompletedTask;
        }
        var window = new BookmarkWindow(bookmarkManager, this, documentPath, GetDocumentTitle());
        bookmarkWindow = window;
        window.Closed += (_, _) =>
        {
            // The field is cleared only if it still refers to this window, so a stale Closed event
            // can't drop a newer one.
            if (ReferenceEquals(bookmarkWindow, window))
                bookmarkWindow = null;
        };
        window.Show(this);
        AppendOutput(Localizer.Translate("log.bookmark.opened", bookmarkManager.FindByDocument(documentPath).Count));
        return Task.CompletedTask;
    }

    public void SaveAndRefreshBookmarks()
    {
        SaveBookmarks();
        ApplyBookmarkDecorations();
    }

    private string GetDocumentTitle()
    {
        return rootNode?.Name ?? Localizer.Translate("document.unnamed");
    }

    private void OnProgramFinderClicked(object sender, RoutedEventArgs e)
    {
        if (!canFindPrograms)
            return;
        // Like the bookmark window, the program finder is single-instance and is only re-activated
        // when already open.
        if (programFinder != null)
        {
            programFinder.Activate();
            return;
        }
        programFinder = new LogWriter(decompilerService, this);
        programFinder.Closed += OnProgramFinderClosed;
        programFinder.Show(this);
        AppendOutput(Localizer.Translate("log.vbfind.opened"));
    }

    public Task LookupAsync(string documentId)
    {
        return OpenFileAsync(documentId);
    }

    private void PushNavigationHistory()
    {
        // Nothing is recorded while isMovingThroughHistory is set, or when no node is open.
        if (isMovingThroughHistory || selectedNode == null)
            return;
        int line = Editor.TextArea.Caret.Line - 1;
        var location = new NodeLocation(selectedNode.Id, selectedView, line);
        // If the current entry has the same node and view, it is replaced in place to update the
        // caret line, rather than added as a new entry.
        if (pendingIndex >= 0
            && pendingIndex < openedDocuments.Count)
        {
            var current = openedDocuments[pendingIndex];
            if (current.NodeId == location.NodeId && current.View == location.View)
            {
                openedDocuments[pendingIndex] = location;
                UpdateHistoryButtons();
                return;
            }
        }
        // Entries after pendingIndex are dropped before appending. With [A,B,C] at index 0,
        // pushing D gives [A,D] at index 1.
        if (pendingIndex < openedDocuments.Count - 1)
            openedDocuments.RemoveRange(
                pendingIndex + 1,
                openedDocuments.Count - pendingIndex - 1);
        openedDocuments.Add(location);
        pendingIndex = openedDocuments.Count - 1;
        UpdateHistoryButtons();
    }

    private void ClearNavigationHistory()
    {
        openedDocuments.Clear();
        pendingIndex = -1;
        UpdateHistoryButtons();
    }

    private void UpdateHistoryButtons()
    {
        // Back needs an entry before pendingIndex; Forward needs one after it. With pendingIndex
        // -1, both are off.
        BackMenu.IsEnabled = pendingIndex > 0;
        ForwardMenu.IsEnabled = pendingIndex >= 0
            && pendingIndex < openedDocuments.Count - 1;
    }

    private void OnBackClicked(object sender, RoutedEventArgs e)
    {
        _ = MoveHistoryAsync(-1);
    }

    private void OnForwardClicked(object sender, RoutedEventArgs e)
    {
        _ = MoveHistoryAsync(1);
    }

    public Task<bool> ConfirmAsync(string message, Window owner)
    {
        return PromptConfirmationAsync(message, owner);
    }

    private void UpdatePatchMenuEnabled()
    {
        // Patching also requires pending edits in either the designer or the hex view.
        PatchMenu.IsEnabled = currentDocumentId != null && canPatchBinary
            && (Designer.PendingCount > 0 || Hex.PendingCount > 0);
    }

    private void OnWindowClosed(object sender, RoutedEventArgs e)
    {
        // Closing the window forwards to the patch handler, passing empty event data.
        OnPatchRequested(sender, EventArgs.Empty);
    }
}
