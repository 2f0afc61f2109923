/*
 * Scopes for symbol queries: the whole document, one object, or one procedure.
 */
namespace JallaNex.Decompiler.Service.Contract
{
    public static class SymbolScopes
    {
        public const string Document = "document";
        public const string Object = "object";
        public const string Procedure = "procedure";
    }
}
