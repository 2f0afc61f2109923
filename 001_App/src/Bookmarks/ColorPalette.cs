/*
 * Holds the syntax colours for code display: a fixed list of role-to-hex defaults, palettes built
 * from those defaults with per-role overrides, and one process-wide current palette.
 * CreateWithOverrides parses the defaults, applies only valid overrides for known roles and wraps
 * the result. Apply swaps Current and then fires the changed delegate. Each palette lazily caches
 * one brush per role under a lock, and its colour dictionary is never written after construction.
 */
using System;
using System.Collections.Generic;
using Avalonia.Media;

namespace Bookmarks;

public sealed class ColorPalette
{
    private readonly Dictionary<string, Color> colors;

    /// <summary>
    /// This list also defines the valid roles, since CreateWithOverrides ignores overrides for any
    /// key not listed here.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<System.Collections.Generic.KeyValuePair<string, string>> DefaultColors = new System.Collections.Generic.KeyValuePair<string, string>[]
    {
        new System.Collections.Generic.KeyValuePair<string, string>("keyword", "#569CD6"),
        new System.Collections.Generic.KeyValuePair<string, string>("type", "#4EC9B0"),
        new System.Collections.Generic.KeyValuePair<string, string>("string", "#CE9178"),
        new System.Collections.Generic.KeyValuePair<string, string>("number", "#B5CEA8"),
        new System.Collections.Generic.KeyValuePair<string, string>("comment", "#6A9955"),
        new System.Collections.Generic.KeyValuePair<string, string>("operator", "#9A9A9A"),
        new System.Collections.Generic.KeyValuePair<string, string>("identifier", "#D4D4D4"),
        new System.Collections.Generic.KeyValuePair<string, string>("symbol", "#9CDCFE"),
        new System.Collections.Generic.KeyValuePair<string, string>("address", "#5A6B7A"),
        new System.Collections.Generic.KeyValuePair<string, string>("register", "#DCDCAA"),
        new System.Collections.Generic.KeyValuePair<string, string>("property", "#C586C0"),
    };

    /// <summary>
    /// Static initializers run in text order, so DefaultColors must stay above this line and dark
    /// above current. Otherwise CreateWithOverrides would iterate a null list and Current would
    /// start as null.
    /// </summary>
    private static readonly ColorPalette dark = CreateWithOverrides(null);
    private static ColorPalette current = Dark;

    private readonly Dictionary<string, IBrush> brushCache = new(System.StringComparer.Ordinal);

    private ColorPalette(Dictionary<string, Color> colors)
    {
        this.colors = colors;
    }

    public IBrush? GetBrush(string? role)
    {
        if (role == null)
        {
            return null;
        }

        // The lock guards only the cache. Unknown roles return null and are not cached, so each
        // such call looks them up again.
        lock (brushCache)
        {
            if (brushCache.TryGetValue(role, out IBrush? cached))
            {
                return cached;
            }

            if (!colors.TryGetValue(role, out Color color))
            {
                return null;
            }

            SolidColorBrush brush = new(color);
            brushCache[role] = brush;
            return brush;
        }
    }

    public Color? FindColor(string? role)
    {
        return role != null && colors.TryGetValue(role, out Color color)
            ? color
            : default(Color?);
    }

    public static ColorPalette Dark
    {
        get => dark;
    }

    public static ColorPalette Current
    {
        get => current;
        private set => current = value;
    }

    private static Action<ColorPalette>? changed;

    /// <summary>
    /// Adds the handler without a lock. The combined delegate is swapped in only if changed still
    /// holds the value that was read; otherwise the loop retries with the newer value, so
    /// concurrent adds and removes are not lost.
    /// </summary>
    public static void AddChangedHandler(Action<ColorPalette> handler)
    {
        Action<ColorPalette>? previous;
        Action<ColorPalette>? observed = changed;
        do
        {
            previous = observed;
            observed = System.Threading.Interlocked.CompareExchange(ref changed, previous + handler, previous);
        }
        while (!ReferenceEquals(observed, previous));
    }

    /// <summary>
    /// Uses the same compare-and-swap retry as AddChangedHandler; removing a handler that was never
    /// added leaves the delegate unchanged.
    /// </summary>
    public static void RemoveChangedHandler(Action<ColorPalette> handler)
    {
        Action<ColorPalette>? previous;
        Action<ColorPalette>? observed = changed;
        do
        {
            previous = observed;
            observed = System.Threading.Interlocked.CompareExchange(ref changed, previous - handler, previous);
        }
        while (!ReferenceEquals(observed, previous));
    }

    public static void Apply(ColorPalette? palette)
    {
        // The comparison is by reference, so applying a separate palette with equal colours still
        // swaps and notifies, while null or the current instance does nothing.
        if (palette == null || palette == Current)
        {
            return;
        }

        Current = palette;
        // Current is set before notifying, so handlers that read Current see the new palette.
        changed?.Invoke(palette);
    }

    public static ColorPalette CreateWithOverrides(System.Collections.Generic.IReadOnlyList<System.Collections.Generic.KeyValuePair<string, string>>? overrides)
    {
        Dictionary<string, Color> colors = new(System.StringComparer.Ordinal);
        foreach (System.Collections.Generic.KeyValuePair<string, string> entry in DefaultColors)
        {
            colors[entry.Key] = Color.Parse(entry.Value);
        }

        if (overrides != null)
        {
            foreach (System.Collections.Generic.KeyValuePair<string, string> entry in overrides)
            {
                // An override is used only for a known role with valid hex; anything else keeps
                // the default, so bad input can never remove a role.
                if (entry.Key != null && colors.ContainsKey(entry.Key) && TryNormalizeHex(entry.Value, out string hex))
                {
                    colors[entry.Key] = Color.Parse(hex);
                }
            }
        }

        return new ColorPalette(colors);
    }

    /// <summary>
    /// Accepts exactly six hex digits with an optional leading '#' and surrounding whitespace, and
    /// returns the '#'-prefixed upper-case form. Example: ' #a1b2c3 ' gives '#A1B2C3', while 'abc'
    /// or an eight-digit value fails and leaves hex empty.
    /// </summary>
    public static bool TryNormalizeHex(string? text, out string hex)
    {
        hex = "";
        string digits = (text ?? "").Trim();
        if (digits.Length > 0 && digits[0] == '#')
        {
            digits = digits.Substring(1);
        }

        if (digits.Length != 6)
        {
            return false;
        }

        foreach (char c in digits)
        {
            if (c < '0' || c > '9')
            {
                if (c < 'a' || c > 'f')
                {
                    if (c < 'A' || c > 'F')
                    {
                        return false;
                    }
                }
            }
        }

        hex = "#" + digits.ToUpperInvariant();
        return true;
    }

    /// <summary>
    /// A linear scan of the defaults; an unknown role yields an empty string rather than null.
    /// </summary>
    public static string GetDefaultHex(string role)
    {
        foreach (System.Collections.Generic.KeyValuePair<string, string> entry in DefaultColors)
        {
            if (string.Equals(entry.Key, role, System.StringComparison.Ordinal))
            {
                return entry.Value;
            }
        }

        return "";
    }
}
