/*
 * String labels for the kinds of member the object browser lists, including VB's three property
 * accessors kept as separate kinds.
 */
namespace JallaNex.Decompiler.Service.Contract
{
    /// <summary>Genres de membres du navigateur d'objets.</summary>
    public static class BrowsableMemberKinds
    {
        public const string Method = "method";

        public const string PropertyGet = "property-get";

        /// <summary>
        /// Let and Set stay distinct: in VB, Let assigns a value and Set assigns an object
        /// reference.
        /// </summary>
        public const string PropertyLet = "property-let";

        public const string PropertySet = "property-set";

        public const string Event = "event";

        public const string Constant = "constant";

        public const string EnumMember = "enum-member";

        public const string Variable = "variable";
    }
}
