using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Bookmarks;
using static Bookmarks.PathHelpers;

namespace App.Shell;
public partial class MainWindow
{
    private async Task OpenObjectBrowserAsync(string? library = null, string? nodeId = null)
    {
        if (currentDocumentId == null) { await global::App.Core.NoticeDialog.ShowNotice(this, App.Icons.Localizer.Translate("notice.nodocument.title"), App.Icons.Localizer.Translate("notice.objectbrowser.nodoc.body")); return; }
        if (!canBrowseObjects) { await global::App.Core.NoticeDialog.ShowNotice(this, App.Icons.Localizer.Translate("notice.objectbrowser.unavailable.title"), App.Icons.Localizer.Translate("notice.objectbrowser.unavailable.body", "object-browser")); return; }
        // An open browser is reused: it is brought forward and any library or nodeId is passed on
        // instead of building a second window.
        if (objectBrowser != null) { objectBrowser.Activate(); if (!string.IsNullOrEmpty(library)) await objectBrowser.SelectLibraryAsync(library); if (!string.IsNullOrEmpty(nodeId)) objectBrowser.SelectNode(nodeId); return; }
        var view = new global::App.Core.LanguageStore(decompilerService, this, currentDocumentId, GetDocumentTitle(), library, nodeId);
        objectBrowser = view;
        // Clearing the field here is what lets the next call build a fresh window; focus goes back
        // to the tree.
        view.Closed += (s, e) => { this.FocusTree(); objectBrowser = null; };
        view.Show(this);
        AppendOutput(App.Icons.Localizer.Translate("log.objectbrowser.opened"));
    }

    /// <summary>
    /// A negative indent, a null reconstructWith, an empty color and apply false each leave that
    /// option untouched. The same setters run on a new window and on a reused one.
    /// </summary>
    private async Task OpenOptionsAsync(int indent = -1, bool? reconstructWith = null, string? color = null, bool apply = false)
    {
        if (optionsWindow != null) optionsWindow.Activate();
        else
        {
            var view = new global::App.Core.LayoutState(renderPreferences.Clone(), global::App.Core.ColorSettings.GetColorOverrides(settingsStore), global::App.Core.LanguageCatalog.Current.Language, engine);
            optionsWindow = view;
            view.Closed += (s, e) => { this.FocusTree(); optionsWindow = null; };
            view.Applied += OnOptionsApplied; view.Show(this);
            AppendOutput(App.Icons.Localizer.Translate("log.options.opened"));
        }
        // After the branch above optionsWindow is set, which is why the null-forgiving operator
        // holds here.
        if (indent >= 0) optionsWindow!.SetIndent(indent);
        if (reconstructWith != null) optionsWindow!.SetReconstructWith(reconstructWith.Value);
        if (!string.IsNullOrEmpty(color))
        {
            // The color argument has the form name=value. For example, "Keyword = #FF0000" gives i
            // = 8, name "Keyword" and value "#FF0000". With "=red" (i = 0) or no '=' at all (i =
            // -1), the text is logged as unknown.
            var i = color!.IndexOf('=');
            if (i > 0) optionsWindow!.SetColor(color[..i].Trim(), color[(i + 1)..].Trim());
            else AppendOutput(App.Icons.Localizer.Translate("log.options.color.unknown", color));
        }
        if (apply) optionsWindow!.Apply();
        // No other await runs here, so the returned task has already completed.
        await Task.CompletedTask;
    }

    private async Task OpenSearchAsync(string? query = null, string? area = null)
    {
        if (currentDocumentId == null) { await global::App.Core.NoticeDialog.ShowNotice(this, App.Icons.Localizer.Translate("notice.nodocument.title"), App.Icons.Localizer.Translate("notice.search.nodoc.body")); return; }
        if (!canSearch) { await global::App.Core.NoticeDialog.ShowNotice(this, App.Icons.Localizer.Translate("notice.search.unavailable.title"), App.Icons.Localizer.Translate("notice.search.unavailable.body", "search")); return; }
        // On a reused window the area argument is ignored; only the query is set, and the search
        // runs again.
        if (searchWindow != null) { searchWindow.Activate(); if (!string.IsNullOrEmpty(query)) { searchWindow.SetQueryText(query); await searchWindow.RunSearchAsync(); } return; }
        var view = new global::App.Core.SearchWindow(decompilerService, this, currentDocumentId, GetDocumentTitle());
        searchWindow = view;
        view.Closed += (s, e) => { this.FocusTree(); searchWindow = null; };
        if (!string.IsNullOrEmpty(area))
        {
            // The argument splits on commas, semicolons and spaces, with empty pieces dropped. For
            // example, "designer;xyz" logs "xyz" and calls SetScopeChecks(true, false). If no
            // known name is given, both checks are false.
            var areas = area.Split(new[] { ',', ';', ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            foreach (var na in areas) if (na != "designer" && na != "code") AppendOutput(App.Icons.Localizer.Translate("log.search.area.unknown", na));
            view.SetScopeChecks(areas.Contains("designer"), areas.Contains("code"));
        }
        view.Show(this);
        AppendOutput(App.Icons.Localizer.Translate("log.search.opened"));
        if (!string.IsNullOrEmpty(query))
        {
            view.SetQueryText(query);
            await view.RunSearchAsync();
        }
    }

    private async Task OpenSymbolListAsync(string? scope = null, string? name = null)
    {
        if (currentDocumentId == null) { await global::App.Core.NoticeDialog.ShowNotice(this, App.Icons.Localizer.Translate("notice.nodocument.title"), App.Icons.Localizer.Translate("notice.symbols.nodoc.body")); return; }
        if (!canListSymbols) { await global::App.Core.NoticeDialog.ShowNotice(this, App.Icons.Localizer.Translate("notice.symbols.unavailable.title"), App.Icons.Localizer.Translate("notice.symbols.unavailable.body", "symbol-list")); return; }
        if (symbolListWindow != null) { symbolListWindow.Activate(); if (!string.IsNullOrEmpty(name)) symbolListWindow.SetFilterText(name); return; }
        // The scopes are built only for a new window, after both guards have passed.
        var symbols = await BuildSymbolScopesAsync();
        var view = new global::App.Core.SymbolListWindow(decompilerService, this, currentDocumentId, GetDocumentTitle(), symbols, symbolKinds, canRename, canFindReferences);
        symbolListWindow = view;
        view.Closed += (s, e) => { this.FocusTree(); symbolListWindow = null; };
        if (!string.IsNullOrEmpty(scope))
        {
            // This picks the first scope whose Parent name equals the argument. A null Parent
            // counts as "", which a non-empty scope never matches.
            var index = symbols.ToList().FindIndex(x => (x.Parent?.Name ?? "") == scope);
            if (index >= 0) view.ScopePicker.SelectedIndex = index;
            else AppendOutput(App.Icons.Localizer.Translate("log.scope.notfound", scope));
        }
        if (!string.IsNullOrEmpty(name)) view.SetFilterText(name);
        // SymbolListSelect is one-based, and 0 means nothing is pending. For example, 3 selects
        // index 2. It is then reset to 0, so it applies to one opening only.
        if (SymbolListSelect >= 1)
        {
            view.SelectPendingIndex(SymbolListSelect - 1);
            SymbolListSelect = 0;
        }
        view.Show(this);
        AppendOutput(App.Icons.Localizer.Translate("log.symbols.opened", symbols.Count));
    }

    /// <summary>Steps through the enabled bookmarks of the current document.</summary>
    private async Task ApplyBookmarkAsync(int direction)
    {
        // Only enabled bookmarks of the current document path take part; the step indices below
        // refer to this filtered list.
        var pinned = bookmarkManager.FindByDocument(documentPath).Where(x => x.Enabled).ToList();
        if (pinned.Count == 0) { StatusText = App.Icons.Localizer.Translate("status.bookmark.none"); return; }

        // The remembered index is reused only while it is in range and still names the selected
        // node. When several bookmarks share a node, this keeps the place among them; otherwise
        // the position is looked up again.
        int start = lastSelectedIndex >= 0 && lastSelectedIndex < pinned.Count && selectedNode != null && pinned[lastSelectedIndex].NodeId == selectedNode.Id
            ? lastSelectedIndex : IndexOfBookmarkNode(pinned);
        // A negative start means no position: forward goes to the first bookmark, backward to the
        // last. The double modulo wraps negatives. With 3 bookmarks, start 0 and direction -1, (-1
        // % 3 + 3) % 3 = 2. With start 2 and direction +1, the result is 0.
        int next = start < 0 ? (direction > 0 ? 0 : pinned.Count - 1)
            : ((start + direction) % pinned.Count + pinned.Count) % pinned.Count;

        lastSelectedIndex = next;
        // The index is stored before the await, so a new step starts from this bookmark.
        await ToggleBookmarkAsync(pinned[next]);
        // The position is shown one-based, e.g. "2 of 3" for next = 1.
        StatusText = App.Icons.Localizer.Translate("status.bookmark.step", pinned[next].Label, pinned[next].AnchorText, next + 1, pinned.Count);
    }

    private async Task SwitchEngineAsync(EngineSettings settings)
    {
        // The open program is opened again on the new engine, so the window keeps working.
        string reopen = documentPath;
        // The document closes while the old service is still in place.
        await CloseDocumentAsync();
        var previous = decompilerService;
        // Ownership is read before isLocalEngine is overwritten. Only a local engine, where
        // isLocalEngine was true, has its service disposed.
        bool ownsPrevious = isLocalEngine;
        decompilerService = settings.CreateService(GetLicenceTokenValue, ClesDeLicence);
        isLocalEngine = !settings.IsRemote;
        engine = settings;
        // Views are rebound to the new service before the old one is disposed.
        BindViewSources();
        if (ownsPrevious)
            (previous as IDisposable)?.Dispose();
        // Refusal state and the licence banner belong to the old service and are rebuilt for the
        // new one.
        refusalState.Reset();
        UpdateLicenceBanner();
        UpdateTitle();
        AppendOutput(settings.IsRemote ? App.Icons.Localizer.Translate("log.engine.remote", settings.Url) : App.Icons.Localizer.Translate("log.engine.local"));
        // An empty path means no document was open, so nothing is reopened.
        if (reopen.Length > 0)
            await OpenFileAsync(reopen);
    }

    /// <summary>Sets or clears a bookmark on the current node.</summary>
    private async Task SetBookmarkAsync()
    {
        // The trace scope stays open until the method returns, including the early return.
        using var hold = CreateTraceScope();
        if (currentDocumentId == null || selectedNode == null) { await global::App.Core.NoticeDialog.ShowNotice(this, App.Icons.Localizer.Translate("notice.nodocument.title"), App.Icons.Localizer.Translate("notice.bookmark.nodoc.body")); return; }
        var (anchor, addr) = await ResolveCaretProcedureAsync();

        // Toggle returns null when it removed an existing bookmark; a non-null result selects the
        // "set" messages below.
        var result = bookmarkManager.Toggle(new Bookmark { DocumentPath = documentPath, NodeId = selectedNode.Id, View = selectedView,
            Anchor = anchor, Address = addr, Label = BuildQualifiedName(selectedNode), Enabled = true });
        // Bookmarks are saved before the decorations and the bookmark window are refreshed from
        // the manager.
        SaveBookmarks();
        ApplyBookmarkDecorations();
        bookmarkWindow?.RefreshRows();

        // An address anchor shows as eight upper-case hex digits, e.g. 4096 becomes "0x00001000";
        // any other anchor shows the translated procedure label.
        string anchorDesc = anchor == "address" ? "0x" + addr.ToString("X8") : App.Icons.Localizer.Translate("bookmark.anchor.procedure");
        StatusText = App.Icons.Localizer.Translate(result != null ? "status.bookmark.set" : "status.bookmark.cleared", BuildQualifiedName(selectedNode), anchorDesc);
        AppendOutput(App.Icons.Localizer.Translate(result != null ? "log.bookmark.set" : "log.bookmark.cleared", BuildQualifiedName(selectedNode), anchorDesc, selectedView));
    }
}
