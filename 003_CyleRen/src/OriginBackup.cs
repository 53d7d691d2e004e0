/*
 * Checks that a downloaded file holds an encrypted backup envelope in JSON and computes the file's
 * SHA-256 digest. CheckFile checks the size, reads the whole file and decodes it as strict UTF-8.
 * It then hands the text to IsEnvelope, which parses the JSON and requires exactly nine fields:
 * fixed strings and numbers, a GUID, and canonical Base64 values with fixed byte lengths. Tests
 * builds a valid envelope, checks that it passes and that several altered copies fail, and throws
 * on any mismatch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
namespace CyleRen {
static class OriginBackup {
  /// <summary>
  /// Decodes the value and requires that re-encoding gives back the same text, so whitespace and
  /// non-canonical padding fail; a 16-byte salt must be exactly 24 characters.
  /// </summary>
  private static bool CanonicalBase64(object value, int min, int max) {
    string text = value as string;
    if (text == null || text.Length > 16777216) return false;
    byte[] bytes;
    try { bytes = Convert.FromBase64String(text); }
    catch (FormatException) { return false; }
    return bytes.Length >= min && bytes.Length <= max &&
      string.Equals(text, Convert.ToBase64String(bytes), StringComparison.Ordinal);
  }

  internal static bool IsEnvelope(string json) {
    if (string.IsNullOrEmpty(json) || json.Length > 16777216) return false;
    try {
      JavaScriptSerializer serializer = new JavaScriptSerializer {
        MaxJsonLength = 16777216, RecursionLimit = 4
      };
      Dictionary<string, object> root = serializer.DeserializeObject(json) as Dictionary<string, object>;
      Guid vault;
      // Each key is read by indexer, so a missing key throws KeyNotFoundException, which the catch
      // below turns into false, and the count of nine rejects extra keys. Equals compares boxed
      // values, so each number must deserialize to the same type as its literal.
      return root != null && root.Count == 9 && json.TrimEnd().EndsWith("}", StringComparison.Ordinal) &&
        Equals(root["format"], "financial-compass-encrypted") && Equals(root["version"], 1) &&
        Guid.TryParseExact(root["vaultId"] as string, "D", out vault) &&
        Equals(root["cipher"], "AES-256-GCM") && Equals(root["kdf"], "PBKDF2-SHA256") &&
        Equals(root["iterations"], 600000) && CanonicalBase64(root["salt"], 16, 16) &&
        CanonicalBase64(root["iv"], 12, 12) && CanonicalBase64(root["ciphertext"], 17, 16777216);
    } catch (ArgumentException) { return false; }
    catch (InvalidOperationException) { return false; }
    catch (KeyNotFoundException) { return false; }
  }

  internal static bool CheckFile(string path, long downloaded, out string digest) {
    digest = null;
    if (downloaded <= 0 || downloaded > Product.MaxDownloadBytes) return false;
    try {
      // Rejects reparse points, so the path is not followed to another target.
      if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return false;
      using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
        // The file must be exactly as long as the byte count the download reported.
        if (file.Length != downloaded) return false;
        byte[] bytes = new byte[(int)downloaded];
        int offset = 0;
        while (offset < bytes.Length) {
          int read = file.Read(bytes, offset, bytes.Length - offset);
          // A zero read before the buffer is full means the file shrank, which fails the check.
          if (read == 0) return false;
          offset += read;
        }
        // ReadByte must return -1 after the expected length, so a file that grew also fails. The
        // throwing UTF-8 decoder raises an ArgumentException subclass on invalid bytes, and the
        // catch below turns it into false.
        if (file.ReadByte() != -1 || !IsEnvelope(new UTF8Encoding(false, true).GetString(bytes))) return false;
        // The digest is the 32-byte hash in Base64, which is 44 characters.
        using (SHA256 sha = SHA256.Create()) digest = Convert.ToBase64String(sha.ComputeHash(bytes));
        return true;
      }
    } catch (IOException) { return false; }
    catch (ArgumentException) { return false; }
    catch (UnauthorizedAccessException) { return false; }
    catch (System.Security.SecurityException) { return false; }
  }

  internal static void Tests() {
    string good = new JavaScriptSerializer().Serialize(new {
      format = "financial-compass-encrypted", version = 1, vaultId = Guid.NewGuid().ToString("D"),
      cipher = "AES-256-GCM", kdf = "PBKDF2-SHA256", iterations = 600000,
      salt = Convert.ToBase64String(new byte[16]), iv = Convert.ToBase64String(new byte[12]),
      ciphertext = Convert.ToBase64String(new byte[17])
    });
    // The altered copies cover a wrong iteration count, a wrong format name, a missing final
    // brace, an object with unrelated fields, and ciphertext "AAAA", which decodes to 3 bytes and
    // so is below the 17-byte minimum.
    if (!IsEnvelope(good) || IsEnvelope(good.Replace("600000", "1")) ||
        IsEnvelope(good.Replace("financial-compass-encrypted", "other")) ||
        IsEnvelope(good.Substring(0, good.Length - 1)) || IsEnvelope("{\"plain\":[]}") ||
        IsEnvelope(good.Replace(Convert.ToBase64String(new byte[17]), "AAAA")))
      throw new Exception("Encrypted migration envelope validation failed.");
  }
}
}
