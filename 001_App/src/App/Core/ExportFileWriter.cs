namespace App.Core;

using System.Text;
using JallaNex.Decompiler.Service.Contract.Dto;

/// <summary>Writes exported project files into an output folder as CP1252 with CRLF line ends. It never overwrites:
/// if any file it would produce already exists, nothing is written.</summary>
internal static class ExportFileWriter
{
  // Resolved once. Registering the code-page provider is what makes CP1252 available; without it GetEncoding(1252)
  // throws and there is no encoding to write with.
  private static readonly Encoding? s_vb6Encoding = CreateVb6Encoding();

  public static Encoding? Vb6Encoding => s_vb6Encoding;

  private static Encoding? CreateVb6Encoding()
  {
    try
    {
      Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
      // Throwing, not replacing: a character CP1252 cannot hold is reported instead of becoming '?'.
      return Encoding.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
    }
    catch { return null; }
  }

  // Writes both text and binary files. It only ever creates files: if anything it would produce already exists it
  // writes nothing and lists the blocking paths.
  public static ExportResult WriteExport(ExportedFileDto[] files, string folder)
  {
    ExportResult result = new();
    if (files == null || files.Length == 0) return result;

    List<(ExportedFileDto File, string Dest)> targets = new(files.Length);
    foreach (ExportedFileDto file in files)
    {
      string path = System.IO.Path.Combine(folder, file.RelativePath.Replace('/', System.IO.Path.DirectorySeparatorChar));
      targets.Add((file, path));
      // Every existing target is collected before returning, so all blockers are listed, not only
      // the first.
      if (System.IO.File.Exists(path)) result.Blocked.Add(path);
    }
    if (result.Blocked.Count > 0) return result;

    // Encode every text file before touching the disk: a character CP1252 cannot hold stops the export with the
    // reason, rather than leaving a half-written project.
    List<(string Dest, byte[] Data)> staged = new(targets.Count);
    foreach ((ExportedFileDto file, string path) in targets)
      if (file.Binary != null) staged.Add((path, file.Binary));
      else
      {
        // Each line, the last included, ends in CRLF: Lines ["a", "b"] become "a\r\nb\r\n", and an
        // empty Lines becomes a lone CRLF.
        if (!TryEncode(string.Join("\r\n", file.Lines) + "\r\n", out byte[] data, out string reason))
        {
          result.Failure = $"{path} : {reason}";
          return result;
        }
        staged.Add((path, data));
      }

    // A write error stops the loop: files already written stay on disk and are counted in
    // FileCount, while Written stays false.
    foreach ((string dest, byte[] bytes) in staged)
      try
      {
        string? directory = System.IO.Path.GetDirectoryName(dest);
        // A bare file name has no directory part, so no directory is created.
        if (!string.IsNullOrEmpty(directory)) System.IO.Directory.CreateDirectory(directory);
        System.IO.File.WriteAllBytes(dest, bytes);
        result.FileCount++;
      }
      catch (Exception ex)
      {
        result.Failure = $"{dest} : {ex.Message}";
        return result;
      }

    // Reached only when every staged file was written; a null or empty file list returns earlier
    // with Written false.
    result.Written = true;
    return result;
  }

  // Encodes text as CP1252. False (with why) names the offending character rather than letting it become '?'.
  private static bool TryEncode(string text, out byte[] bytes, out string why, LanguageCatalog? language = null)
  {
    language ??= LanguageCatalog.Current;
    bytes = System.Array.Empty<byte>();
    Encoding? encoding = ExportFileWriter.Vb6Encoding;
    if (encoding == null) { why = language.Translate("export.write.nopage"); return false; }
    try
    {
      bytes = encoding.GetBytes(text);
      why = null!;
      return true;
    }
    catch (EncoderFallbackException error)
    {
      why = DescribeUnencodable(text, error, language);
      return false;
    }
  }

  private static string DescribeUnencodable(string text, EncoderFallbackException error, LanguageCatalog language)
  {
    int index = error.Index;
    // A character outside the basic plane comes as a surrogate pair, with CharUnknown left at zero.
    string character = error.IsUnknownSurrogate() ? $"{error.CharUnknownHigh}{error.CharUnknownLow}" : error.CharUnknown.ToString();
    int code = error.IsUnknownSurrogate() ? char.ConvertToUtf32(error.CharUnknownHigh, error.CharUnknownLow) : error.CharUnknown;

    int line = 1;
    int lineStart = 0;
    for (int i = 0; i < index && i < text.Length; i++)
      if (text[i] == '\n') { line++; lineStart = i + 1; }

    // The CRLF join ends every line in CR, so the 120-character reach applies only when no CR
    // follows; the excerpt is capped at 160 characters.
    int lineEnd = text.IndexOf('\r', lineStart);
    if (lineEnd < 0) lineEnd = System.Math.Min(text.Length, lineStart + 120);
    string excerpt = text.Substring(lineStart, System.Math.Max(0, System.Math.Min(lineEnd - lineStart, 160)));

    // X4 pads to at least four digits; a character beyond the basic plane shows five or six.
    return language.Translate("export.write.unencodable", character, code.ToString("X4"), line.ToString(System.Globalization.CultureInfo.InvariantCulture), excerpt);
  }
}

/// <summary>What <see cref="ExportFileWriter.WriteExport"/> did: the existing paths that blocked it, the reason it
/// stopped, how many files it wrote and whether the whole export was written.</summary>
internal sealed class ExportResult
{
  public List<string> Blocked { get; } = new();
  public string? Failure { get; set; }
  public int FileCount { get; set; }
  public bool Written { get; set; }
}
