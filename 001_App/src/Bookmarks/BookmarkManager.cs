using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using App.Icons;

namespace Bookmarks;

/// <summary>
/// Одна закладка. Ключ записи — «документ + узел + точка привязки».
/// Состояние — только включено/отключено.
/// </summary>
public sealed class Bookmark
{
    /// <summary>Путь декомпилируемого документа.</summary>
    public string DocumentPath { get; set; } = "";

    /// <summary>Идентификатор узла дерева.</summary>
    public string NodeId { get; set; } = "";

    /// <summary>Запомненная вкладка браузера.</summary>
    public string View { get; set; } = "";

    /// <summary>Режим привязки: <c>procedure</c> или <c>address</c>.</summary>
    public string Anchor { get; set; } = "procedure";

    /// <summary>Адрес привязки.</summary>
    public ulong Address { get; set; }

    /// <summary>Комментарий пользователя.</summary>
    public string Note { get; set; } = "";

    /// <summary>Включена ли закладка.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Имя, под которым закладка видна в списке.</summary>
    public string Label { get; set; } = "";

    /// <summary>Ключ записи; путь документа берётся без учёта регистра.</summary>
    public string Key
    {
        get => DocumentPath.ToUpperInvariant()
            + "\u0001" + NodeId + "\u0001" + Anchor + "\u0001" + Address.ToString("X", CultureInfo.InvariantCulture);
    }

    /// <summary>Как закладка привязана — для колонки списка.</summary>
    public string AnchorText
    {
        // Address anchors show at least eight hex digits, so 0x1A prints as 0x0000001A.
        get => Anchor == "address"
            ? "0x" + Address.ToString("X8", CultureInfo.InvariantCulture) : Localizer.Translate("bookmark.anchor.procedure");
    }
}

/// <summary>
/// Читает и пишет хранилище закладок.
/// </summary>
/// <remarks>
/// <para>Хранилище — обычный текст, по строке на закладку, поля через
/// табуляцию: <c>документ, узел, view, anchor, адрес, вкл (1/0), имя, комментарий</c>.
/// Табуляция, переводы строк и обратная косая черта внутри полей экранируются.</para>
/// <para>Пустые строки, строки, начинающиеся с <c>#</c>, и битые строки при чтении
/// отбрасываются.</para>
/// </remarks>
public sealed class BookmarkManager
{
    private readonly List<Bookmark> bookmarks = [];

    /// <summary>Хранилище строк.</summary>
    private readonly DocumentSource sink;

    /// <summary>Где фактически лежит хранилище закладок.</summary>
    public string StorePath
    {
        get => sink.Location;
    }

    /// <summary>Разделитель полей внутри одной записи.</summary>
    private const char SEPARATOR = '\t';

    /// <param name="path">Путь файла-хранилища.</param>
    public BookmarkManager(string path)
        : this(new FileLineStore(path))
    {
    }

    /// <param name="storedLines">Хранилище строк.</param>
    public BookmarkManager(DocumentSource storedLines)
    {
        // A null source falls back to a file store with an empty path.
        this.sink = storedLines ?? new FileLineStore("");
    }

    /// <summary>Путь хранилища в профиле пользователя.</summary>
    public static string DefaultStorePath
    {
        get => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "JallaNex", "bookmarks.txt");
    }

    /// <summary>Все загруженные закладки.</summary>
    public IReadOnlyList<Bookmark> All
    {
        get => bookmarks;
    }

    /// <summary>
    /// Закладки одного документа, отсортированные по имени, адресу и узлу.
    /// </summary>
    public IReadOnlyList<Bookmark> FindByDocument(string documentPath)
    {
        var result = new List<Bookmark>();
        foreach (var bookmark in bookmarks)
        {
            if (PathsEqual(bookmark.DocumentPath, documentPath))
            {
                result.Add(bookmark);
            }
        }
        // The order is Label (ordinal), then Address, then NodeId. Two bookmarks with equal labels
        // sort by address, and only equal addresses fall through to NodeId.
        result.Sort(static (left, right) =>
        {
            var compared = string.CompareOrdinal(left.Label, right.Label);
            return compared != 0 ? compared : left.Address.CompareTo(right.Address) == 0
                ? string.CompareOrdinal(left.NodeId, right.NodeId) : left.Address.CompareTo(right.Address);
        });
        return result;
    }

    /// <summary>
    /// Точное попадание по четырём полям.
    /// </summary>
    public Bookmark? Find(string documentPath, string nodeId, string anchor, ulong address)
    {
        foreach (var bookmark in bookmarks)
        {
            if (PathsEqual(bookmark.DocumentPath, documentPath) && bookmark.NodeId == nodeId
                && bookmark.Anchor == anchor && bookmark.Address == address)
            {
                return bookmark;
            }
        }
        return null;
    }

    /// <summary>
    /// Добавляет закладку или убирает уже существующую с теми же полями.
    /// </summary>
    /// <returns>Закладка после операции или <c>null</c>, если её убрали.</returns>
    public Bookmark? Toggle(Bookmark mark)
    {
        if (mark == null)
        {
            return null;
        }

        // The match ignores View, Note, Enabled and Label, so toggling a copy with a different
        // label still removes the stored bookmark and returns null.
        var sameBookmark = Find(mark.DocumentPath, mark.NodeId, mark.Anchor, mark.Address);
        if (sameBookmark != null)
        {
            bookmarks.Remove(sameBookmark);
            return null;
        }
        bookmarks.Add(mark);
        return mark;
    }

    /// <summary>Убирает закладку.</summary>
    public bool Remove(Bookmark mark)
    {
        if (mark == null)
        {
            return false;
        }
        // Removal is by reference equality, since Bookmark does not override Equals; a copy with
        // the same fields is not found.
        return bookmarks.Remove(mark);
    }

    /// <summary>
    /// Убирает все закладки одного документа.
    /// </summary>
    /// <returns>Сколько убрано.</returns>
    public int RemoveByDocument(string documentPath)
    {
        var count = bookmarks.Count;
        bookmarks.RemoveAll(mark => PathsEqual(mark.DocumentPath, documentPath));
        return count - bookmarks.Count;
    }

    /// <summary>
    /// Загружает набор. Битая строка и повтор уже загруженной закладки
    /// отбрасываются, остальной набор загружается.
    /// </summary>
    public void Load()
    {
        // The list is cleared before reading, so a reload replaces all edits that have not been
        // saved.
        bookmarks.Clear();
        foreach (var line in sink.GetEntries())
        {
            var record = Deserialize(line);
            // When duplicates appear, the first line wins. Later lines with the same path, node,
            // anchor and address are dropped.
            if (record != null && Find(record.DocumentPath, record.NodeId, record.Anchor, record.Address) == null)
            {
                bookmarks.Add(record);
            }
        }
    }

    /// <summary>Сохраняет набор целиком.</summary>
    public string? Save()
    {
        var lines = new List<string>(bookmarks.Count);
        foreach (var mark in bookmarks)
        {
            lines.Add(Serialize(mark));
        }
        // The whole set is rewritten each time. The return value is whatever the sink reports.
        return sink.ResolveEntries(lines);
    }

    /// <summary>Одна запись одной строкой.</summary>
    internal static string Serialize(Bookmark mark)
        => string.Join(SEPARATOR.ToString(),
            Escape(mark.DocumentPath), Escape(mark.NodeId), Escape(mark.View), mark.Anchor,
            mark.Address.ToString("X", CultureInfo.InvariantCulture),
            mark.Enabled ? "1" : "0", Escape(mark.Label), Escape(mark.Note));

    /// <summary>Разбор строки; битая строка — <c>null</c>, без броска.</summary>
    internal static Bookmark? Deserialize(string? line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return null;
        }
        // A line counts as a comment even when the # follows leading whitespace.
        if (line.TrimStart().StartsWith("#", StringComparison.Ordinal))
        {
            return null;
        }

        // Fields can be split on raw tabs because Escape turns every tab inside a field into \t.
        // Extra fields after the eighth are ignored.
        var fields = line.Split(SEPARATOR);
        if (fields.Length < 8)
        {
            return null;
        }
        // Hex digits are parsed without a 0x prefix, matching the "X" format that Serialize
        // writes.
        if (!ulong.TryParse(fields[4], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var address))
        {
            return null;
        }
        var anchor = fields[3];
        if (anchor != "address" && anchor != "procedure")
        {
            return null;
        }
        var documentPath = Unescape(fields[0]);
        var nodeId = Unescape(fields[1]);
        // Path and node are required. An empty View, Label or Note is accepted.
        if (documentPath.Length == 0 || nodeId.Length == 0)
        {
            return null;
        }
        return new Bookmark
        {
            DocumentPath = documentPath, NodeId = nodeId, View = Unescape(fields[2]),
            Anchor = anchor, Address = address,
            Enabled = fields[5] != "0", Label = Unescape(fields[6]), Note = Unescape(fields[7]),
        };
    }

    /// <summary>
    /// Переводит строку в вид, в котором она идёт на запись одной строкой,
    /// без табуляций и переводов строк.
    /// </summary>
    private static string Escape(string? s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return "";
        }
        var sb = new System.Text.StringBuilder(s.Length + 8);
        foreach (var c in s!)
        {
            switch (c)
            {
                case SEPARATOR:
                    sb.Append("\\t");
                    break;
                case '\r':
                    sb.Append("\\r");
                    break;
                case '\n':
                    sb.Append("\\n");
                    break;
                // The backslash must be doubled; otherwise a literal "\t" in a path would come
                // back as a tab.
                case '\\':
                    sb.Append("\\\\");
                    break;
                default:
                    sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }

    private static string Unescape(string? s)
    {
        if (string.IsNullOrEmpty(s) || s!.IndexOf('\\') < 0)
        {
            // The fast path returns the input unchanged when there is nothing to unescape.
            return s ?? "";
        }
        var sb = new System.Text.StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            // A lone backslash at the end is kept as is.
            if (s[i] != '\\' || i + 1 >= s.Length)
            {
                sb.Append(s[i]);
                continue;
            }
            i++;
            switch (s[i])
            {
                case 't':
                    sb.Append(SEPARATOR);
                    break;
                case 'r':
                    sb.Append('\r');
                    break;
                case 'n':
                    sb.Append('\n');
                    break;
                case '\\':
                    sb.Append('\\');
                    break;
                default:
                    // Unknown escapes keep both characters, so "\x" stays "\x" rather than losing
                    // the backslash.
                    sb.Append('\\').Append(s[i]);
                    break;
            }
        }
        return sb.ToString();
    }

    private static bool PathsEqual(string left, string right)
        => string.Equals(left ?? "", right ?? "", StringComparison.OrdinalIgnoreCase);
}
