using Avalonia.Input;

namespace App.Core;

/// <summary>The zoom keys of the drawn panels: plus and minus zoom, 0 restores the size.</summary>
internal static class ZoomKeys
{
    /// <summary>The zoom after the key, or null when it is not a zoom key.</summary>
    public static double? Apply(Key key, double zoom) => key switch
    {
        Key.Add or Key.OemPlus => zoom * 1.25,
        Key.Subtract or Key.OemMinus => zoom / 1.25,
        Key.D0 or Key.NumPad0 => 1.0,
        _ => null,
    };
}
