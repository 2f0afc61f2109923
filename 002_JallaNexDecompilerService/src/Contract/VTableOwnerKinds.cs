/*
 * Labels for a vtable slot's owner: none, the object itself, or inherited.
 */
namespace JallaNex.Decompiler.Service.Contract
{
    public static class VTableOwnerKinds
    {
        public const string None = "";
        public const string Own = "own";
        public const string Inherited = "inherited";
    }
}
