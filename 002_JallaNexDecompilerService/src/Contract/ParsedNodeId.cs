/*
 * An immutable parsed node identifier: kind, folder, object name and address are always supplied,
 * while resource, structure and field are optional and stay null unless they are passed to the
 * constructor.
 */
namespace JallaNex.Decompiler.Service.Contract
{
    public readonly struct ParsedNodeId
    {
        public ParsedNodeId(NodeIdKind kind, string folder, string objectName, ulong address,
                            string? resource = null, string? structure = null, string? field = null)
        {
            Kind = kind;
            Folder = folder;
            ObjectName = objectName;
            Address = address;
            Resource = resource;
            Structure = structure;
            Field = field;
        }

        public NodeIdKind Kind { get; }
        public string Folder { get; }
        public string ObjectName { get; }
        public ulong Address { get; }
        public string? Resource { get; }
        public string? Structure { get; }
        public string? Field { get; }
    }
}
