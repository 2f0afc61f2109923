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
    public class ResourceView : UserControl
    {
        private IDecompilerService? decompiler;
        private CancellationTokenSource? loadCancellation;
        private string documentId = "";
        private string nodeId = "";

        // Small images are shown at integer multiples up to this factor.
        private const int      MaxScale       = 8;

        // Images at least this large are shown at their natural size.
        private const int      ScaleThreshold = 128;

        [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
        internal TextBlock titleText = null!;
        [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
        internal TextBlock metaText = null!;
        [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
        internal Button saveButton = null!;
        [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
        internal Button saveAllButton = null!;
        [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
        internal TextBlock noteText = null!;
        [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
        internal DockPanel inventoryHost = null!;
        [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
        internal ListBox itemList = null!;
        [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
        internal ScrollViewer imageHost = null!;
        [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
        internal Image pictureImage = null!;
        [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
        internal TextBox bodyBox = null!;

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

        public bool PictureRendered => pictureImage.IsVisible && pictureImage.Source is not null;

        public PixelSize PictureSize { get; private set; }

        public string BodyText => bodyBox.Text ?? "";

        // The host enables its Save commands from this.
        public bool CanSave => saveButton.IsVisible;

        public bool CanSaveAll => saveAllButton.IsVisible;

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
                ShowIdle();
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
                itemList.ItemsSource = null;
                titleText.Text = node ?? "";
                metaText.Text = "";
                noteText.Text = Localizer.Text("resource.failed", response.Error, response.Message);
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
            documentId = "";
            nodeId = "";
            Rows = Array.Empty<ResourceEntry>();
            Content = null;
            Coverage = null;
            itemList.ItemsSource = null;
            ShowIdle();
        }

        private void ShowIdle()
        {
            titleText.Text = Localizer.Text("resource.idle.title");
            metaText.Text = "";
            noteText.Text = Localizer.Text("resource.idle");
            itemList.ItemsSource = null;
            ShowPart(null);
        }

        private void ShowInventory(string title, IReadOnlyList<ResourceEntry> rows, ResourceCoverageDto? coverage)
        {
            titleText.Text = title;
            metaText.Text = coverage is null
                ? ""
                : Localizer.Text(
                    "resource.summary",
                    coverage.Total,
                    coverage.Images,
                    coverage.Texts,
                    coverage.Raw,
                    coverage.TotalBytes.ToString("N0", System.Globalization.CultureInfo.CurrentCulture));
            noteText.Text = coverage is not null && coverage.Unreadable > 0
                ? Localizer.Text("resource.unreadable", coverage.Unreadable)
                : Localizer.Text("resource.inventory.hint");
            itemList.ItemsSource = rows;
            ShowPart(inventoryHost);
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

            titleText.Text = selected is null ? "" : (selected.TypeName + " " + selected.Label).TrimEnd();
            metaText.Text = selected is null
                ? ""
                : Localizer.Text(
                    "resource.meta",
                    content.TotalBytes.ToString("N0", System.Globalization.CultureInfo.CurrentCulture),
                    selected.LanguageText,
                    selected.RenderText);
            noteText.Text = content.Note;

            if (content.RenderKind == "image" && content.Image is not null && content.Image.Decoded)
            {
                Bitmap? bitmap = CreateBitmap(content.Image);
                if (bitmap is not null)
                {
                    // The natural pixel size, not the scaled one.
                    PictureSize = new PixelSize(content.Image.Width, content.Image.Height);
                    int scale = GetScale(content.Image.Width, content.Image.Height);
                    pictureImage.Source = bitmap;
                    pictureImage.Width = content.Image.Width * scale;
                    pictureImage.Height = content.Image.Height * scale;
                    metaText.Text += "   " + (scale == 1
                        ? Localizer.Text("resource.image.natural", content.Image.Width, content.Image.Height)
                        : Localizer.Text("resource.image.shown", content.Image.Width, content.Image.Height, scale));
                    ShowPart(imageHost);
                    return;
                }

                noteText.Text = content.Note + "  " + Localizer.Text("resource.image.norender");
            }

            PictureSize = default;
            pictureImage.Source = null;
            if ((content.RenderKind == "text") && content.TextLines.Length > 0)
            {
                bodyBox.Text = string.Join(Environment.NewLine, content.TextLines);
                ShowPart(bodyBox);
            }
            else
            {
                bodyBox.Text = FormatHexDump(content.Bytes);
                ShowPart(bodyBox);
            }
        }

        // Only the active part is visible.
        private void ShowPart(Control? active)
        {
            inventoryHost.IsVisible = ReferenceEquals(active, inventoryHost);
            imageHost.IsVisible = ReferenceEquals(active, imageHost);
            bodyBox.IsVisible = ReferenceEquals(active, bodyBox);
            saveButton.IsVisible = Content is not null && active is not null && !ReferenceEquals(active, inventoryHost);
            saveAllButton.IsVisible = Rows.Count > 0;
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

        #region XAML

        [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
                AvaloniaXamlLoader.Load(this);
            var nameScope = Avalonia.Controls.NameScopeExtensions.FindNameScope(this);
            titleText = nameScope?.Find<Avalonia.Controls.TextBlock>("Title")!;
            metaText = nameScope?.Find<Avalonia.Controls.TextBlock>("Meta")!;
            saveButton = nameScope?.Find<Avalonia.Controls.Button>("SaveButton")!;
            saveAllButton = nameScope?.Find<Avalonia.Controls.Button>("SaveAllButton")!;
            noteText = nameScope?.Find<Avalonia.Controls.TextBlock>("Note")!;
            inventoryHost = nameScope?.Find<Avalonia.Controls.DockPanel>("InventoryHost")!;
            itemList = nameScope?.Find<Avalonia.Controls.ListBox>("List")!;
            imageHost = nameScope?.Find<Avalonia.Controls.ScrollViewer>("ImageHost")!;
            pictureImage = nameScope?.Find<Avalonia.Controls.Image>("Picture")!;
            bodyBox = nameScope?.Find<Avalonia.Controls.TextBox>("Body")!;
        }

        #endregion
    }
}
