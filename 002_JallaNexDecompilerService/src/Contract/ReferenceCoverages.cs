/*
 * Labels stating what a set of references covers: direct calls, the owning procedure, the
 * declaring object, the whole document, or rendered call sites.
 */
namespace JallaNex.Decompiler.Service.Contract
{
    public static class ReferenceCoverages
    {
        public const string DirectCalls = "direct-calls";
        public const string OwnerProcedure = "owner-procedure";
        public const string DeclaringObject = "declaring-object";
        public const string WholeDocument = "whole-document";
        public const string RenderedCallSites = "rendered-call-sites";
    }
}
