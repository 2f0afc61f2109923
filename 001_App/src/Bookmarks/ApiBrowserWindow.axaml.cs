using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using App.Core;
using App.Icons;
using JallaNex.Decompiler.Service.Contract;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace Bookmarks;

/// <summary>
/// Browses the API catalogs offered by the decompiler service and shows the declaration,
/// arguments and notes of the selected entry. Read-only: it never runs any code.
/// </summary>
public partial class ApiBrowserWindow : Window
{
	private readonly IDecompilerService? _service;
	/// <summary>
	/// Entries already fetched, keyed by catalog id with ordinal comparison; a catalog chosen again
	/// is listed from here without another service call.
	/// </summary>
	private readonly Dictionary<string, ApiEntryDto[]> _inventory = new(StringComparer.Ordinal);
	/// <summary>
	/// Every entry of the current catalog before filtering; both filter stages start from this
	/// list, and the entry header counts against it.
	/// </summary>
	private List<ApiListItem> _loaded = new();
	private ApiCatalogDto? _catalog;
	/// <summary>
	/// Stays false until LoadCatalogs has filled the picker, so selection and text events raised
	/// while hints are applied do nothing.
	/// </summary>
	private bool _ready;
	private readonly string? _catalogHint;
	private readonly string? _searchHint;

	/// <summary>Design-time/default constructor; without a service nothing is loaded.</summary>
	public ApiBrowserWindow() : this(null) { }

	/// <param name="service">Decompiler client; when null the browser opens empty.</param>
	/// <param name="catalogHint">Optional catalog id/name to preselect.</param>
	/// <param name="searchHint">Optional search seed.</param>
	public ApiBrowserWindow(IDecompilerService? service, string? catalogHint = null, string? searchHint = null)
	{
		InitializeComponent();
		Title = Localizer.ApiBrowserTitle;
		_service = service;
		_catalogHint = catalogHint;
		_searchHint = searchHint;
		KeyDown += OnKeyDown;
		if (service is not null)
		{
			// Catalogs load only after the window opens and only when a service was given, which
			// is why later calls use _service with the null-forgiving operator.
			Opened += async delegate
			{
				await LoadCatalogs();
			};
		}
	}

	/// <summary>Entries of the current catalog after the text and group filters.</summary>
	public IReadOnlyList<ApiListItem> Shown
	{
		get
		{
			// An unavailable catalog or a pending fetch sets ItemsSource to null, and then this
			// reads as an empty list.
			var list = Entries.ItemsSource as IReadOnlyList<ApiListItem>;
			return list ?? Array.Empty<ApiListItem>();
		}
	}

	/// <summary>Catalog metadata currently on screen.</summary>
	public IReadOnlyList<ApiCatalogDto> Catalogs
	{
		get
		{
			var source = CatalogPicker.ItemsSource as IEnumerable<CatalogItem>;
			return source?.Select(delegate (CatalogItem item) { return item.Dto; }).ToList() ?? (IReadOnlyList<ApiCatalogDto>)Array.Empty<ApiCatalogDto>();
		}
	}

	private async Task LoadCatalogs()
	{
		Summary.Text = Localizer.Translate("api.loading.inventory");
		BrowseApiResponse response = await _service!.BrowseApiAsync(new BrowseApiRequest());
		// A non-empty Error stops here with the picker unfilled and _ready still false, so no
		// later event loads or filters.
		if (response.Error != "")
		{
			Summary.Text = Localizer.Translate("api.failed.inventory", response.Error, response.Message);
			return;
		}

		var items = response.Catalogs.Select(delegate (ApiCatalogDto dto) { return new CatalogItem(dto); }).ToList();
		CatalogPicker.ItemsSource = items;
		int index = 0;
		if (!string.IsNullOrEmpty(_catalogHint))
		{
			// The hint matches either id or name, ignoring case; with no match the first catalog,
			// index 0, is chosen.
			int found = items.FindIndex(delegate (CatalogItem item)
			{
				return string.Equals(item.Dto.Id, _catalogHint, StringComparison.OrdinalIgnoreCase)
					|| string.Equals(item.Dto.Name, _catalogHint, StringComparison.OrdinalIgnoreCase);
			});
			if (found >= 0)
			{
				index = found;
			}
		}
		if (!string.IsNullOrEmpty(_searchHint))
		{
			// Seeded while _ready is still false, so its change event does not filter the
			// still-empty entry list; the filter runs once the selected catalog loads.
			Search.Text = _searchHint;
		}
		// Set before the index so the selection handler, if the next line raises it, loads that
		// catalog.
		_ready = true;
		CatalogPicker.SelectedIndex = index;
	}

	private void OnCatalogSelectionChanged(object? sender, SelectionChangedEventArgs e)
	{
		if (_ready)
		{
			// The handler does not wait for the fetch; LoadSelectedCatalog itself drops answers
			// that arrive after another pick.
			_ = LoadSelectedCatalog();
		}
	}

	private async Task LoadSelectedCatalog()
	{
		CatalogItem? item = CatalogPicker.SelectedItem as CatalogItem;
		if (item is null)
		{
			return;
		}
		ApiCatalogDto dto = item.Dto;
		// An unavailable catalog clears both panes, the detail and the counted headers, and shows
		// the reason instead of calling the service.
		if (!dto.Available)
		{
			_catalog = dto;
			_loaded = new List<ApiListItem>();
			Groups.ItemsSource = null;
			Entries.ItemsSource = null;
			ShowDetail(null);
			GroupsHeader.Text = Localizer.Translate("api.groups");
			EntriesHeader.Text = Localizer.Translate("api.entries");
			Summary.Text = Localizer.Translate("api.catalog.unavailable", dto.Name, dto.Unavailable);
			return;
		}
		ApiEntryDto[] entries;
		// Only a cache miss calls the service; both panes are emptied while it answers.
		if (!_inventory.TryGetValue(dto.Id, out entries!))
		{
			Summary.Text = Localizer.Translate("api.loading.catalog", dto.Name);
			Groups.ItemsSource = null;
			Entries.ItemsSource = null;
			BrowseApiResponse detail = await _service!.BrowseApiAsync(new BrowseApiRequest { CatalogId = dto.Id });
			// A catalog picked while the service answered wins; this late answer is dropped.
			if (CatalogPicker.SelectedItem != item)
			{
				return;
			}
			if (detail.Error != "")
			{
				Summary.Text = Localizer.Translate("api.failed.catalog", detail.Error, detail.Message);
				return;
			}
			// The detail response's own copy of the catalog replaces the picker's, so its
			// description and source feed the summary. Only the entries are cached, so a later
			// cache hit uses the picker's copy. If the copy is absent, the catalog is cached with
			// no entries.
			ApiCatalogDto? refreshed = detail.Catalogs.FirstOrDefault(delegate (ApiCatalogDto candidate) { return candidate.Id == dto.Id; });
			entries = refreshed?.Entries ?? Array.Empty<ApiEntryDto>();
			if (refreshed is not null)
			{
				dto = refreshed;
			}
			_inventory[dto.Id] = entries;
		}
		_catalog = dto;
		_loaded = entries.Select(delegate (ApiEntryDto entry) { return new ApiListItem(entry); }).ToList();
		ApplyFilter();
	}

	private void OnSearchTextChanged(object? sender, TextChangedEventArgs e)
	{
		if (_ready)
		{
			ApplyFilter();
		}
	}

	/// <summary>Label of the group item that shows all entries.</summary>
	private static string AllGroups
	{
		get { return Localizer.Translate("api.allgroups"); }
	}

	/// <summary>Rebuilds the group pane from the text-filtered entries.</summary>
	private void ApplyFilter()
	{
		string typed = (Search.Text ?? "").Trim();
		// Substring match on Haystack, ignoring case; blank or whitespace-only text keeps every
		// loaded entry.
		List<ApiListItem> textFiltered = typed.Length == 0 ? _loaded : _loaded.Where(delegate (ApiListItem item) { return item.Haystack.IndexOf(typed, StringComparison.OrdinalIgnoreCase) >= 0; }).ToList();
		List<string> groupOptions = new List<string>() { AllGroups };
		// Groups come only from text-filtered entries, skip empty names and sort ordinally after
		// the fixed all-groups item. Example: with entries in IO and Net and a search matching
		// only IO entries, the options become all-groups and IO, and a previous Net selection
		// falls back to all-groups.
		groupOptions.AddRange(textFiltered.Select(delegate (ApiListItem item) { return item.Group; })
			.Where(delegate (string group) { return group.Length > 0; })
			.Distinct(StringComparer.Ordinal)
			.OrderBy(delegate (string value) { return value; }, StringComparer.Ordinal));
		// Read before ItemsSource is replaced, so the previous choice is kept when the new list
		// still offers it.
		string selectedGroup = Groups.SelectedItem as string ?? AllGroups;
		Groups.ItemsSource = groupOptions;
		Groups.SelectedItem = groupOptions.Contains(selectedGroup) ? selectedGroup : AllGroups;
		// Minus one leaves the all-groups item out of the count.
		GroupsHeader.Text = Localizer.Translate("api.groups.count", groupOptions.Count - 1);
		Summary.Text = BuildSummaryLine(_catalog, _loaded.Count, textFiltered.Count, typed.Length != 0);
		ApplyGroupFilter(textFiltered);
	}

	/// <summary>Re-applies the group filter to the text-filtered entries when the group selection changes.</summary>
	private void ApplyEntryFilter(object? sender, SelectionChangedEventArgs e)
	{
		if (!_ready)
		{
			return;
		}
		string typed = (Search.Text ?? "").Trim();
		// Same text filter as ApplyFilter, but the group list is not rebuilt here; only the entry
		// list changes.
		List<ApiListItem> textFiltered = typed.Length == 0 ? _loaded : _loaded.Where(delegate (ApiListItem item) { return item.Haystack.IndexOf(typed, StringComparison.OrdinalIgnoreCase) >= 0; }).ToList();
		ApplyGroupFilter(textFiltered);
	}

	/// <summary>Lists the entries of the group selected in the group pane.</summary>
	private void ApplyGroupFilter(List<ApiListItem> textFiltered)
	{
		string selectedGroup = Groups.SelectedItem as string ?? AllGroups;
		List<ApiListItem> groupFiltered = selectedGroup == AllGroups
			? textFiltered
			: textFiltered.Where(delegate (ApiListItem item) { return string.Equals(item.Group, selectedGroup, StringComparison.Ordinal); }).ToList();
		Entries.ItemsSource = groupFiltered;
		// Example: 3 of 10 loaded entries shown gives "3" plus the filtered suffix carrying 10;
		// with all 10 shown the suffix is dropped.
		EntriesHeader.Text = Localizer.Translate("api.entries.count", groupFiltered.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + (groupFiltered.Count != _loaded.Count ? Localizer.Translate("api.entries.filtered", _loaded.Count) : ""));
		// The first entry is selected so its detail appears; an empty result clears the detail
		// pane instead.
		if (groupFiltered.Count > 0)
		{
			Entries.SelectedIndex = 0;
		}
		else
		{
			ShowDetail(null);
		}
	}

	private static string BuildSummaryLine(ApiCatalogDto? catalog, int total, int visible, bool filtered)
	{
		if (catalog is null)
		{
			// Empty before any catalog is chosen.
			return "";
		}
		string entryLine = filtered
			? Localizer.Translate("api.summary.filtered", visible, total)
			: Localizer.Translate("api.summary", total);
		return Localizer.Translate("api.summary.line", entryLine, catalog.Description, catalog.Source);
	}

	private void OnEntrySelectionChanged(object? sender, SelectionChangedEventArgs e)
	{
		ShowDetail(Entries.SelectedItem as ApiListItem);
	}

	/// <summary>Fills the declaration, argument declarations, notes and selected info.</summary>
	private void ShowDetail(ApiListItem? entry)
	{
		// Cleared first so argument lines from the previous entry never accumulate.
		Arguments.Children.Clear();
		if (entry is null)
		{
			// A null entry resets the declaration, notes and selection line.
			SegmentTextBuilder.FillTextBlock(Declaration, "", null, ColorPalette.Current, 0);
			Notes.Text = "";
			Selected.Text = Localizer.Translate("api.selected.none");
			return;
		}

		var dto = entry.Dto;
		SegmentTextBuilder.FillTextBlock(Declaration, dto.Declaration, dto.DeclarationSegments, ColorPalette.Current, 0);

		if (dto.Params.Length > 0)
		{
			var hint = new TextBlock();
			hint.Text = Localizer.Translate("api.arguments", dto.Params.Length);
			hint.Foreground = Brushes.Gray;
			hint.Margin = new Thickness(0, 4, 0, 2);
			Arguments.Children.Add(hint);
			foreach (ApiParamDto param in dto.Params)
			{
				var line = new TextBlock();
				// Argument lines share the declaration's font and sit indented 16 units under the
				// count hint.
				line.FontFamily = Declaration.FontFamily;
				line.Margin = new Thickness(16, 0, 0, 0);
				line.HorizontalAlignment = HorizontalAlignment.Left;
				line.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
				SegmentTextBuilder.FillTextBlock(line, param.Declaration, param.DeclarationSegments, ColorPalette.Current, 0);
				Arguments.Children.Add(line);
			}
		}

		Notes.Text = dto.Notes;
		// Example: name Open, group IO and return type Stream give "Open  ·  IO" followed by the
		// localized returns text; an empty group or return type adds nothing.
		Selected.Text = dto.Name
			+ (dto.Group.Length != 0 ? "  ·  " + dto.Group : "")
			+ (dto.ReturnType.Length != 0 ? Localizer.Translate("api.selected.returns", dto.ReturnType) : "");
	}

	/// <summary>
	/// Selects a catalog by case-insensitive id and loads its entries.
	/// Returns true when the catalog was found.
	/// </summary>
	public async Task<bool> SelectEntryByIdAsync(string query)
	{
		IEnumerable<CatalogItem>? items = CatalogPicker.ItemsSource as IEnumerable<CatalogItem>;
		if (items is null)
		{
			return false;
		}
		// Unlike the catalog hint, only the id is matched here, not the name.
		int index = items.ToList().FindIndex(delegate (CatalogItem item)
		{
			return string.Equals(item.Dto.Id, query, StringComparison.OrdinalIgnoreCase);
		});
		if (index < 0)
		{
			return false;
		}
		CatalogPicker.SelectedIndex = index;
		// Awaited directly so the entries are loaded when the method returns true, whatever the
		// selection event does.
		await LoadSelectedCatalog();
		return true;
	}

	/// <summary>Sets the search text and re-applies the filters.</summary>
	public void SetSearchText(string? seed)
	{
		// Null becomes empty, which shows every loaded entry; ApplyFilter runs here even before
		// _ready is set.
		Search.Text = seed ?? "";
		ApplyFilter();
	}

	/// <summary>Plain text of the declaration rendering, or empty when none.</summary>
	public string RenderedDeclaration
	{
		get
		{
			InlineCollection inlines = Declaration.Inlines ?? new InlineCollection();
			// Only Run inlines contribute text; other inline kinds are skipped.
			return string.Concat(inlines.OfType<Run>().Select(delegate (Run run) { return run.Text; }));
		}
	}

	private void OnKeyDown(object? sender, KeyEventArgs e)
	{
		if (e.Key == Key.Escape)
		{
			Close();
		}
	}
}
