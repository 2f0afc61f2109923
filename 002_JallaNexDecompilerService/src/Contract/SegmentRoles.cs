/*
 * Roles that tag segments of rendered output. They cover source tokens such as keywords, strings,
 * numbers and comments, as well as machine-level roles such as addresses and registers.
 */
namespace JallaNex.Decompiler.Service.Contract
{
    public static class SegmentRoles
    {
        public const string Plain = "plain";
        public const string Keyword = "keyword";
        public const string Type = "type";
        public const string Symbol = "symbol";
        public const string Identifier = "identifier";
        public const string String = "string";
        public const string Number = "number";
        public const string Comment = "comment";
        public const string Operator = "operator";
        public const string Address = "address";
        public const string Register = "register";
        public const string Property = "property";
        /// <summary>
        /// Unlike the other roles, this one names no token or syntax kind.
        /// </summary>
        public const string Paywall = "paywall";
    }
}
