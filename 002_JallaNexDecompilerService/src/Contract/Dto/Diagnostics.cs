/*
 * One diagnostic is a severity, a code and a message, all strings that default to empty.
 */
namespace JallaNex.Decompiler.Service.Contract.Dto
{
	public sealed class DiagnosticDto
	{
		public string Severity { get; set; } = "";	// DiagnosticSeverities
		public string Code { get; set; } = "";		// DiagnosticCodes
		public string Message { get; set; } = "";
	}
}
