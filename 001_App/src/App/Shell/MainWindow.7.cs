using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Bookmarks;
using static Bookmarks.PathHelpers;

namespace App.Shell;
public partial class MainWindow
{
    /// <summary>
    /// Each early return shows a modal notice and completes only after it is dismissed, so no
    /// window is opened in that case.
    /// </summary>
    private async Task OpenObjectBrowserAsync(string? arg = null, string? nodeId = null)
    {
        if (currentFilePath == null) { await global::App.Core.NoticeDialog.ShowNotice(this, App.Icons.Localizer.Translate("notice.nodocument.title"), App.Icons.Localizer.Translate("notice.objectbrowser.nodoc.body")); return; }
        if (!isClosing) { await global::App.Core.NoticeDialog.ShowNotice(this, App.Icons.Localizer.Translate("notice.objectbrowser.unavailable.title"), App.Icons.Localizer.Translate("notice.objectbrowser.unavailable.body", "object-browser")); return; }
        // An open browser is reused: it is brought forward and any arg or nodeId is passed on
        // instead of building a second window.
        if (languageStore != null) { languageStore.Activate(); if (!string.IsNullOrEmpty(arg)) await languageStore.SelectLibraryAsync(arg); if (!string.IsNullOrEmpty(nodeId)) languageStore.SelectNode(nodeId); return; }
        var view = new global::App.Core.LanguageStore(decompilerService, this, currentFilePath, GetDocumentTitle(), arg, nodeId);
        languageStore = view;
        // Clearing the field on close makes the next call build a fresh window rather than
        // activating a closed one.
        view.Closed += (s, e) => { this.DocumentTreeFocusObject(); languageStore = null; };
        view.Show(this);
        AppendOutput(App.Icons.Localizer.Translate("log.objectbrowser.opened"));
    }

    private async Task SetProgressAsync(int page = -1, bool? reset = null, string? color = null, bool deco = false)
    {
        if (layoutState != null) layoutState.Activate();
        else
        {
            var view = new global::App.Core.LayoutState(renderPreferences.Clone(), global::App.Core.ColorSettings.GetColorOverrides(settingsStore2), global::App.Core.Language2.Current.Language, engine);
            layoutState = view;
            view.Closed += (s, e) => { this.DocumentTreeFocusObject(); layoutState = null; };
            view.Applied += ApplyViewState; view.Show(this);
            AppendOutput(App.Icons.Localizer.Translate("log.options.opened"));
        }
        // After the branch above layoutState is set, which is why the null-forgiving operator
        // holds here.
        if (page >= 0) layoutState!.SetIndent(page);
        if (reset != null) layoutState!.SetReconstructWith(reset.Value);
        if (!string.IsNullOrEmpty(color))
        {
            // The color argument is "key=value", e.g. "Keyword = Blue" gives key "Keyword" and
            // value "Blue". i > 0 requires a non-empty key, so "=Blue" or "Blue" is logged as
            // unknown.
            var i = color!.IndexOf('=');
            if (i > 0) layoutState!.SetColor(color[..i].Trim(), color[(i + 1)..].Trim());
            else AppendOutput(App.Icons.Localizer.Translate("log.options.color.unknown", color));
        }
        if (deco) layoutState!.Apply();
        // Nothing else is awaited; this keeps the async signature while the method finishes
        // synchronously.
        await Task.CompletedTask;
    }

    private async Task OpenSearchAsync(string? condition = null, string? area = null)
    {
        if (currentFilePath == null) { await global::App.Core.NoticeDialog.ShowNotice(this, App.Icons.Localizer.Translate("notice.nodocument.title"), App.Icons.Localizer.Translate("notice.search.nodoc.body")); return; }
        if (!isSyncing) { await global::App.Core.NoticeDialog.ShowNotice(this, App.Icons.Localizer.Translate("notice.search.unavailable.title"), App.Icons.Localizer.Translate("notice.search.unavailable.body", "search")); return; }
        if (bookmarkStore != null) { bookmarkStore.Activate(); if (!string.IsNullOrEmpty(condition)) { bookmarkStore.SetQueryText(condition); await bookmarkStore.RunSearchAsync(); } return; }
        var view = new global::App.Core.SearchWindow(decompilerService, this, currentFilePath, GetDocumentTitle());
        bookmarkStore = view;
        view.Closed += (s, e) => { this.DocumentTreeFocusObject(); bookmarkStore = null; };
        if (!string.IsNullOrEmpty(area))
        {
            // Areas may be separated by commas, semicolons or spaces. Unknown names are only
            // logged. Only "designer" and "code" set the checks, and if area is empty the defaults
            // stay.
            var areas = area.Split(new[] { ',', ';', ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            foreach (var na in areas) if (na != "designer" && na != "code") AppendOutput(App.Icons.Localizer.Translate("log.search.area.unknown", na));
            view.SetScopeChecks(areas.Contains("designer"), areas.Contains("code"));
        }
        view.Show(this);
        AppendOutput(App.Icons.Localizer.Translate("log.search.opened"));
        // The query is set and run only after Show, so the search runs in a visible window.
        if (!string.IsNullOrEmpty(condition))
        {
            view.SetQueryText(condition);
            await view.RunSearchAsync();
        }
    }

    private async Task OpenSymbolListAsync(string? scope = null, string? name = null)
    {
        if (currentFilePath == null) { await global::App.Core.NoticeDialog.ShowNotice(this, App.Icons.Localizer.Translate("notice.nodocument.title"), App.Icons.Localizer.Translate("notice.symbols.nodoc.body")); return; }
        if (!isSearching) { await global::App.Core.NoticeDialog.ShowNotice(this, App.Icons.Localizer.Translate("notice.symbols.unavailable.title"), App.Icons.Localizer.Translate("notice.symbols.unavailable.body", "symbol-list")); return; }
        if (recentStore != null) { recentStore.Activate(); if (!string.IsNullOrEmpty(name)) recentStore.SetFilterText(name); return; }
        var symbols = await BuildSymbolScopesAsync();
        var view = new global::App.Core.SymbolListWindow(decompilerService, this, currentFilePath, GetDocumentTitle(), symbols, emptyPaths, isRefreshing, isExpanded);
        recentStore = view;
        view.Closed += (s, e) => { this.DocumentTreeFocusObject(); recentStore = null; };
        if (!string.IsNullOrEmpty(scope))
        {
            // Symbols with no parent compare as "", which a non-empty scope never matches. The
            // first matching index is selected.
            var index = symbols.ToList().FindIndex(x => (x.Parent?.Name ?? "") == scope);
            if (index >= 0) view.ScopePicker.SelectedIndex = index;
            else AppendOutput(App.Icons.Localizer.Translate("log.scope.notfound", scope));
        }
        if (!string.IsNullOrEmpty(name)) view.SetFilterText(name);
        // SymbolListSelect is 1-based and 0 means none. It is reset after use so it applies to one
        // opening only.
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
        var pinned = sessionStore.FindByDocument(searchText).Where(x => x.Enabled).ToList();
        if (pinned.Count == 0) { StatusText = App.Icons.Localizer.Translate("status.bookmark.none"); return; }

        // The remembered index is reused only if it is in range and still points at the current
        // node. Otherwise the position is looked up again.
        int start = lastSelectedIndex >= 0 && lastSelectedIndex < pinned.Count && workspace != null && pinned[lastSelectedIndex].NodeId == workspace.Id
            ? lastSelectedIndex : IndexOfBookmarkNode(pinned);
        // C# % can return a negative value, hence the added count. With 3 bookmarks, start 0 and
        // direction -1: ((-1 % 3) + 3) % 3 = 2, wrapping to the last one.
        int next = start < 0 ? (direction > 0 ? 0 : pinned.Count - 1)
            : ((start + direction) % pinned.Count + pinned.Count) % pinned.Count;

        lastSelectedIndex = next;
        await ToggleBookmarkAsync(pinned[next]);
        StatusText = App.Icons.Localizer.Translate("status.bookmark.step", pinned[next].Label, pinned[next].AnchorText, next + 1, pinned.Count);
    }

    private async Task SwitchEngineAsync(EngineSettings settings)
    {
        // The open program is opened again on the new engine, so the window keeps working.
        string reopen = searchText;
        await CloseDocumentAsync();
        var previous = decompilerService;
        // Ownership is read before isInitializing is overwritten. Only a local engine, where
        // isInitializing was true, has its service disposed.
        bool ownsPrevious = isInitializing;
        decompilerService = settings.CreateService(GetLicenceTokenValue, ClesDeLicence);
        isInitializing = !settings.IsRemote;
        engine = settings;
        BindViewSources();
        // Disposal comes after BindViewSources so the views are already bound to the new service.
        if (ownsPrevious)
            (previous as IDisposable)?.Dispose();
        gestureHistory.Reset();
        UpdateLicenceBanner();
        UpdateTitle();
        AppendOutput(settings.IsRemote ? App.Icons.Localizer.Translate("log.engine.remote", settings.Url) : App.Icons.Localizer.Translate("log.engine.local"));
        if (reopen.Length > 0)
            await OpenFileAsync(reopen);
    }

    /// <summary>Sets or clears a bookmark on the current node.</summary>
    private async Task SetBookmarkAsync()
    {
        // The scope is disposed on every exit path, including the early return.
        using var hold = CreateTraceScope();
        if (currentFilePath == null || workspace == null) { await global::App.Core.NoticeDialog.ShowNotice(this, App.Icons.Localizer.Translate("notice.nodocument.title"), App.Icons.Localizer.Translate("notice.bookmark.nodoc.body")); return; }
        var (anchor, addr) = await ResolveCaretProcedureAsync();

        var result = sessionStore.Toggle(new Bookmark { DocumentPath = searchText, NodeId = workspace.Id, View = selectedView,
            Anchor = anchor, Address = addr, Label = BuildQualifiedName(workspace), Enabled = true });
        SaveBookmarks();
        ApplyBookmarkDecorations();
        optionStore?.RefreshRows();

        // X8 pads to eight hex digits, e.g. 4096 gives "0x00001000".
        string anchorDesc = anchor == "address" ? "0x" + addr.ToString("X8") : App.Icons.Localizer.Translate("bookmark.anchor.procedure");
        // A null result means the call cleared an existing bookmark instead of setting one.
        StatusText = App.Icons.Localizer.Translate(result != null ? "status.bookmark.set" : "status.bookmark.cleared", BuildQualifiedName(workspace), anchorDesc);
        AppendOutput(App.Icons.Localizer.Translate(result != null ? "log.bookmark.set" : "log.bookmark.cleared", BuildQualifiedName(workspace), anchorDesc, selectedView));
    }
}
