using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using App.Icons;
using JallaNex.Decompiler.Service.Contract;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace App.Core
{
    public partial class ResourceView : UserControl
    {
        private IDecompilerService? decompiler;
        private CancellationTokenSource? loadCancellation;
        private string documentId = "";
        private string nodeId = "";

        // Small images are shown at integer multiples up to this factor.
        private const int      MaxScale       = 8;

        // Images at least this large are shown at their natural size.
        private const int      ScaleThreshold = 128;


        public ResourceView()
        {
            InitializeComponent(true);
            ShowIdle();
        }

        public void SetDecompiler(IDecompilerService service)
        {
            decompiler = service;
        }

        public event EventHandler? SaveRequested;

        public event EventHandler? SaveAllRequested;

        public string NodeId => nodeId;

        public IReadOnlyList<ResourceEntry> Rows { get; private set; } = Array.Empty<ResourceEntry>();

        public ResourceContentDto? Content { get; private set; }

        public ResourceCoverageDto? Coverage { get; private set; }

        public bool PictureRendered => Picture.IsVisible && Picture.Source is not null;

        public PixelSize PictureSize { get; private set; }

        public string BodyText => Body.Text ?? "";

        // The host enables its Save commands from this.
        public bool CanSave => SaveButton.IsVisible;

        public bool CanSaveAll => SaveAllButton.IsVisible;

        public string SelectedResourceId => Content is null ? "" : nodeId;

        private void OnSaveClick(object? sender, RoutedEventArgs e)
        {
            SaveRequested?.Invoke(this, EventArgs.Empty);
        }

        private void OnSaveAllClick(object? sender, RoutedEventArgs e)
        {
            SaveAllRequested?.Invoke(this, EventArgs.Empty);
        }

        public async Task LoadAsync(string program, string binding, string node, string mode)
        {
            documentId = program ?? "";
            nodeId = binding ?? "";
            loadCancellation?.Cancel();
            CancellationTokenSource source = new();
            loadCancellation = source;

            if (decompiler is null || documentId.Length == 0)
            {
                // Reset also drops the rows and content of an earlier document.
                Reset();
                return;
            }

            bool inventory = mode == "resource";
            GetResourcesResponse response = await decompiler.GetResourcesAsync(
                new GetResourcesRequest
                {
                    DocumentId = documentId,
                    ResourceId = inventory ? nodeId : ""
                },
                source.Token);

            if (!ReferenceEquals(loadCancellation, source))
            {
                return;
            }

            if (response.Error != "")
            {
                Rows = Array.Empty<ResourceEntry>();
                Content = null;
                Coverage = null;
                List.ItemsSource = null;
                Title.Text = node ?? "";
                Meta.Text = "";
                Note.Text = Localizer.Translate("resource.failed", response.Error, response.Message);
                ShowPart(null);
                return;
            }

            List<ResourceEntry> rows = new(response.Items.Length);
            foreach (ResourceItemDto item in response.Items)
            {
                rows.Add(new ResourceEntry(item));
            }

            Rows = rows;
            Coverage = response.Coverage;
            Content = response.Content;

            if (inventory && response.Content is not null)
            {
                ShowContent(rows, response.Content);
            }
            else
            {
                ShowInventory(node ?? "", rows, response.Coverage);
            }
        }

        public void Reset()
        {
            loadCancellation?.Cancel();
            // Cleared, so a load still awaiting the service sees that it is stale.
            loadCancellation = null;
            documentId = "";
            nodeId = "";
            Rows = Array.Empty<ResourceEntry>();
            Content = null;
            Coverage = null;
            List.ItemsSource = null;
            ShowIdle();
        }

        private void ShowIdle()
        {
            Title.Text = Localizer.Translate("resource.idle.title");
            Meta.Text = "";
            Note.Text = Localizer.Translate("resource.idle");
            List.ItemsSource = null;
            ShowPart(null);
        }

        private void ShowInventory(string title, IReadOnlyList<ResourceEntry> rows, ResourceCoverageDto? coverage)
        {
            Title.Text = title;
            Meta.Text = coverage is null
                ? ""
                : Localizer.Translate(
                    "resource.summary",
                    coverage.Total,
                    coverage.Images,
                    coverage.Texts,
                    coverage.Raw,
                    coverage.TotalBytes.ToString("N0", System.Globalization.CultureInfo.CurrentCulture));
            Note.Text = coverage is not null && coverage.Unreadable > 0
                ? Localizer.Translate("resource.unreadable", coverage.Unreadable)
                : Localizer.Translate("resource.inventory.hint");
            List.ItemsSource = rows;
            ShowPart(InventoryHost);
        }

        private void ShowContent(IReadOnlyList<ResourceEntry> rows, ResourceContentDto content)
        {
            ResourceEntry? selected = null;
            foreach (ResourceEntry row in rows)
            {
                if (string.Equals(row.Id, content.Id, StringComparison.Ordinal))
                {
                    selected = row;
                    break;
                }
            }

            Title.Text = selected is null ? "" : (selected.TypeName + " " + selected.Label).TrimEnd();
            Meta.Text = selected is null
                ? ""
                : Localizer.Translate(
                    "resource.meta",
                    content.TotalBytes.ToString("N0", System.Globalization.CultureInfo.CurrentCulture),
                    selected.LanguageText,
                    selected.RenderText);
            Note.Text = content.Note;

            if (content.RenderKind == "image" && content.Image is not null && content.Image.Decoded)
            {
                Bitmap? bitmap = CreateBitmap(content.Image);
                if (bitmap is not null)
                {
                    // The natural pixel size, not the scaled one.
                    PictureSize = new PixelSize(content.Image.Width, content.Image.Height);
                    int scale = GetScale(content.Image.Width, content.Image.Height);
                    Picture.Source = bitmap;
                    Picture.Width = content.Image.Width * scale;
                    Picture.Height = content.Image.Height * scale;
                    Meta.Text += "   " + (scale == 1
                        ? Localizer.Translate("resource.image.natural", content.Image.Width, content.Image.Height)
                        : Localizer.Translate("resource.image.shown", content.Image.Width, content.Image.Height, scale));
                    ShowPart(ImageHost);
                    return;
                }

                Note.Text = content.Note + "  " + Localizer.Translate("resource.image.norender");
            }

            PictureSize = default;
            Picture.Source = null;
            if ((content.RenderKind == "text") && content.TextLines.Length > 0)
            {
                Body.Text = string.Join(Environment.NewLine, content.TextLines);
                ShowPart(Body);
            }
            else
            {
                Body.Text = FormatHexDump(content.Bytes);
                ShowPart(Body);
            }
        }

        // Only the active part is visible.
        private void ShowPart(Control? active)
        {
            InventoryHost.IsVisible = ReferenceEquals(active, InventoryHost);
            ImageHost.IsVisible = ReferenceEquals(active, ImageHost);
            Body.IsVisible = ReferenceEquals(active, Body);
            SaveButton.IsVisible = Content is not null && active is not null && !ReferenceEquals(active, InventoryHost);
            SaveAllButton.IsVisible = Rows.Count > 0;
        }

        private static int GetScale(int width, int height)
        {
            int dim = System.Math.Max(width, height);
            if (dim <= 0 || dim >= ScaleThreshold)
            {
                return 1;
            }

            return System.Math.Max(1, System.Math.Min(MaxScale, ScaleThreshold / dim));
        }

        private static Bitmap? CreateBitmap(ResourceImageDto image)
        {
            if (!image.Decoded || image.Width <= 0 || image.Height <= 0)
            {
                return null;
            }

            if (image.Bgra is null || image.Bgra.Length != image.Width * image.Height * 4)
            {
                return null;
            }

            try
            {
                WriteableBitmap bitmap = new(
                    new PixelSize(image.Width, image.Height),
                    new Avalonia.Vector(96, 96),
                    PixelFormat.Bgra8888,
                    AlphaFormat.Unpremul);
                using (ILockedFramebuffer frame = bitmap.Lock())
                {
                    int rowBytes = image.Width * 4;
                    for (int y = 0; y < image.Height; y++)
                    {
                        System.Runtime.InteropServices.Marshal.Copy(
                            image.Bgra,
                            y * rowBytes,
                            frame.Address + y * frame.RowBytes,
                            rowBytes);
                    }
                }

                return bitmap;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Hex and ASCII dump, sixteen bytes per row.
        private static string FormatHexDump(byte[]? source)
        {
            if (source is null || source.Length == 0)
            {
                return "";
            }

            System.Text.StringBuilder text = new(source.Length * 4);
            for (int offset = 0; offset < source.Length; offset += 16)
            {
                text.Append(offset.ToString("X8", System.Globalization.CultureInfo.InvariantCulture)).Append("  ");
                for (int column = 0; column < 16; column++)
                {
                    if (offset + column < source.Length)
                    {
                        text.Append(source[offset + column].ToString("X2", System.Globalization.CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        text.Append("  ");
                    }

                    text.Append(column == 7 ? "  " : " ");
                }

                text.Append(' ');
                for (int column = 0; column < 16 && offset + column < source.Length; column++)
                {
                    byte value = source[offset + column];
                    text.Append(value >= 32 && value < 127 ? (char)value : '.');
                }

                text.Append('\n');
            }

            return text.ToString();
        }
    }
}
