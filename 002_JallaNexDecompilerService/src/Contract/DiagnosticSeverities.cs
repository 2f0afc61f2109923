/*
 * Diagnostic levels in rising order: info, warning, error.
 */
namespace JallaNex.Decompiler.Service.Contract
{
    public static class DiagnosticSeverities
    {
        public const string Info = "info";
        public const string Warning = "warning";
        public const string Error = "error";
    }
}
