using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using App.Icons;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Prompts;
using Dtos = JallaNex.Decompiler.Service.Contract.Dto;

namespace App.Core;

/// <summary>The symbol list window of a document.</summary>
public partial class SymbolListWindow : Window
{
    private readonly JallaNex.Decompiler.Service.Contract.IDecompilerService _daemon;
    private readonly IDocumentHost _controller;
    private readonly string _documentId;
    /// <summary>
    /// All rows from the last load, before the text filter; it is emptied when a load fails.
    /// </summary>
    private List<SymbolEntryViewModel> _rows = new();
    /// <summary>
    /// Null after a failed load, so ApplyFilter leaves the failure message in the coverage line
    /// instead of overwriting it.
    /// </summary>
    private Dtos.SymbolListCoverageDto? _lastCoverage;
    private bool _loaded;
    private readonly bool _allowRename;
    private readonly bool _allowHandlerManager;
    /// <summary>
    /// A row index waiting to be selected; -1 means none is waiting.
    /// </summary>
    private int _pendingPreselect = -1;

    public SymbolListWindow(JallaNex.Decompiler.Service.Contract.IDecompilerService daemon,
                            IDocumentHost controller,
                            string documentId, string documentName,
                            IReadOnlyList<SymbolListItem> scopes,
                            IReadOnlyList<string> availableKinds,
                            bool allowRename, bool allowHandlerManager)
    {
        InitializeComponent();
        _daemon = daemon;
        _controller = controller;
        _documentId = documentId;
        _allowRename = allowRename;
        _allowHandlerManager = allowHandlerManager;

        Title = Localizer.Translate("symlist.title.document", documentName);
        ScopePicker.ItemsSource = scopes;
        ScopePicker.SelectedIndex = 0;
        KindPicker.ItemsSource = BuildKindChoices(availableKinds);
        KindPicker.SelectedIndex = 0;
        KeyDown += OnKeyDown;
        // This is set only after both pickers are filled, so any selection-change events raised
        // during setup do not start a load.
        _loaded = true;
        // Load the list once the window has opened.
        Opened += async (_, _) => await LoadSymbolsAsync();
    }

    /// <summary>Built-in kinds the subject offers, plus "All".</summary>
    private static IReadOnlyList<KindChoice> BuildKindChoices(IReadOnlyList<string> available)
    {
        var builtIn = new (string Kind, string Key)[]
        {
            ("method", "symlist.procedures"), ("field", "symlist.fields"),
            ("global", "symlist.globals"), ("param", "symlist.params"),
            ("local", "symlist.locals"), ("static", "symlist.statics"),
        };
        // An empty kind means "All"; LoadSymbolsAsync sends no kind filter for it.
        var choices = new List<KindChoice> { new("", Localizer.Translate("symlist.all")) };
        foreach (var (kind, key) in builtIn)
        {
            // Choices follow the order of the built-in table, not the order of the available list.
            // For example, available ["local","method"] yields All, procedures, locals.
            if (available is not null && available.Contains(kind, StringComparer.Ordinal))
                choices.Add(new KindChoice(kind, Localizer.Translate(key)));
        }
        return choices;
    }

    /// <summary>Pre-select the list row at the given index, now or once the list
    /// holds it. True when selected.</summary>
    public bool SelectPendingIndex(int index)
    {
        _pendingPreselect = index;
        return ApplyPendingPreselect();
    }

    private bool ApplyPendingPreselect()
    {
        // Returns false but keeps the index while the list is not loaded or is too short. For
        // example, index 5 against 3 rows stays pending for a later ApplyFilter.
        if (_pendingPreselect < 0) return false;
        if (List.ItemsSource is not IReadOnlyList<SymbolEntryViewModel> items || _pendingPreselect >= items.Count)
            return false;
        List.SelectedIndex = _pendingPreselect;
        // Cleared once applied, so later filtering restores the selection by id instead of
        // reapplying the index.
        _pendingPreselect = -1;
        return true;
    }

    /// <summary>Pre-fill the filter box (the visible selection follows it).</summary>
    public void SetFilterText(string? text) => Filter.Text = text ?? "";

    private void OnScopeChanged(object? sender, SelectionChangedEventArgs e)
    { if (_loaded) _ = LoadSymbolsAsync(); }

    private void OnKindChanged(object? sender, SelectionChangedEventArgs e)
    { if (_loaded) _ = LoadSymbolsAsync(); }

    private void RefreshButton_Click(object? sender, RoutedEventArgs e)
    { _ = LoadSymbolsAsync(); }

    private void OnFilterChanged(object? sender, TextChangedEventArgs e)
        { if (_loaded) ApplyFilter(); }

    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The id is not cleared when the selection becomes empty, so a row hidden by the filter is
        // selected again when it reappears.
        if (List.SelectedItem is SymbolEntryViewModel row) _selectedSymbolId = row.SymbolId;
        UpdateActionState();
    }

    private string _selectedSymbolId = "";

    /// <summary>Load (or reload) the list for the current scope/kind; the status
    /// text shows the wait.</summary>
    public async Task LoadSymbolsAsync()
    {
        var scope = ScopePicker.SelectedItem as SymbolListItem;
        var kind = KindPicker.SelectedItem as KindChoice;

        Coverage.Text = Localizer.Translate("symlist.loading");
        // Clearing the source during the load makes ApplyPendingPreselect wait until the new rows
        // arrive.
        List.ItemsSource = null;
        Dtos.ListSymbolsResponse list;
        try
        {
            list = await _daemon.ListSymbolsAsync(new JallaNex.Decompiler.Service.Contract.Dto.ListSymbolsRequest
            {
                DocumentId = _documentId,
                NodeId = scope?.NodeId ?? "root",
                Kinds = string.IsNullOrEmpty(kind?.Kind) ? Array.Empty<string>() : new[] { kind!.Kind },
            });
        }
        catch (Exception exception)
        {
            // A call that throws is reported as a failed load, like an error answer.
            list = new Dtos.ListSymbolsResponse { Error = exception.GetType().Name, Message = exception.Message };
        }
        // A reply for a scope or kind no longer selected is dropped; the newer load shows its own.
        if (ScopePicker.SelectedItem != scope || KindPicker.SelectedItem != kind) return;
        // Any error value other than an empty string, including null, takes the failure path.
        if (list.Error is not "")
        {
            _rows = new();
            _lastCoverage = null;
            // Diagnostics are kept even on failure so the tooltip can explain it.
            _lastDiagnostics = list.Diagnostics ?? Array.Empty<Dtos.DiagnosticDto>();
            Coverage.Text = Localizer.Translate("symlist.failed", list.Error, list.Message);
            ApplyFilter();
            return;
        }
        _rows = list.Symbols.Select(e => new SymbolEntryViewModel(e)).ToList();
        _lastCoverage = list.Coverage;
        // The daemon's diagnostics are shown as a tooltip on the coverage line.
        _lastDiagnostics = list.Diagnostics ?? Array.Empty<Dtos.DiagnosticDto>();
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        var text = (Filter.Text ?? "").Trim();
        // The match is a trimmed, case-insensitive substring search over each row's Haystack.
        // Empty text shows _rows unfiltered.
        var filtered = text.Length == 0
            ? _rows
            : _rows.Where(r => r.Haystack.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        List.ItemsSource = filtered;

        if (_selectedSymbolId.Length > 0)
        {
            // Reselects the remembered symbol in the new list, since replacing ItemsSource drops
            // the selection.
            var match = filtered.FindIndex(r => string.Equals(r.SymbolId, _selectedSymbolId, StringComparison.Ordinal));
            if (match >= 0) List.SelectedIndex = match;
        }
        // A pending preselect only applies when no remembered symbol was found.
        if (List.SelectedItem is null) ApplyPendingPreselect();

        if (_lastCoverage is { } c)
        {
            var counts = text.Length == 0
                ? Localizer.Translate("symlist.count", _rows.Count)
                : Localizer.Translate("symlist.count.filtered", filtered.Count, _rows.Count);
            // Any scope value other than "document" or "object" is shown as a procedure scope.
            var scopeText = c.Scope == "document" ? Localizer.Translate("symlist.scope.document", c.ScopeName)
                          : c.Scope == "object" ? Localizer.Translate("symlist.scope.object", c.ScopeName)
                          : Localizer.Translate("symlist.scope.procedure", c.ScopeName);
            // The failure part is appended only when it is nonzero. For example, 12 scanned with 0
            // failed shows just the scanned count.
            var scanned = Localizer.Translate("symlist.scanned", c.ProceduresScanned)
                + (c.ProceduresFailed > 0 ? Localizer.Translate("symlist.scanned.failed", c.ProceduresFailed) : "");
            var unlocated = c.ProceduresUnlocated > 0 ? Localizer.Translate("symlist.unlocated", c.ProceduresUnlocated) : "";
            // A null Complete value is reported as unknown, distinct from incomplete.
            var verdict = c.Complete == true ? Localizer.Translate("symlist.verdict.complete")
                          : c.Complete == false ? Localizer.Translate("symlist.verdict.incomplete")
                          : Localizer.Translate("symlist.verdict.unknown");
            Coverage.Text = Localizer.Translate("symlist.coverage", counts, scopeText, scanned, verdict, unlocated);
        }
        // With no diagnostics the tooltip is removed. Otherwise each diagnostic appears as "code —
        // message", with blank lines between them.
        ToolTip.SetTip(Coverage, _lastDiagnostics.Length == 0 ? null
            : string.Join("\n\n", _lastDiagnostics.Select(d => d.Code + " — " + d.Message)));
        UpdateActionState();
    }

    private Dtos.DiagnosticDto[] _lastDiagnostics = Array.Empty<Dtos.DiagnosticDto>();

    private void UpdateActionState()
    {
        var row = List.SelectedItem as SymbolEntryViewModel;
        // Navigation needs the node that owns the symbol; rows without one cannot be opened.
        GoButton.IsEnabled = row is not null && row.OwnerNodeId.Length > 0;
        AnalyzeButton.IsEnabled = row is not null && _allowHandlerManager;
        // Rename needs both the window-level permission and the row's own flag.
        RenameButton.IsEnabled = row is not null && _allowRename && row.CanRename;
        Selected.Text = row is null
            ? Localizer.Translate("symlist.selected.none")
            : Localizer.Translate("symlist.selected", row.KindText, row.Name, row.ScopeText, row.Location,
                     row.CanRename ? "" : Localizer.Translate("symlist.selected.notrenamable"));
    }

    /// <summary>
    /// A tap anywhere on the list opens the currently selected row.
    /// </summary>
    private void OnListTapped(object? sender, TappedEventArgs e)
        => GoButton_Click(sender, new RoutedEventArgs());

    private async void GoButton_Click(object? sender, RoutedEventArgs e)
    {
        // This guard is repeated here because Tapped and the Enter key reach this handler without
        // the button's enabled check.
        if (List.SelectedItem is not SymbolEntryViewModel row || row.OwnerNodeId.Length == 0) return;
        // As an async void handler, it catches every exception and shows the full exception text
        // in a notice instead of letting it escape.
        try { await _controller.SendText(row.OwnerNodeId); }
        catch (Exception ex) { await NoticeDialog.ShowNotice(this, Localizer.Translate("notice.navigation.failed"), ex.ToString()); }
    }

    private async void AnalyzeButton_Click(object? sender, RoutedEventArgs e)
    {
        if (List.SelectedItem is not SymbolEntryViewModel row) return;
        try { await _controller.Notify(row.SymbolId); }
        catch (Exception ex) { await NoticeDialog.ShowNotice(this, Localizer.Translate("notice.analyze.failed"), ex.ToString()); }
    }

    private async void RenameButton_Click(object? sender, RoutedEventArgs e)
    {
        if (List.SelectedItem is not SymbolEntryViewModel row || !row.CanRename) return;
        try
        {
            var applied = await _controller.ConfirmAsync(row.SymbolId, this);
            // Reloads only when the rename was applied, so cancelling keeps the current list and
            // selection.
            if (applied) await LoadSymbolsAsync();
        }
        catch (Exception ex) { await NoticeDialog.ShowNotice(this, Localizer.Translate("notice.rename.failed"), ex.ToString()); }
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape closes the window; Enter acts like the Go button only when a row is selected.
        if (e.Key == Key.Escape) { Close(); return; }
        if (e.Key == Key.Enter && List.SelectedItem is SymbolEntryViewModel)
            GoButton_Click(this, new RoutedEventArgs());
    }
}
