/*
 * Names every document view and maps each to its family. Source, disassembly, pcode and IR are
 * code views; designer, project and structure are format views.
 */
using System.Collections.Generic;

namespace JallaNex.Decompiler.Service.Contract
{
	public static class ViewIds
	{
		public const string Source = "source";
		public const string Disassembly = "disassembly";
		public const string Pcode = "pcode";
		public const string Ir = "ir";
		public const string Designer = "designer";
		public const string Project = "project";
		public const string Structure = "structure";

		public static string FamilyOf(string viewId)
		{
			switch (viewId)
			{
				case Source:
				case Disassembly:
				case Pcode:
				case Ir:
					return ViewFamilies.Code;

				case Designer:
				case Project:
				case Structure:
					return ViewFamilies.Format;

				// A null or unknown id gets an empty family rather than an exception.
				default:
					return "";
			}
		}

		public static IReadOnlyList<string> All { get; } = new string[] { Source, Disassembly, Pcode, Ir, Designer, Project, Structure };	// fixed display order
	}
}
