/*
 * A search dialog for one document. The query box and two scope checkboxes gate the run button
 * through Refresh. RunSearchAsync sends the query, the match-case flag and the chosen areas to the
 * service, then fills the hit list and the coverage line. Selection changes, the Go button,
 * tapping a hit and Enter all lead to UpdateNavigation or OnGo, which hands the chosen hit to the
 * navigator. Escape closes the window, and Enter navigates to a selected hit before it falls back
 * to running a search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using App.Icons;
using JallaNex.Decompiler.Service.Contract;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace App.Core;

public partial class SearchWindow : Window
{
    private readonly IDecompilerService _decompiler;
    private readonly ISearchable _navigator;
    private readonly string _documentId;
    private SearchCoverageDto? _coverage;
    private DiagnosticDto[] _diagnostics = [];
    /// <summary>
    /// Stays false until the constructor has wired the window, so option and text handlers raised
    /// during InitializeComponent skip Refresh; after that it is always true.
    /// </summary>
    private bool _queryChanged;

    public SearchWindow(IDecompilerService decompiler, ISearchable navigator, string documentId,
        string documentName)
    {
        InitializeComponent();
        _decompiler = decompiler;
        _navigator = navigator;
        _documentId = documentId;
        Title = Localizer.Translate("search.title.document", documentName);
        Coverage.Text = Localizer.Translate("search.idle");
        KeyDown += OnKeyDown;
        _queryChanged = true;
        Opened += (_, _) => Query.Focus();
    }

    /// <summary>Pre-fills the query box.</summary>
    public void SetQueryText(string query)
    {
        Query.Text = query ?? "";
    }

    /// <summary>Sets the scope checkboxes.</summary>
    public void SetScopeChecks(bool designer, bool code)
    {
        InDesigner.IsChecked = designer;
        InCode.IsChecked = code;
    }

    private void OnOptionsChanged(object? sender, RoutedEventArgs e)
    {
        if (_queryChanged)
            Refresh();
    }

    private void OnQueryChanged(object? sender, TextChangedEventArgs e)
    {
        if (_queryChanged)
            Refresh();
    }

    /// <summary>
    /// Only the run button and mutual gating; the empty state must be distinguishable from
    /// "no results".
    /// </summary>
    private void Refresh()
    {
        // A whitespace-only query counts as empty, so "   " gives hasQuery false and a disabled
        // run button.
        var hasQuery = (Query.Text ?? "").Trim().Length > 0;
        var hasScope = InDesigner.IsChecked == true || InCode.IsChecked == true;
        RunButton.IsEnabled = hasQuery && hasScope;
        // A missing scope wins over a missing query: with no box checked, the no-area message
        // shows even when the query is empty. With both scope and query set, the current coverage
        // text is left unchanged.
        if (!hasScope)
        {
            Coverage.Text = Localizer.Translate("search.noarea");
            return;
        }

        if (!hasQuery)
            Coverage.Text = Localizer.Translate("search.idle");
    }

    private void OnRun(object? sender, RoutedEventArgs e) => _ = RunSearchAsync();

    /// <summary>Runs the search with the current inputs.</summary>
    public async Task RunSearchAsync()
    {
        // Area names go in a fixed order, designer before code.
        var areas = new List<string>(2);
        if (InDesigner.IsChecked == true)
            areas.Add("designer");
        if (InCode.IsChecked == true)
            areas.Add("code");

        Coverage.Text = Localizer.Translate("search.running");
        // Old hits are cleared before the await so a stale row can't be selected or navigated to
        // while the search runs.
        List.ItemsSource = null;
        SearchResponse response;
        try
        {
            response = await _decompiler.SearchAsync(new SearchRequest
            {
                DocumentId = _documentId,
                Query = Query.Text ?? "",
                MatchCase = MatchCase.IsChecked == true,
                Areas = areas.ToArray()
            });
        }
        catch (Exception exception)
        {
            // A call that throws is reported as a failed search, like an error answer.
            response = new SearchResponse { Error = exception.GetType().Name, Message = exception.Message };
        }
        _diagnostics = response.Diagnostics ?? [];
        // A non-empty Error string marks failure: coverage is dropped and an empty list is set, so
        // UpdateNavigation resets the selection text and disables Go.
        if (response.Error != "")
        {
            _coverage = null;
            List.ItemsSource = new List<SearchHit>();
            Coverage.Text = Localizer.Translate("search.failed", response.Error, response.Message);
            UpdateNavigation();
            return;
        }

        _coverage = response.Coverage;
        List.ItemsSource = response.Hits.Select(h => new SearchHit(h)).ToList();
        if (_coverage != null)
            Coverage.Text = BuildCoverageText(_coverage);
        // Diagnostics are joined with blank lines into the coverage tooltip, and a null tip
        // removes any earlier one.
        ToolTip.SetTip(Coverage, _diagnostics.Length == 0
            ? null
            : string.Join("\n\n", _diagnostics.Select(d => d.Code + " — " + d.Message)));
        // Preselecting the first hit lets Enter or Go navigate at once.
        if (response.Hits.Length > 0)
            List.SelectedIndex = 0;
        UpdateNavigation();
    }

    private static string BuildCoverageText(SearchCoverageDto coverage)
    {
        var part1 = Localizer.Translate("search.count", coverage.Hits);
        var part2 = Localizer.Translate("search.scanned", coverage.LinesScanned, coverage.DesignersScanned, coverage.ProceduresScanned);
        // Complete is tri-state, and null maps to the unknown text.
        var completeness = Localizer.Translate(
            coverage.Complete == true ? "completeness.yes"
            : coverage.Complete == false ? "completeness.no"
            : "completeness.unknown");
        // Truncation outranks unlocated procedures: with LimitReached true and 3 unlocated, only
        // the truncated note shows. The tail is empty when neither applies.
        var tail = coverage.LimitReached
            ? Localizer.Translate("search.truncated", coverage.MaxResults)
            : (coverage.ProceduresUnlocated > 0 ? Localizer.Translate("search.unlocated", coverage.ProceduresUnlocated) : "");
        return Localizer.Translate("search.coverage", part1, part2, completeness, tail);
    }

    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e) => UpdateNavigation();

    private void UpdateNavigation()
    {
        var hit = List.SelectedItem as SearchHit;
        GoButton.IsEnabled = hit != null;
        Selected.Text = hit == null
            ? Localizer.Translate("search.selected.none")
            : Localizer.Translate("search.selected", hit.NodeName, hit.AreaText, hit.LineText);
    }

    /// <summary>
    /// Tapping the selected hit navigates to it.
    /// </summary>
    private void OnSelectedHitActivated(object? sender, TappedEventArgs e) => OnGo(sender, new RoutedEventArgs());

    private async void OnGo(object? sender, RoutedEventArgs e)
    {
        // Nothing happens without a selected hit.
        if (List.SelectedItem is not SearchHit row) return;
        try
        {
            await _navigator.HandleRequest(row);
        }
        catch (Exception exception)
        {
            await NoticeDialog.ShowNotice(this, Localizer.Translate("notice.navigation.failed"), exception.ToString());
        }
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Enter checks for a selected hit first, so it navigates rather than re-running the search
        // whenever a row is selected.
        if (e.Key == Avalonia.Input.Key.Escape)
            Close();
        else if (e.Key == Avalonia.Input.Key.Enter && List.SelectedItem is SearchHit)
            OnGo(this, new RoutedEventArgs());
        else if (e.Key == Avalonia.Input.Key.Enter && RunButton.IsEnabled)
            _ = RunSearchAsync();
    }
}
