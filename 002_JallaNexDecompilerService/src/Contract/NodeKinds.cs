namespace JallaNex.Decompiler.Service.Contract
{
	public static class NodeKinds
	{
		public const string Project = "project";
		public const string Folder = "folder";
		public const string Form = "form";
		public const string ClassModule = "class";
		public const string Module = "module";
		public const string UserControl = "usercontrol";
		public const string Method = "method";
		/// <summary>
		/// The wire value "control" differs from the constant's name; clients match on the string,
		/// not the name.
		/// </summary>
		public const string EventSource = "control";		// one per control on a form
		public const string ImplementedInterface = "interface";	// one per implemented interface
		public const string Event = "event";				// one per event in a source interface
		public const string MemberAccessors = "member-accessors";	// grouping folder for an object's accessors
		public const string MemberAccessor = "member-accessor";
		public const string UnattributedProcedures = "unattributed-procedures";	// grouping folder for code with no owner
		public const string ResourceFolder = "resources";	// project-root Resources folder
		public const string Resource = "resource";

		/// <summary>
		/// Events count as procedures, so they are treated like methods wherever this check is
		/// used.
		/// </summary>
		public static bool IsProcedure(string kind)
		{
			return kind == Method || kind == Event;
		}

		public static bool IsMemberGroup(string kind)
		{
			return kind == EventSource || kind == ImplementedInterface;
		}

		/// <summary>
		/// "format" and "structure" match ViewFamilies.Format and ViewIds.Structure as strings, but
		/// they are node kinds, a separate namespace.
		/// </summary>
		public const string FormatFolder = "format"; // project-root Format folder
		public const string Structure = "structure";
		public const string StructureField = "structure-field"; // one field inside a Structure
		public const string StructureTable = "structure-table";
		/// <summary>
		/// StructureTable is recognised here, but NodeIds has no tag for it.
		/// </summary>
		public static bool IsFormat(string kind)
		{
			return kind == FormatFolder || kind == Structure || kind == StructureField || kind == StructureTable;
		}
	}
}
