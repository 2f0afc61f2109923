/*
 * Labels for one reference: a call, a plain occurrence, or a machine-level call.
 */
namespace JallaNex.Decompiler.Service.Contract
{
    public static class ReferenceKinds
    {
        public const string Call = "call";
        public const string Occurrence = "occurrence";
        public const string MachineCall = "machine-call";
    }
}
