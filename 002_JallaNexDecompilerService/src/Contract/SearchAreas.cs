/*
 * Names the two areas a search can cover; All lists designers before code.
 */
using System.Collections.Generic;

namespace JallaNex.Decompiler.Service.Contract
{
	public static class SearchAreas
	{
		public const string Code = "code";			// method source text
		public const string Designer = "designer";	// form designers

		public static IReadOnlyList<string> All { get; } = new[] { Designer, Code };
	}
}
