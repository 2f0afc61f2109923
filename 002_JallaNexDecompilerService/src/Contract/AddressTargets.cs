/*
 * String labels that classify an address target: inside a method, outside every method, or with no
 * mapping at all.
 */
namespace JallaNex.Decompiler.Service.Contract
{
    public static class AddressTargets
    {
        public const string Method = "method";

        /// <summary>
        /// The value "outside-methods" differs from the diagnostic code "address_outside_methods".
        /// </summary>
        public const string Outside = "outside-methods";

        public const string Unmapped = "unmapped";
    }
}
