/*
 * Labels for how a resource is shown: as an image, as text, or as raw bytes.
 */
namespace JallaNex.Decompiler.Service.Contract
{
    public static class ResourceRenderKinds
    {
        public const string Image = "image";
        public const string Text = "text";
        public const string Bytes = "bytes";
    }
}
