/*
 * Labels for how compiled code is stored: native machine code, p-code, or unknown.
 */
namespace JallaNex.Decompiler.Service.Contract
{
    public static class CodeKinds
    {
        public const string Native = "native";
        public const string Pcode = "pcode";
        public const string Unknown = "unknown";
    }
}
