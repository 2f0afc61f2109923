using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using App.Icons;
using Bookmarks;
using JallaNex.Decompiler.Service.Contract;
using JallaNex.Decompiler.Service.Contract.Dto;
namespace App.Core
{
    public partial class LibraryFinderWindow : Window
    {
        private readonly IDecompilerService decompilerService;
        private readonly string documentId;
        /// <summary>
        /// Starts as an empty array rather than null, and is reset to empty when a lookup fails.
        /// </summary>
        public IReadOnlyList<FoundLibraryItem> Rows { get; private set; } = Array.Empty<FoundLibraryItem>();
        public LibraryFinderCoverageDto CoverageDto { get; private set; }
        public LibraryFinderWindow(IDecompilerService decompilerService, string documentId, string documentName)
        {
            // Must run before the named controls such as Coverage and Selected are used below.
            this.InitializeComponent(true);
            this.decompilerService = decompilerService;
            this.documentId = documentId;
            Title = Localizer.Translate("libfinder.title", documentName);
            Coverage.Text = Localizer.Translate("libfinder.running");
            Selected.Text = Localizer.Translate("libfinder.selected.none");
            KeyDown += new EventHandler<Avalonia.Input.KeyEventArgs>(OnWindowKeyDown);
            Opened += new EventHandler(OnWindowOpened);
        }
        public async Task LoadLibrariesAsync()
        {
            // Sends only the document id, with no cancellation token.
            FindLibrariesResponse FindLibrariesResponse = await decompilerService.FindLibrariesAsync(new FindLibrariesRequest { DocumentId = documentId }, default(CancellationToken));
            // Treated as a failure if Error is non-empty or no coverage came back. Rows and
            // coverage are then cleared, and the error and message are shown.
            if (FindLibrariesResponse.Error != "" || FindLibrariesResponse.Coverage == null)
            {
                Rows = Array.Empty<FoundLibraryItem>();
                CoverageDto = null;
                List.ItemsSource = null;
                Coverage.Text = Localizer.Translate("libfinder.failed", FindLibrariesResponse.Error, FindLibrariesResponse.Message);
                Probed.Text = "";
                Partial.Text = "";
            }
            else
            {
                // Each library DTO is wrapped in a FoundLibraryItem, in the order the response
                // gives them.
                List<FoundLibraryItem> items = new List<FoundLibraryItem>(FindLibrariesResponse.Libraries.Length);
                foreach (FoundLibraryDto Library in FindLibrariesResponse.Libraries)
                {
                    items.Add(new FoundLibraryItem(Library));
                }
                Rows = items;
                CoverageDto = FindLibrariesResponse.Coverage;
                // Binds the same list instance that Rows exposes.
                List.ItemsSource = items;
                Coverage.Text = Localizer.Translate("libfinder.coverage", FindLibrariesResponse.Coverage.Total, FindLibrariesResponse.Coverage.Present, FindLibrariesResponse.Coverage.Missing, FindLibrariesResponse.Coverage.NotProbed);
                // An empty directory array shows the "none" text instead of an empty join.
                Probed.Text = ((FindLibrariesResponse.Coverage.ProbedDirectories.Length != 0) ? Localizer.Translate("libfinder.probed", string.Join("   ·   ", FindLibrariesResponse.Coverage.ProbedDirectories)) : Localizer.Translate("libfinder.probed.none"));
                List<string> messages = new List<string>();
                DiagnosticDto[] Diagnostics = FindLibrariesResponse.Diagnostics;
                foreach (DiagnosticDto DiagnosticDto in Diagnostics)
                {
                    messages.Add(DiagnosticDto.Message);
                }
                // Diagnostic messages are joined with two spaces, so no diagnostics leaves the
                // text empty.
                Partial.Text = string.Join("  ", messages);
            }
        }
        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Also covers a cleared selection, where SelectedItem is null.
            if (!(List.SelectedItem is FoundLibraryItem item))
            {
                Selected.Text = Localizer.Translate("libfinder.selected.none");
            }
            else
            {
                // The detail is appended only when it is non-empty, so Note "a" with Detail ""
                // shows just "a".
                Selected.Text = ((item.Detail.Length != 0) ? (item.Note + "   —   " + item.Detail) : item.Note);
            }
        }
        private void OnWindowKeyDown(object sender, Avalonia.Input.KeyEventArgs e)
        {
            if (e.Key == Avalonia.Input.Key.Escape)
            {
                Close();
            }
        }
        private async void OnWindowOpened(object sender, EventArgs e)
        {
            // Runs each time Opened fires.
            await LoadLibrariesAsync();
        }
    }
}
