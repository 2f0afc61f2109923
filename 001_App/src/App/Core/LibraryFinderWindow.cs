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
    public class LibraryFinderWindow : Window
    {
        private readonly IDecompilerService decompilerService;
        private readonly string documentId;
        public IReadOnlyList<FoundLibraryItem> Rows { get; private set; } = Array.Empty<FoundLibraryItem>();
        public LibraryFinderCoverageDto CoverageDto { get; private set; }
        public LibraryFinderWindow(IDecompilerService decompilerService, string documentId, string documentName)
        {
            // This must run before anything else in the constructor, because it fills the control
            // fields by name lookup. A name missing from the XAML leaves its field null.
            this.InitializeComponent(true);
            this.decompilerService = decompilerService;
            this.documentId = documentId;
            Title = Localizer.Get("libfinder.title", documentName);
            coverageText.Text = Localizer.Get("libfinder.running");
            selectedText.Text = Localizer.Get("libfinder.selected.none");
            KeyDown += new EventHandler<Avalonia.Input.KeyEventArgs>(OnWindowKeyDown);
            Opened += new EventHandler(OnWindowOpened);
        }
        public async Task LoadLibrariesAsync()
        {
            FindLibrariesResponse FindLibrariesResponse = await decompilerService.FindLibrariesAsync(new FindLibrariesRequest { DocumentId = documentId }, default(CancellationToken));
            // A non-empty Error or a null Coverage counts as failure, and a null Error also counts
            // because it differs from "". Every output is then reset so rows from an earlier load
            // are not left on screen.
            if (FindLibrariesResponse.Error != "" || FindLibrariesResponse.Coverage == null)
            {
                Rows = Array.Empty<FoundLibraryItem>();
                CoverageDto = null;
                libraryList.ItemsSource = null;
                coverageText.Text = Localizer.Get("libfinder.failed", FindLibrariesResponse.Error, FindLibrariesResponse.Message);
                probedText.Text = "";
                partialText.Text = "";
            }
            else
            {
                // The list is pre-sized to the library count, so it is filled without resizing.
                List<FoundLibraryItem> items = new List<FoundLibraryItem>(FindLibrariesResponse.Libraries.Length);
                foreach (FoundLibraryDto Library in FindLibrariesResponse.Libraries)
                {
                    items.Add(new FoundLibraryItem(Library));
                }
                Rows = items;
                CoverageDto = FindLibrariesResponse.Coverage;
                libraryList.ItemsSource = items;
                // The argument order Total, Present, Missing, NotProbed must match the
                // placeholders of the "libfinder.coverage" entry.
                coverageText.Text = Localizer.Get("libfinder.coverage", FindLibrariesResponse.Coverage.Total, FindLibrariesResponse.Coverage.Present, FindLibrariesResponse.Coverage.Missing, FindLibrariesResponse.Coverage.NotProbed);
                // An empty directory list shows a dedicated "none" message instead of a blank
                // joined string.
                probedText.Text = ((FindLibrariesResponse.Coverage.ProbedDirectories.Length != 0) ? Localizer.Get("libfinder.probed", string.Join("   ·   ", FindLibrariesResponse.Coverage.ProbedDirectories)) : Localizer.Get("libfinder.probed.none"));
                List<string> messages = new List<string>();
                DiagnosticDto[] Diagnostics = FindLibrariesResponse.Diagnostics;
                foreach (DiagnosticDto DiagnosticDto in Diagnostics)
                {
                    messages.Add(DiagnosticDto.Message);
                }
                // Diagnostic messages are shown on one line, and no diagnostics leave the text
                // empty.
                partialText.Text = string.Join("  ", messages);
            }
        }
        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared or null selection, such as after a failed load, falls back to the "none"
            // text.
            if (!(((SelectingItemsControl)libraryList).SelectedItem is FoundLibraryItem item))
            {
                selectedText.Text = Localizer.Get("libfinder.selected.none");
            }
            else
            {
                // The separator and Detail are added only when Detail is non-empty, so a row with
                // only a Note shows no trailing dash.
                selectedText.Text = ((item.Detail.Length != 0) ? (item.Note + "   —   " + item.Detail) : item.Note);
            }
        }
        [ExcludeFromCodeCoverage]
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }
            INameScope nameScope = NameScopeExtensions.FindNameScope((ILogical)this);
            coverageText = nameScope?.Find<TextBlock>("Coverage");
            probedText = nameScope?.Find<TextBlock>("Probed");
            partialText = nameScope?.Find<TextBlock>("Partial");
            selectedText = nameScope?.Find<TextBlock>("Selected");
            libraryList = nameScope?.Find<ListBox>("List");
        }
        private void OnWindowKeyDown(object sender, Avalonia.Input.KeyEventArgs e)
        {
            if (e.Key == Avalonia.Input.Key.Escape)
            {
                Close();
            }
        }
        /// <summary>
        /// Loading starts only after the window has opened, so the XAML controls already exist when
        /// the results are written into them.
        /// </summary>
        private async void OnWindowOpened(object sender, EventArgs e)
        {
            await LoadLibrariesAsync();
        }
        internal TextBlock coverageText;
        internal TextBlock probedText;
        internal TextBlock partialText;
        internal TextBlock selectedText;
        internal ListBox libraryList;
    }
}
