/*
 * Labels that sort designer controls into visual, non-visual, line and menu natures.
 */
namespace JallaNex.Decompiler.Service.Contract
{
    /// <summary>Nature d'un contrôle du designer.</summary>
    public static class DesignerControlNatures
    {
        public const string Visual = "visual";

        /// <summary>
        /// This is the only hyphenated value in the set.
        /// </summary>
        public const string NonVisual = "non-visual";

        public const string Line = "line";

        public const string Menu = "menu";
    }
}
