namespace JallaNex.Decompiler.Service.Contract
{
    /// <summary>
    /// Nature d'un arc : <see cref="Unconditional"/> pour un saut direct ;
    /// <see cref="True"/>/<see cref="False"/> pour les branches d'un saut conditionnel.
    /// </summary>
    public static class CfgEdgeKinds
    {
        public const string Unconditional = "unconditional";

        /// <summary>
        /// These values are the strings "true" and "false", not booleans.
        /// </summary>
        public const string True = "true";

        public const string False = "false";
    }
}
