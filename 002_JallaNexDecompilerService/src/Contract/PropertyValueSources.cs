/*
 * Labels that tell where a property value came from. ElidedByDependence uses the short value
 * "elided".
 */
namespace JallaNex.Decompiler.Service.Contract
{
    public static class PropertyValueSources
    {
        public const string Binary = "binary";
        public const string ClassDefault = "class-default";
        public const string Unknown = "unknown";
        public const string ElidedByDependence = "elided";
    }
}
