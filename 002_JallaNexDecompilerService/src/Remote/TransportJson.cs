/*
 * Provides the JSON and gzip helpers used on the remote transport. Create builds serializer
 * options that can drop properties a reader would rebuild anyway, and can replace property names
 * with short tokens, through resolver modifiers applied to each object contract; the shared
 * Options use omission only. Serialize and Deserialize apply those options to UTF-8 bytes, while
 * Gzip and Gunzip compress those bytes and decompress them within a bound.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace JallaNex.Decompiler.Service.Remote
{
    public static class TransportJson
    {
        public const string RequestEncoding = "gzip";
        public const int CompressRequestsAbove = 4096;

        public static JsonSerializerOptions Create(bool omitDefaults, bool shortNames)
        {
            JsonSerializerOptions options = new JsonSerializerOptions
            {
                WriteIndented = false,
                PropertyNameCaseInsensitive = false,
                IncludeFields = false,
            };
            // Without either flag the default resolver is kept; modifiers run in the order added,
            // and neither depends on the other's changes.
            if (omitDefaults || shortNames)
            {
                DefaultJsonTypeInfoResolver resolver = new DefaultJsonTypeInfoResolver();
                if (omitDefaults) resolver.Modifiers.Add(OmitReconstructible);
                if (shortNames) resolver.Modifiers.Add(Shorten);
                options.TypeInfoResolver = resolver;
            }

            return options;
        }

        // skips every property whose value equals the one a freshly constructed instance holds,
        // so the reader reconstructs it to an identical value
        private static void OmitReconstructible(JsonTypeInfo info)
        {
            // Collections, dictionaries and primitives have no properties to skip.
            if (info.Kind != JsonTypeInfoKind.Object) return;
            object reference;
            // Types without a usable parameterless constructor get no omission, so all of their
            // properties are written.
            try { reference = Activator.CreateInstance(info.Type); }
            catch { return; }
            if (reference == null) return;

            foreach (JsonPropertyInfo property in info.Properties)
            {
                object reconstructible;
                if (property.Get == null) continue;
                try { reconstructible = property.Get(reference); }
                catch { continue; }

                // The default is read once per contract, and each write compares against it; for
                // example, an int that is 0 on a new instance is left out whenever it is 0.
                property.ShouldSerialize = (_, value) => !Reconstructible(value, reconstructible);
            }
        }

        private static bool Reconstructible(object? value, object? reconstructed)
        {
            if (value == null) return reconstructed == null;
            if (reconstructed == null) return false;
            if (value is string left && reconstructed is string right) return string.Equals(left, right, StringComparison.Ordinal);
            // Arrays count as matching only when both are empty, so a non-empty array is always
            // written.
            if (value is Array array && reconstructed is Array empty) return array.Length == 0 && empty.Length == 0;

            // Other reference types, such as lists or nested DTOs, are never omitted, even when
            // they equal the default.
            return value.GetType() == reconstructed.GetType() && value.GetType().IsValueType && value.Equals(reconstructed);
        }

        // short property names, handed out in ordinal order of the original names
        private static void Shorten(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object) return;
            List<JsonPropertyInfo> properties = new List<JsonPropertyInfo>(info.Properties);
            // The names sorted here are the JSON names already chosen. Both ends must use this
            // option on identical types, since adding a property shifts the token of every name
            // that sorts after it.
            properties.Sort(delegate (JsonPropertyInfo a, JsonPropertyInfo b) { return string.CompareOrdinal(a.Name, b.Name); });

            for (int i = 0; i < properties.Count; i++) properties[i].Name = Token(i);
        }

        private static string Token(int index)
        {
            StringBuilder text = new StringBuilder(3);
            int value = index;
            // Bijective base 26, built right to left: 0 gives "a" and 25 gives "z". For 26, 26 %
            // 26 yields 'a', then 26/26-1 = 0 adds another 'a', giving "aa"; 27 gives "ab".
            do { text.Insert(0, (char) ('a' + value % 26)); value = value / 26 - 1; }
            while (value >= 0);

            return text.ToString();
        }

        public static readonly JsonSerializerOptions Options = Create(true, false);

        public static byte[] Serialize<T>(T value)
        {
            return JsonSerializer.SerializeToUtf8Bytes(value, Options);
        }

        public static T? Deserialize<T>(byte[] utf8) where T : class
        {
            // Only malformed JSON maps to null, which callers cannot tell apart from a literal
            // null payload; other exceptions still propagate.
            try { return JsonSerializer.Deserialize<T>(utf8, Options); }
            catch (JsonException) { return null; }
        }

        public static byte[] Gzip(byte[] raw)
        {
            using (MemoryStream destination = new MemoryStream())
            {
                // leaveOpen keeps the memory stream usable after the gzip stream is disposed, and
                // that disposal writes the gzip trailer, so ToArray must come after this block.
                using (GZipStream gzip = new GZipStream(destination, CompressionLevel.Optimal, leaveOpen: true))
                {
                    gzip.Write(raw, 0, raw.Length);
                }

                return destination.ToArray();
            }
        }

        // bounded against the decompression bomb a crafted request could otherwise carry
        public static byte[] Gunzip(Stream compressed, int maxBytes)
        {
            using (GZipStream gzip = new GZipStream(compressed, CompressionMode.Decompress, leaveOpen: true))
            using (MemoryStream raw = new MemoryStream())
            {
                byte[] chunk = new byte[81920];
                int read;
                long total = 0;
                while ((read = gzip.Read(chunk, 0, chunk.Length)) > 0)
                {
                    total += read;
                    // The limit is checked before the chunk is stored, so no more than maxBytes
                    // are ever buffered; a limit of zero or less disables the check.
                    if (maxBytes > 0 && total > maxBytes) throw new InvalidOperationException("Charge utile décompressée hors borne (" + maxBytes + " octets).");
                    raw.Write(chunk, 0, read);
                }

                return raw.ToArray();
            }
        }
    }
}
