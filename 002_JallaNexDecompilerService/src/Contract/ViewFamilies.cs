/*
 * Names the two view families that ViewIds.FamilyOf sorts every known view into, in display order.
 */
using System.Collections.Generic;

namespace JallaNex.Decompiler.Service.Contract
{
	public static class ViewFamilies
	{
		public const string Code = "code";
		public const string Format = "format";

		public static IReadOnlyList<string> All { get; } = new string[] { Code, Format };	// fixed display order
	}
}
