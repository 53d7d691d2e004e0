/*
 * Loads a JSON template embedded in the assembly and checks it byte for byte before it is used.
 * Read caps the stream at ByteLength, then requires exactly that length and that Product.Hash of
 * the bytes equal the Sha256 constant. Tests builds on Read: it decodes the bytes as strict UTF-8
 * and asserts the template's exact shape, which is four top-level keys, a catalog with two groups
 * and three articles, and article types limited to expense or income.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;

namespace CyleRen {
    internal static class CatalogTemplate {
        internal const string FileName = "finkompas-categories-template.json";
        internal const string Sha256 = "03d129eeebb0f9960fee2d9fc9a285c9b9497c89e785d2295fb00587021e5455";
        internal const int ByteLength = 920;
        internal static byte[] Read() {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("catalog-template.json")) {
                if (stream == null) throw new InvalidDataException("Missing bundled template.");
                using (MemoryStream buffer = new MemoryStream()) {
                    byte[] chunk = new byte[1024];
                    int count;
                    while ((count = stream.Read(chunk, 0, chunk.Length)) > 0) {
                        // Checked before writing, so a stream longer than ByteLength fails on the
                        // chunk that crosses the limit; with a 1024-byte chunk, a single read of
                        // 921 bytes already throws.
                        if (buffer.Length + count > ByteLength) throw new InvalidDataException("Invalid bundled template size.");
                        buffer.Write(chunk, 0, count);
                    }
                    byte[] bytes = buffer.ToArray();
                    // Rewinds the buffer because the writes leave Position at the end, and hashing
                    // from there would see no bytes.
                    buffer.Position = 0;
                    // The length test catches a short resource, which the loop alone lets through.
                    if (bytes.Length != ByteLength || Product.Hash(buffer) != Sha256) {
                        throw new InvalidDataException("Invalid bundled template hash.");
                    }
                    return bytes;
                }
            }
        }
        internal static void Tests() {
            byte[] bytes = Read();
            // The second argument makes malformed UTF-8 throw instead of being silently replaced.
            string json = new UTF8Encoding(false, true).GetString(bytes);
            Dictionary<string, object> root = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
            // An extra or missing top-level key fails, and the text must also end with a newline.
            if (root == null || root.Count != 4 || !root.ContainsKey("format") || !root.ContainsKey("schemaVersion") || !root.ContainsKey("catalog")
                || !root.ContainsKey("_instructions") || !json.EndsWith("\n", StringComparison.Ordinal)) {
                throw new InvalidDataException("Unexpected template structure.");
            }
            Dictionary<string, object> catalog = root["catalog"] as Dictionary<string, object>;
            if (catalog == null || catalog.Count != 2 || !catalog.ContainsKey("groups") || !catalog.ContainsKey("articles")) {
                throw new InvalidDataException("Template must contain only generic catalog examples.");
            }
            object[] groups = catalog["groups"] as object[];
            object[] articles = catalog["articles"] as object[];
            // Any occurrence of the text "both" anywhere in the JSON is also rejected, not only
            // within article types.
            if (groups == null || groups.Length != 2 || articles == null || articles.Length != 3 || json.Contains("both")) {
                throw new InvalidDataException("Unexpected generic article examples.");
            }
            foreach (object item in articles) {
                Dictionary<string, object> entry = item as Dictionary<string, object>;
                if (entry == null || !entry.ContainsKey("type") || ((string)entry["type"] != "expense" && (string)entry["type"] != "income")) {
                    throw new InvalidDataException("Only expense/income article types are permitted in the template.");
                }
            }
        }
    }
}
