using System.IO;
using System.IO.Enumeration;
using System.Text;

namespace App.Core;

/// <summary>
/// The third-party components the build ships in the output folder, their licences and texts,
/// and the audit of that folder against them.
/// </summary>
internal static class ThirdPartyNotices
{
    /// <summary>
    /// Files holds wildcard patterns such as "Avalonia*.dll" or "libSkiaSharp.*", not paths; being
    /// params, each table entry lists them inline after the text.
    /// </summary>
    internal sealed record Component(string Name, string Licence, string Copyright, string Text, params string[] Files);

    /// <summary>
    /// The raw literal's indentation, up to the closing quotes, is removed, so each line of the
    /// text starts at column zero; every MIT entry of the table shares this one text.
    /// </summary>
    private const string Mit = """
        Permission is hereby granted, free of charge, to any person obtaining a copy of this software and
        associated documentation files (the "Software"), to deal in the Software without restriction,
        including without limitation the rights to use, copy, modify, merge, publish, distribute,
        sublicense, and/or sell copies of the Software, and to permit persons to whom the Software is
        furnished to do so, subject to the following conditions:

        The above copyright notice and this permission notice shall be included in all copies or
        substantial portions of the Software.

        THE SOFTWARE IS PROVIDED "AS IS", WITHOUT WARRANTY OF ANY KIND, EXPRESS OR IMPLIED, INCLUDING BUT
        NOT LIMITED TO THE WARRANTIES OF MERCHANTABILITY, FITNESS FOR A PARTICULAR PURPOSE AND
        NONINFRINGEMENT. IN NO EVENT SHALL THE AUTHORS OR COPYRIGHT HOLDERS BE LIABLE FOR ANY CLAIM,
        DAMAGES OR OTHER LIABILITY, WHETHER IN AN ACTION OF CONTRACT, TORT OR OTHERWISE, ARISING FROM,
        OUT OF OR IN CONNECTION WITH THE SOFTWARE OR THE USE OR OTHER DEALINGS IN THE SOFTWARE.
        """;

    /// <summary>
    /// Shared by the two BSD-3-Clause entries of the table, Skia and ANGLE.
    /// </summary>
    private const string Bsd3 = """
        Redistribution and use in source and binary forms, with or without modification, are permitted
        provided that the following conditions are met:
        1. Redistributions of source code must retain the above copyright notice, this list of
           conditions and the following disclaimer.
        2. Redistributions in binary form must reproduce the above copyright notice, this list of
           conditions and the following disclaimer in the documentation and/or other materials provided
           with the distribution.
        3. Neither the name of the copyright holder nor the names of its contributors may be used to
           endorse or promote products derived from this software without specific prior written
           permission.

        THIS SOFTWARE IS PROVIDED BY THE COPYRIGHT HOLDERS AND CONTRIBUTORS "AS IS" AND ANY EXPRESS OR
        IMPLIED WARRANTIES, INCLUDING, BUT NOT LIMITED TO, THE IMPLIED WARRANTIES OF MERCHANTABILITY AND
        FITNESS FOR A PARTICULAR PURPOSE ARE DISCLAIMED. IN NO EVENT SHALL THE COPYRIGHT HOLDER OR
        CONTRIBUTORS BE LIABLE FOR ANY DIRECT, INDIRECT, INCIDENTAL, SPECIAL, EXEMPLARY, OR CONSEQUENTIAL
        DAMAGES (INCLUDING, BUT NOT LIMITED TO, PROCUREMENT OF SUBSTITUTE GOODS OR SERVICES; LOSS OF USE,
        DATA, OR PROFITS; OR BUSINESS INTERRUPTION) HOWEVER CAUSED AND ON ANY THEORY OF LIABILITY, WHETHER
        IN CONTRACT, STRICT LIABILITY, OR TORT (INCLUDING NEGLIGENCE OR OTHERWISE) ARISING IN ANY WAY OUT
        OF THE USE OF THIS SOFTWARE, EVEN IF ADVISED OF THE POSSIBILITY OF SUCH DAMAGE.
        """;

    /// <summary>
    /// Used only by the HarfBuzz entry.
    /// </summary>
    private const string OldMit = """
        Permission is hereby granted, without written agreement and without license or royalty fees, to
        use, copy, modify, and distribute this software and its documentation for any purpose, provided
        that the above copyright notice and the following two paragraphs appear in all copies of this
        software.

        IN NO EVENT SHALL THE COPYRIGHT HOLDER BE LIABLE TO ANY PARTY FOR DIRECT, INDIRECT, SPECIAL,
        INCIDENTAL, OR CONSEQUENTIAL DAMAGES ARISING OUT OF THE USE OF THIS SOFTWARE AND ITS
        DOCUMENTATION, EVEN IF THE COPYRIGHT HOLDER HAS BEEN ADVISED OF THE POSSIBILITY OF SUCH DAMAGE.

        THE COPYRIGHT HOLDER SPECIFICALLY DISCLAIMS ANY WARRANTIES, INCLUDING, BUT NOT LIMITED TO, THE
        IMPLIED WARRANTIES OF MERCHANTABILITY AND FITNESS FOR A PARTICULAR PURPOSE. THE SOFTWARE PROVIDED
        HEREUNDER IS ON AN "AS IS" BASIS, AND THE COPYRIGHT HOLDER HAS NO OBLIGATION TO PROVIDE
        MAINTENANCE, SUPPORT, UPDATES, ENHANCEMENTS, OR MODIFICATIONS.
        """;

    /// <summary>The program's own assemblies: product code, not third-party.</summary>
    private static readonly string[] ProductFiles = { "JallaNex.dll", "JallaNexDecompilerService.dll", "ApiAuth.dll", "Licensing.dll", "StubEngine.dll" };

    /// <summary>
    /// The order here is the order of the notice document and of the unmatched names. Patterns may
    /// overlap: "libSkiaSharp.so" fits both the SkiaSharp and the Skia entries, and
    /// "Avalonia.Fonts.Inter.dll" fits both "Avalonia*.dll" and the Inter entry, so one file can
    /// satisfy several components.
    /// </summary>
    internal static readonly Component[] Components =
    {
        new("Avalonia", "MIT", "Copyright 2013-2026 © The AvaloniaUI Project", Mit, "Avalonia*.dll", "libAvaloniaNative.dylib"),
        new("AvaloniaEdit", "MIT", "Copyright 2017-2025 © The AvaloniaUI Project", Mit, "AvaloniaEdit.dll"),
        new("Inter font (in Avalonia.Fonts.Inter)", "SIL Open Font License 1.1", "Copyright 2016 The Inter Project Authors", "See https://openfontlicense.org for the licence text.", "Avalonia.Fonts.Inter.dll"),
        new("SkiaSharp", "MIT", "Copyright (c) 2015-2016 Xamarin, Inc.; Copyright (c) 2017-2018 Microsoft Corporation.", Mit, "SkiaSharp.dll", "libSkiaSharp.*"),
        new("Skia (in libSkiaSharp)", "BSD-3-Clause", "Copyright (c) 2011 Google Inc.", Bsd3, "libSkiaSharp.*"),
        new("HarfBuzzSharp", "MIT", "Copyright (c) 2015-2016 Xamarin, Inc.; Copyright (c) 2017-2018 Microsoft Corporation.", Mit, "HarfBuzzSharp.dll", "libHarfBuzzSharp.*"),
        new("HarfBuzz (in libHarfBuzzSharp)", "Old MIT", "Copyright © 2010-2012 Google, Inc. and the HarfBuzz contributors", OldMit, "libHarfBuzzSharp.*"),
        new("ANGLE (av_libglesv2)", "BSD-3-Clause", "Copyright 2018 The ANGLE Project Authors.", Bsd3, "av_libglesv2.dll"),
        new("MicroCom.Runtime", "MIT", "Copyright 2021 © Nikita Tsukanov", Mit, "MicroCom.Runtime.dll"),
        new("Tmds.DBus.Protocol", "MIT", "Copyright Tom Deseyn", Mit, "Tmds.DBus.Protocol.dll"),
    };

    /// <summary>
    /// Lists every component of the table, whether or not its files are in a folder; nothing here
    /// reads the disk.
    /// </summary>
    public static string BuildNoticeDocument()
    {
        var text = new StringBuilder();
        // The heading appears once, before the first block.
        text.AppendLine("MENTIONS DES COMPOSANTS TIERS");
        foreach (Component component in Components)
        {
            text.AppendLine();
            // A rule of 78 dashes separates the blocks.
            text.AppendLine(new string('-', 78));
            text.AppendLine(component.Name + " — " + component.Licence);
            text.AppendLine(component.Copyright);
            text.AppendLine();
            // The full licence text, or for the font entry only a one-line pointer to where that
            // text can be found.
            text.AppendLine(component.Text);
        }
        return text.ToString();
    }

    /// <summary>Binaries in the folder (and below it) that no notice covers and that are not product code.</summary>
    public static string[] FindUnlistedBinaries(string directory)
        => Binaries(directory)
            .Where(file => !ProductFiles.Contains(Path.GetFileName(file), StringComparer.OrdinalIgnoreCase)
                && !Components.Any(component => Matches(component, file)))
            .Select(file => Path.GetRelativePath(directory, file))
            .Order(StringComparer.Ordinal)
            .ToArray();

    /// <summary>Components of the table that no file of the folder matches.</summary>
    public static string[] GetUnmatchedComponentNames(string directory)
    {
        // Materialised once, because the query below scans the whole list for every component;
        // without the array the folder would be walked again for each of the ten entries.
        string[] files = Binaries(directory).ToArray();
        // A component counts as present as soon as any one of its patterns fits any one binary, so
        // a component with two patterns needs only one of them on disk.
        return Components.Where(component => !files.Any(file => Matches(component, file))).Select(component => component.Name).ToArray();
    }

    /// <summary>
    /// Walks every subfolder. The extension test is exact, so a file is kept only when its
    /// extension is written in lower case.
    /// </summary>
    private static IEnumerable<string> Binaries(string directory)
        => Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
            .Where(file => Path.GetExtension(file) is ".dll" or ".so" or ".dylib" or ".exe");

    /// <summary>
    /// FileSystemName.MatchesSimpleExpression ignores case by default and supports only * and ?;
    /// only the file name is tested, never its folder.
    /// </summary>
    private static bool Matches(Component component, string file)
        => component.Files.Any(pattern => FileSystemName.MatchesSimpleExpression(pattern, Path.GetFileName(file)));
}
