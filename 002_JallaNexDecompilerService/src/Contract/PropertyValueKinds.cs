/*
 * Labels that type a property value: text, integer, boolean, color, single-precision number,
 * geometry, or opaque.
 */
namespace JallaNex.Decompiler.Service.Contract
{
    public static class PropertyValueKinds
    {
        public const string Text = "text";
        public const string Integer = "integer";
        public const string Boolean = "boolean";
        public const string Color = "color";
        public const string Single = "single";
        public const string Geometry = "geometry";
        public const string Opaque = "opaque";
    }
}
