using System;
using System.IO;
using System.Linq;
using App.Icons;
using Avalonia;
using Avalonia.Media.Imaging;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace Bookmarks;

/// <summary>
/// Draws a form's layout with <see cref="DesignerCanvas"/> at zoom 1, off screen, and encodes it
/// as PNG for the form image export.
/// </summary>
public static class LayoutReader
{
    public sealed class LayoutResult
    {
        /// <summary>False when no control could be drawn; Png is then empty.</summary>
        public bool Ok { get; init; }
        public string Note { get; init; } = "";
        public byte[] Png { get; init; } = Array.Empty<byte>();
        public PixelSize Size { get; init; }
        /// <summary>Every control that has a place on the form was drawn there.</summary>
        public bool Complete { get; init; }
    }

    public static LayoutResult Render(DesignerLayoutDto layout)
    {
        var canvas = new DesignerCanvas { Layout = layout };
        Size extent = canvas.Extent;
        if (canvas.PlacedCount == 0 || extent.Width < 1 || extent.Height < 1)
            return new LayoutResult { Note = Localizer.Translate("formimage.note.empty") };

        // One diagram unit is one pixel; the size is rounded up so nothing is cut off.
        var size = new PixelSize((int)Math.Ceiling(extent.Width), (int)Math.Ceiling(extent.Height));
        canvas.Measure(extent);
        canvas.Arrange(new Rect(extent));
        using var bitmap = new RenderTargetBitmap(size, new Vector(96, 96));
        bitmap.Render(canvas);
        using var stream = new MemoryStream();
        bitmap.Save(stream);

        // Non-visual controls and menus belong in the band; any other control listed there could
        // not be placed.
        bool complete = layout.Controls.All(c => c.Nature == "non-visual" || c.Nature == "menu" || canvas.GetControlBounds(c.Id) != null);
        return new LayoutResult
        {
            Ok = true,
            Png = stream.ToArray(),
            Size = size,
            Complete = complete,
            Note = Localizer.Translate("formimage.note", size.Width, size.Height, canvas.PlacedCount, canvas.BandCount)
        };
    }
}
