/*
 * Binds one editable colour role to a hex string for a settings view. Validity, a preview brush
 * and a Color are all derived from that text through ColorPalette.TryNormalizeHex, so invalid text
 * shows as transparent instead of failing.
 */
using System.ComponentModel;
using Avalonia.Media;

namespace Bookmarks;

public sealed class ColorSlot : System.ComponentModel.INotifyPropertyChanged
{
    private string hex;
    private readonly string role;
    private readonly string label;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public ColorSlot(string role, string label, string hex)
    {
        this.role = role;
        this.label = label;
        this.hex = hex;
    }

    public string Role
    {
        get => this.role;
    }

    public string Label
    {
        get => this.label;
    }

    public string DefaultHex
    {
        get => ColorPalette.GetDefaultHex(Role);
    }

    public string Hex
    {
        get => hex;
        set
        {
            if (hex == value)
            {
                return;
            }

            // Null is stored as empty. Every derived property is announced too, because each one
            // is recomputed from hex on read.
            hex = value ?? "";
            OnPropertyChanged("Hex");
            OnPropertyChanged("Swatch");
            OnPropertyChanged("IsValid");
            OnPropertyChanged("Color");
        }
    }

    public bool IsValid
    {
        get => ColorPalette.TryNormalizeHex(hex, out _);
    }

    public IBrush Swatch
    {
        get => ColorPalette.TryNormalizeHex(hex, out string normalized) ? new SolidColorBrush(Color.Parse(normalized)) : Brushes.Transparent;
    }

    public Color Color
    {
        get => ColorPalette.TryNormalizeHex(hex, out string normalized) ? Color.Parse(normalized) : Colors.Transparent;
        // Writes only red, green and blue and drops alpha, so a colour with R 255, G 0 and B 16
        // becomes '#FF0010'.
        set => Hex = "#" + value.R.ToString("X2") + value.G.ToString("X2") + value.B.ToString("X2");
    }

    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}
