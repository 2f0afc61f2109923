namespace JallaNex.Decompiler.Service.Contract
{
    /// <summary>
    /// Formats d'image reconnus. <see cref="Unknown"/> décrit un binaire dont l'en-tête ne se lit pas.
    /// </summary>
    public static class ImageFormats
    {
        /// <summary>
        /// Unknown covers a header that cannot be read; every other value names a recognised
        /// format, in lower case.
        /// </summary>
        public const string Unknown = "unknown";
        public const string Ico = "ico";
        public const string Cur = "cur";
        public const string Bmp = "bmp";
        public const string Png = "png";
        public const string Jpeg = "jpeg";
        public const string Gif = "gif";
        public const string Wmf = "wmf";
        public const string Emf = "emf";
    }
}
