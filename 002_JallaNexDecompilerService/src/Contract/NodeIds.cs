/*
 * Builds and parses the string ids that name nodes in the document tree. Each id is a short tag
 * and a '|' separator, followed by one or two escaped fields. Method, event-source and interface
 * ids add an address in upper-case hex. The resource and format folders are bare tags, and the
 * root is the literal "root". Parse reverses every builder: it splits on '|', checks the tag and
 * field count, and returns default(ParsedNodeId) for anything else. Escaping turns '%' into %25
 * and '|' into %7C, so a '|' inside a name cannot add a field.
 */
using System;
using System.Globalization;
using System.Text;

namespace JallaNex.Decompiler.Service.Contract
{
	public static class NodeIds
	{
		public const string Root = "root";

		/// <summary>
		/// Escape keeps this character out of every field, so Split yields exactly the part count
		/// each tag expects.
		/// </summary>
		private const char Sep = '|';
		/// <summary>
		/// Tags are compared whole after the split, so "f", "fs" and "F" never collide.
		/// </summary>
		private const string FolderTag = "f";
		private const string ObjectTag = "o";
		private const string MethodTag = "m";
		private const string AccessorsTag = "a";
		private const string UnattributedTag = "u";
		private const string EventSourceTag = "c";
		private const string InterfaceTag = "i";
		private const string ResourceFolderTag = "R";
		private const string ResourceTag = "rs";
		private const string FormatFolderTag = "F";
		private const string StructureTag = "fs";
		private const string FieldTag = "ff";

		public static string Folder(string title)
		{
			return FolderTag + Sep + Escape(title);
		}

		public static string Object(string objectName)
		{
			return ObjectTag + Sep + Escape(objectName);
		}

		public static string Method(string objectName, ulong address)
		{
			// For object "Form1" at address 0x401A2C the id is m|Form1|401A2C. The "X" format
			// gives no prefix and no leading zeros.
			return MethodTag + Sep + Escape(objectName) + Sep + address.ToString("X", CultureInfo.InvariantCulture);
		}

		public static string MemberAccessors(string objectName)
		{
			return AccessorsTag + Sep + Escape(objectName);
		}

		public static string Unattributed(string objectName)
		{
			return UnattributedTag + Sep + Escape(objectName);
		}

		public static string EventSource(string objectName, uint descriptorVa)
		{
			// The uint descriptor comes back from Parse widened to ulong, in the same constructor
			// position the method address uses.
			return EventSourceTag + Sep + Escape(objectName) + Sep + descriptorVa.ToString("X", CultureInfo.InvariantCulture);
		}

		public static string ImplementedInterface(string objectName, uint descriptorVa)
		{
			return InterfaceTag + Sep + Escape(objectName) + Sep + descriptorVa.ToString("X", CultureInfo.InvariantCulture);
		}

		public static string Resources()
		{
			return ResourceFolderTag;
		}

		public static string Resource(string key)
		{
			// A null key is treated as empty, giving "rs|" with an empty field.
			return ResourceTag + Sep + Escape(key ?? "");
		}

		public static string Structures()
		{
			return FormatFolderTag;
		}

		public static string Structure(string regionKey)
		{
			return StructureTag + Sep + Escape(regionKey ?? "");
		}

		public static string StructureField(string regionKey, string fieldName)
		{
			return FieldTag + Sep + Escape(regionKey ?? "") + Sep + Escape(fieldName ?? "");
		}

		// Returns default(ParsedNodeId) for any malformed id.
		public static ParsedNodeId Parse(string id)
		{
			// Null and empty ids count as the root too, so a request with no node id addresses the
			// top of the tree.
			if (string.IsNullOrEmpty(id) || id == Root)
			{
				return new ParsedNodeId(NodeIdKind.Root, null, null, 0UL, null, null, null);
			}
			// These bare tags contain no separator and have no case in the switch below, so they
			// must be matched here.
			if (id == ResourceFolderTag)
			{
				return new ParsedNodeId(NodeIdKind.ResourceFolder, null, null, 0UL, null, null, null);
			}
			if (id == FormatFolderTag)
			{
				return new ParsedNodeId(NodeIdKind.FormatFolder, null, null, 0UL, null, null, null);
			}

			// Split keeps empty fields. So "o|" gives two parts and parses as an object with an
			// empty name, while "o" alone gives one part and falls through to default.
			string[] parts = id.Split(Sep);
			switch (parts[0])
			{
				case FolderTag:
					if (parts.Length == 2)
					{
						return new ParsedNodeId(NodeIdKind.Folder, Unescape(parts[1]), null, 0UL, null, null, null);
					}
					break;

				case ObjectTag:
					if (parts.Length == 2)
					{
						return new ParsedNodeId(NodeIdKind.Object, null, Unescape(parts[1]), 0UL, null, null, null);
					}
					break;

				case AccessorsTag:
					if (parts.Length == 2)
					{
						return new ParsedNodeId(NodeIdKind.MemberAccessors, null, Unescape(parts[1]), 0UL, null, null, null);
					}
					break;

				case UnattributedTag:
					if (parts.Length == 2)
					{
						return new ParsedNodeId(NodeIdKind.Unattributed, null, Unescape(parts[1]), 0UL, null, null, null);
					}
					break;

				case MethodTag:
					if (parts.Length == 3)
					{
						ulong address;
						// The hex field must carry no prefix. "0x401000", or a value beyond ulong
						// range, fails and returns default, just as a wrong part count does.
						if (!ulong.TryParse(parts[2], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out address))
						{
							return default(ParsedNodeId);
						}
						return new ParsedNodeId(NodeIdKind.Method, null, Unescape(parts[1]), address, null, null, null);
					}
					break;

				case EventSourceTag:
					if (parts.Length == 3)
					{
						ulong va;
						if (!ulong.TryParse(parts[2], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out va))
						{
							return default(ParsedNodeId);
						}
						return new ParsedNodeId(NodeIdKind.EventSource, null, Unescape(parts[1]), va, null, null, null);
					}
					break;

				case InterfaceTag:
					if (parts.Length == 3)
					{
						ulong va;
						if (!ulong.TryParse(parts[2], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out va))
						{
							return default(ParsedNodeId);
						}
						return new ParsedNodeId(NodeIdKind.ImplementedInterface, null, Unescape(parts[1]), va, null, null, null);
					}
					break;

				case ResourceTag:
					if (parts.Length == 2)
					{
						return new ParsedNodeId(NodeIdKind.Resource, null, null, 0UL, Unescape(parts[1]), null, null);
					}
					break;

				case StructureTag:
					if (parts.Length == 2)
					{
						return new ParsedNodeId(NodeIdKind.Structure, null, null, 0UL, null, Unescape(parts[1]), null);
					}
					break;

				case FieldTag:
					if (parts.Length == 3)
					{
						// Region key and field name each have their own escaped field, so a '|' in
						// either still yields exactly three parts.
						return new ParsedNodeId(NodeIdKind.StructureField, null, null, 0UL, null, Unescape(parts[1]), Unescape(parts[2]));
					}
					break;
			}
			return default(ParsedNodeId);
		}

		private static string Escape(string s)
		{
			if (string.IsNullOrEmpty(s))
			{
				return string.Empty;
			}
			// A string with neither special character is returned as it is, with no builder
			// allocated.
			if (s.IndexOf('%') < 0 && s.IndexOf('|') < 0)
			{
				return s;
			}

			// Eight spare characters cover four escapes, since each adds two; beyond that the
			// builder grows.
			StringBuilder sb = new StringBuilder(s.Length + 8);
			foreach (char c in s)
			{
				switch (c)
				{
					case '%':
						sb.Append("%25");
						break;
					case '|':
						sb.Append("%7C");
						break;
					default:
						sb.Append(c);
						break;
				}
			}
			return sb.ToString();
		}

		private static string Unescape(string s)
		{
			// Without a '%' nothing can be escaped, so the input is returned unchanged, null
			// included.
			if (string.IsNullOrEmpty(s) || s.IndexOf('%') < 0)
			{
				return s;
			}

			StringBuilder sb = new StringBuilder(s.Length);
			for (int i = 0; i < s.Length; i++)
			{
				// A '%' is decoded only when 25, 7C or 7c follows it; any other '%' is copied
				// literally. So "a%7cb" becomes "a|b" while "a%41" stays as it is.
				if (s[i] == '%' && i + 2 < s.Length &&
				    ((s[i + 1] == '2' && s[i + 2] == '5') ||
				     (s[i + 1] == '7' && (s[i + 2] == 'C' || s[i + 2] == 'c'))))
				{
					sb.Append(s[i + 1] == '2' ? '%' : '|');
					// Together with the loop's own increment this moves three characters, past the
					// whole escape.
					i += 2;
					continue;
				}
				sb.Append(s[i]);
			}
			return sb.ToString();
		}
	}
}
