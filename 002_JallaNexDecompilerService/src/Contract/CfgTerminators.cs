namespace JallaNex.Decompiler.Service.Contract
{
    /// <summary>
    /// Terminateur d'un bloc ; <see cref="Unknown"/> quand il n'est pas connu.
    /// </summary>
    public static class CfgTerminators
    {
        /// <summary>
        /// Lower-case wire values; callers should compare against these constants.
        /// </summary>
        public const string Return = "return";

        public const string Jump = "jump";

        public const string Branch = "branch";

        public const string Unknown = "unknown";
    }
}
