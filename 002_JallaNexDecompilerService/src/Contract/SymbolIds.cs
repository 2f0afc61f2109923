using System;
using System.Globalization;

namespace JallaNex.Decompiler.Service.Contract
{
	// Symbol id grammar:
	//	 s | <node id> | <symbol kind> | <key, hex>
	public static class SymbolIds
	{
		private const string Tag = "s|";

		/// <summary>
		/// The node id is embedded unescaped, so TryParse has to locate the kind and key from the
		/// right-hand end.
		/// </summary>
		public static string Make(string nodeId, string symbolKind, long key)
		{
			// A negative key is written as its two's-complement hex, e.g. -1 becomes
			// "FFFFFFFFFFFFFFFF", and long.TryParse with HexNumber reads it back as -1.
			return Tag + nodeId + Sep + symbolKind + Sep + key.ToString("X", System.Globalization.CultureInfo.InvariantCulture);
		}

		private const char Sep = '|';

		// Decompose a symbolId back into its node id + symbol kind + key. Returns false
		// for ids lacking the "s|" tag, empty node ids or kinds, or non-hex keys.
		public static bool TryParse(string id, out string nodeId, out string symbolKind, out long key)
		{
			nodeId = "";
			symbolKind = "";
			key = 0L;
			if (string.IsNullOrEmpty(id) || !id.StartsWith(Tag, StringComparison.Ordinal))
			{
				return false;
			}

			// Layout is "s|<nodeId>|<symbolKind>|<keyhex>" where <nodeId> may itself contain
			// separators — so find the LAST sep, then the NEXT-to-last; everything between
			// the tag and that one is the node id.
			int lastSep = id.LastIndexOf(Sep);
			// A last separator that belongs to the tag itself means there is no room for a node
			// id.
			if (lastSep <= Tag.Length)
			{
				return false;
			}
			int sepBeforeKind = id.LastIndexOf(Sep, lastSep - 1);
			if (sepBeforeKind < Tag.Length)
			{
				return false;
			}
			if (!long.TryParse(id.Substring(lastSep + 1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out key))
			{
				return false;
			}
			symbolKind = id.Substring(sepBeforeKind + 1, lastSep - sepBeforeKind - 1);
			nodeId = id.Substring(Tag.Length, sepBeforeKind - Tag.Length);
			// Outputs are assigned even on this false return, so callers must check the result
			// before using them.
			return nodeId.Length > 0 && symbolKind.Length > 0;
		}
	}
}
