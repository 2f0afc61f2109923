using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using App.Icons;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Interactivity;
using JallaNex.Decompiler.Service.Contract;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace Bookmarks
{
    /// <summary>
    /// "Go to address" window shown above the code pane: type an address and confirm, and the
    /// window resolves whether that address belongs to a method body before reporting the result.
    /// </summary>
    public partial class SearchDialog : Window
    {
        private readonly IDecompilerService _decompiler;
        private readonly string _documentId;
        /// <summary>
        /// Set together with enabling Go and cleared together with disabling it, so Go is enabled
        /// only while it holds a target.
        /// </summary>
        private ResolveAddressResponse _pending;

        public SearchDialog(IDecompilerService decompiler, string documentId, string initial = null)
        {
            InitializeComponent();
            Title = Localizer.Translate("goto.title");
            _decompiler = decompiler;
            _documentId = documentId;
            if (!string.IsNullOrEmpty(initial)) Address.Text = initial;
            // Focusing on open lets typing go straight into the address box.
            Opened += (_, _) => Address.Focus();
            KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape) Close();
            };
        }

        /// <summary>
        /// Set only by OnGoClicked just before Close(true), so it stays null when the window is
        /// closed any other way.
        /// </summary>
        public ResolveAddressResponse Result { get; private set; }

        /// <summary>
        /// Runs the same resolve path as the Resolve button and returns the service answer, even
        /// when that answer was dropped as stale.
        /// </summary>
        public Task<ResolveAddressResponse> ResolveAsync(string addressText)
        {
            Address.Text = addressText;
            return ReadAddressAsync();
        }

        private void AddressTextKeyUp(object sender, KeyEventArgs e)
        {
            // Changing the address invalidates the resolved target.
            if (_pending != null)
            {
                _pending = null;
                GoButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Resolves the entered address. The Go button is only enabled once a method target
        /// has been found.
        /// </summary>
        private async void OnResolveClicked(object sender, RoutedEventArgs e)
        {
            // The response is discarded here because the result box and Go button are updated
            // inside ReadAddressAsync.
            await ReadAddressAsync();
        }

        private async Task<ResolveAddressResponse> ReadAddressAsync()
        {
            // A null Text is treated as empty so the staleness check after the await compares like
            // with like.
            string text = Address.Text ?? "";
            ResolveAddressResponse resolved = await _decompiler.ResolveAddressAsync(new ResolveAddressRequest
            {
                DocumentId = _documentId,
                Text = text
            });
            // An answer for text edited meanwhile is dropped, so it arms no target.
            if ((Address.Text ?? "") != text) return resolved;

            // Clearing the old target before branching means a refusal or a non-method answer
            // never leaves Go armed from an earlier address.
            ResultBox.IsVisible = true;
            _pending = null;
            GoButton.IsEnabled = false;

            // A refusal returns early, so no target is armed.
            if (resolved.Error != "")
            {
                ResultTitle.Text = Localizer.Translate("goto.refused", resolved.Error);
                ResultTitle.Foreground = Brushes.Salmon;
                ResultText.Text = resolved.Message;
                return resolved;
            }

            ResultTitle.Foreground = Brushes.LightGray;
            switch (resolved.Target)
            {
                case "method":
                    // The address is shown as eight uppercase hex digits, so 0x1A2B becomes
                    // 00001A2B, and the object name gets a dot only when present: "Foo" and "Bar"
                    // give "Foo.Bar".
                    ResultTitle.Text = Localizer.Translate("goto.found", resolved.Address.ToString("X8", CultureInfo.InvariantCulture),
                        resolved.ObjectName.Length == 0 ? "" : resolved.ObjectName + ".", resolved.NodeName, resolved.Offset);
                    // Without a node id only the diagnostics are shown and Go stays disabled; a
                    // Line of 0 or more selects the line text, otherwise the no-caret text.
                    ResultText.Text = resolved.NodeId.Length == 0
                        ? FormatDiagnostics(resolved)
                        : Localizer.Translate(resolved.Line >= 0 ? "goto.found.line" : "goto.found.nocaret") + FormatDiagnostics(resolved);
                    if (resolved.NodeId.Length != 0)
                    {
                        _pending = resolved;
                        GoButton.IsEnabled = true;
                    }
                    break;

                case "outside-methods":
                    ResultTitle.Text = Localizer.Translate("goto.outside", resolved.Address.ToString("X8", CultureInfo.InvariantCulture));
                    ResultText.Text = resolved.Message;
                    break;

                // Any target other than the two above is reported as unmapped.
                default:
                    ResultTitle.Text = Localizer.Translate("goto.unmapped", resolved.Address.ToString("X8", CultureInfo.InvariantCulture));
                    ResultText.Text = resolved.Message;
                    break;
            }

            return resolved;
        }

        private static string FormatDiagnostics(ResolveAddressResponse result)
        {
            // The diagnostics follow a blank line, one per line: messages "a" and "b" give
            // "\n\na\nb", and none gives "".
            return result.Diagnostics.Length == 0
                ? ""
                : "\n\n" + string.Join("\n", result.Diagnostics.Select(d => d.Message));
        }

        private void OnGoClicked(object sender, RoutedEventArgs e)
        {
            if (_pending == null) return;
            Result = _pending;
            Close(true);
        }

        /// <summary>
        /// Closing with false leaves Result null.
        /// </summary>
        private void OnCloseClicked(object sender, RoutedEventArgs e) { Close(false); }
    }
}
