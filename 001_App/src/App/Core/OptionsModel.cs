using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using App.Icons;
using Bookmarks;

using JallaNex.Decompiler.Service.Contract.Dto;

namespace App.Core
{
    // The decompiler render settings (indent / "with" construct / source encoding)
    // and the INI-backed values they round-trip through.
    public sealed class RenderOptions
    {
        // INI keys, section "general".
        public const string IndentKey = "indent";
        public const string WithKey = "with";
        public const string CodePageKey = "codepage";

        // ---------- render options ----------
        // Indent size in spaces.
        private int indentSize = 4;
        public static readonly int[] AllowedIndentSizes = { 0, 2, 3, 4, 8 };

        // Whether `With` blocks are reconstructed; off by default.
        private bool reconstructWith;

        // 0 = the UTF-8 default encoding; any other value is a Win32/IANA code page.
        private int codePage;

        /// <summary>The pickable code pages from <see cref="JallaNex.Decompiler.Service.Contract.Dto.RenderOptionsDto.CommonCodePages"/> that resolve to an encoding; 0 (default) is kept because it means the UTF-8 default.</summary>
        public static int[] GetCommonCodePages()
        {
            // A page is kept only when it resolves on this machine, so the picker never offers a
            // value that FromIni would then throw away.
            return JallaNex.Decompiler.Service.Contract.Dto.RenderOptionsDto.CommonCodePages
                             .Where(cp => cp == 0 || GetEncodingName(cp).Length > 0).ToArray();
        }

        // Set to 1 once the code-page encoding provider has been registered.
        private static int providerRegistered;

        /// <summary>Display name for a Win32 code page. The code-page encoding provider
        /// is registered on first use. Unknown/failed → "".</summary>
        public static string GetEncodingName(int aa)
        {
            // Zero and negative values never reach GetEncoding, so 0 (the UTF-8 default) yields ""
            // here; callers that accept 0 test for it on their own.
            if (aa <= 0)
                return "";
            try
            {
                // Interlocked.Exchange lets exactly one caller register the provider even when
                // several threads get here first; later callers skip it. Registering is what lets
                // GetEncoding resolve legacy Windows code pages such as 1252 on .NET, which
                // otherwise knows only a few encodings.
                if (Interlocked.Exchange(ref providerRegistered, 1) == 0)
                {
                    try { System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance); } catch { }
                }
                // GetEncoding throws for a code page it cannot resolve; the outer catch turns that
                // into "", which callers read as "not usable".
                return System.Text.Encoding.GetEncoding(aa).EncodingName ?? "";
            }
            catch { return ""; }
        }

        public int IndentSize { get => indentSize; set => indentSize = value; }
        public bool ReconstructWith { get => reconstructWith; set => reconstructWith = value; }
        public int CodePage { get => codePage; set => codePage = value; }

        // ---------- DTO bridges ----------
        public bool IsDefault => IndentSize == 4 && !ReconstructWith && CodePage == 0;

        /// <summary>Wire form of the settings; null when all of them are at their defaults.</summary>
        public RenderOptionsDto? ToDto()
        {
            // Null lets the caller send no options at all when nothing differs from 4 spaces, With
            // off and code page 0; IsDefault must match those field initialisers.
            if (IsDefault)
                return null;

            return new RenderOptionsDto { IndentSize = IndentSize, ReconstructWith = ReconstructWith, CodePage = CodePage };
        }

        /// <summary>The settings together with the current language, with fragments on and
        /// segments/lines off.</summary>
        public RenderOptionsDto ToFullDto()
        {
            RenderOptionsDto renderOptionsDto = new RenderOptionsDto();
            renderOptionsDto.IndentSize = this.IndentSize;
            renderOptionsDto.ReconstructWith = this.ReconstructWith;
            renderOptionsDto.CodePage = this.CodePage;
            renderOptionsDto.Language = LanguageCatalog.Current.Language;
            renderOptionsDto.Fragments = true;
            renderOptionsDto.Segments = false;
            renderOptionsDto.Lines = false;
            return renderOptionsDto;
        }

        /// <summary>Independent copy of the decompiler settings.</summary>
        public RenderOptions Clone()
        {
            return new RenderOptions { IndentSize = IndentSize, ReconstructWith = ReconstructWith, CodePage = CodePage };
        }

        /// <summary>True when the other options hold the same decompiler settings.</summary>
        public bool IsEqualTo(RenderOptions options)
        {
            // A null argument compares unequal instead of throwing.
            return options != null
                   && options.IndentSize == this.IndentSize
                   && options.ReconstructWith == this.ReconstructWith
                   && options.CodePage == this.CodePage;
        }

        // ---------- INI backing ----------
        public static RenderOptions FromIni(SettingsStore iniFile)
        {
            RenderOptions options = new RenderOptions();
            if (iniFile == null)
                return options;

            // Any value from 0 to 8 is accepted, not only AllowedIndentSizes: an indent of 5 read
            // from the file is kept. Unparsable or out-of-range text leaves the default of 4.
            if (int.TryParse(iniFile.GetValue("general", "indent", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out int indent) && indent >= 0 && indent <= 8)
                options.IndentSize = indent;

            string wit = iniFile.GetValue("general", "with", "");
            // Only "1" or "true" in any case turns the option on; a missing, empty or other value
            // reads as off.
            options.ReconstructWith = wit == "1" || string.Equals(wit, "true", StringComparison.OrdinalIgnoreCase);

            // A stored code page that no longer resolves to an encoding is dropped, leaving the 0
            // default.
            if (int.TryParse(iniFile.GetValue("general", "codepage", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out int cp))
                if (cp == 0 || GetEncodingName(cp).Length > 0) options.CodePage = cp;

            return options;
        }

        public void WriteTo(SettingsStore iniFile)
        {
            if (iniFile == null)
                return;
            // Invariant culture keeps the written number in the form FromIni parses back, whatever
            // the user's locale.
            iniFile.SetValue("general", "indent", IndentSize.ToString(CultureInfo.InvariantCulture));
            iniFile.SetValue("general", "with", ReconstructWith ? "1" : "0");
            iniFile.SetValue("general", "codepage", CodePage.ToString(CultureInfo.InvariantCulture));
        }
    }

    // The colours, kept as "#RRGGBB" hex strings in the "colors" INI section.
    public static class ColorSettings
    {
        public static ColorPalette GetColorScheme(SettingsStore iniFile)
        {
            return ColorPalette.CreateWithOverrides(iniFile?.GetEntries("colors"));
        }

        /// <summary>The entries of the "colors" section whose values parse as hex colours,
        /// normalized.</summary>
        public static IReadOnlyDictionary<string, string> GetColorOverrides(SettingsStore iniFile)
        {
            // Ordinal comparer: colour keys are matched case-sensitively and independent of
            // culture.
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.Ordinal);
            if (iniFile == null)
                return result;

            foreach (KeyValuePair<string, string> entry in iniFile.GetEntries("colors"))
            {
                string hex;
                // Values that fail to parse are skipped, so a hand-edited bad entry falls back to
                // the default colour.
                if (ColorPalette.TryNormalizeHex(entry.Value, out hex))
                    result[entry.Key] = hex;
            }

            return result;
        }

        /// <summary>Inverse of <see cref="GetColorOverrides"/>: for each default colour,
        /// writes a customised value to the "colors" section, or removes the entry when
        /// the value is missing, unparsable or equal to the default.</summary>
        public static void SetColorOverrides(SettingsStore iniFile, IReadOnlyDictionary<string, string> colors)
        {
            if (iniFile == null)
                return;

            // Only keys of DefaultColors are written or removed; other keys in the colors section
            // are left as they are.
            foreach (KeyValuePair<string, string> group in ColorPalette.DefaultColors)
            {
                string hex;
                // The second TryNormalizeHex reuses hex as both input and output, so hex now holds
                // the normalized form. A colour equal to its default, compared without regard to
                // case, is removed rather than stored, so the file holds only real changes.
                if (colors != null && colors.TryGetValue(group.Key, out hex) && ColorPalette.TryNormalizeHex(hex, out hex)
                    && !string.Equals(hex, group.Value, StringComparison.OrdinalIgnoreCase))
                {
                    // Customised: persist the INI hex ("#RRGGBB") in the colors section.
                    ColorPalette.TryNormalizeHex(colors[group.Key], out hex);
                    iniFile.SetValue("colors", group.Key, hex);
                }
                else
                {
                    // Default: delete the INI entry instead of persisting the default.
                    iniFile.RemoveValue("colors", group.Key);
                }
            }
        }
    }

    // A resource row of the listing, with localized display texts.
    public sealed class ResourceEntry
    {
        public ResourceEntry(ResourceItemDto dto)
        {
            Id = dto.Id;
            TypeName = dto.TypeName;
            // A NameId of 0 or more marks a numeric resource name, shown as "#" plus the number,
            // for example "#101"; a negative NameId means the string Name is used.
            Label = dto.NameId >= 0
                ? "#" + dto.NameId.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : dto.Name.Length > 0 ? dto.Name : "";
            LanguageId = dto.LanguageId;
            Bytes = dto.Bytes;
            FileOffset = dto.FileOffset;
            RenderKind = dto.RenderKind;
            Note = dto.Note;
        }

        public string Id { get; }
        public string TypeName { get; }
        public string Label { get; }
        public int LanguageId { get; }
        public int Bytes { get; }
        public long FileOffset { get; }
        public string RenderKind { get; }
        public string Note { get; }

        // ----- display, all localized -----

        public string SizeText
        {
            get
            {
                const int mb = 1024 * 1024;
                // Thresholds are binary: 1023 bytes shows as bytes, 1536 as "1.5" KB, 1048576 as
                // "1.0" MB. Decimals follow the current culture, so the separator may be a comma.
                if (Bytes < mb)
                    return Bytes < 1024
                        ? Localizer.Translate("resource.size.b", Bytes.ToString(CultureInfo.CurrentCulture))
                        : Localizer.Translate("resource.size.kb", (Bytes / 1024.0).ToString("0.0", CultureInfo.CurrentCulture));
                return Localizer.Translate("resource.size.mb", (Bytes / (double)mb).ToString("0.0", CultureInfo.CurrentCulture));
            }
        }

        /// <summary>The LCID, or the neutral token when no language is set.</summary>
        public string LanguageText => LanguageId != 0
            ? "LCID " + LanguageId.ToString(CultureInfo.InvariantCulture)
            : Localizer.Translate("resource.lang.neutral");

        public string RenderText
        {
            get
            {
                switch (RenderKind)
                {
                    case "image": return Localizer.Translate("resource.kind.image");
                    case "text": return Localizer.Translate("resource.kind.text");
                    case "bytes": return Localizer.Translate("resource.kind.bytes");
                    // Kinds other than the three known ones are shown untranslated, exactly as the
                    // DTO gave them.
                    default: return RenderKind;
                }
            }
        }

        /// <summary>The resource icon from <see cref="IconCatalog"/>.</summary>
        public Avalonia.Media.IImage? Icon
            => IconCatalog.GetIcon("resource");
    }
}
