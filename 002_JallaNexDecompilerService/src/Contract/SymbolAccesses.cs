/*
 * Access levels a symbol may carry: VB's private, public and friend, plus unknown.
 */
namespace JallaNex.Decompiler.Service.Contract
{
    public static class SymbolAccesses
    {
        public const string Unknown = "unknown";
        public const string Private = "private";
        public const string Public = "public";
        public const string Friend = "friend";
    }
}
