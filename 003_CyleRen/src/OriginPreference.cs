/*
 * Reads and writes the application origin as a string value under a current-user registry key.
 * Load passes the stored string and whether a profile exists to Product.LaunchOrigin, and writes
 * the result back in one case. Any registry failure makes Load return the canonical origin
 * instead. Save rejects unsupported origins before writing.
 */
using System;
using System.IO;
using Microsoft.Win32;
namespace CyleRen {
static class OriginPreference {
  private const string Key = "Software\\CyleRen\\Preferences";
  private const string Name = "ApplicationOrigin";

  /// <summary>
  /// Only not-found errors mean there is no profile; other IO or access errors count as a profile
  /// being present.
  /// </summary>
  private static bool ExistingProfile() {
    try { File.GetAttributes(Product.Profile); return true; }
    catch (FileNotFoundException) { return false; }
    catch (DirectoryNotFoundException) { return false; }
    catch (IOException) { return true; }
    catch (UnauthorizedAccessException) { return true; }
    catch (System.Security.SecurityException) { return true; }
  }

  internal static string Load() {
    // An IO, access or security error while reading falls back to Product.CanonicalOrigin.
    try {
      string raw;
      using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Key)) {
        // A missing key or a value that is not a string gives null.
        raw = key == null ? null : key.GetValue(Name) as string;
      }
      string value = Product.LaunchOrigin(raw, ExistingProfile());
      // Writes back only when the stored value was unsupported and resolution picked the legacy
      // origin, so that choice sticks on later launches. A failed write still opens that origin.
      if (!Product.SupportedOrigin(raw) && value == Product.LegacyOrigin) {
        try { Save(value); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (System.Security.SecurityException) { }
      }
      return value;
    }
    catch (IOException) { return Product.CanonicalOrigin; }
    catch (UnauthorizedAccessException) { return Product.CanonicalOrigin; }
    catch (System.Security.SecurityException) { return Product.CanonicalOrigin; }
  }

  internal static void Save(string origin) {
    if (!Product.SupportedOrigin(origin))
      throw new ArgumentException("Unexpected application origin.", "origin");
    // CreateSubKey opens the key or creates it if it is absent.
    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Key))
      key.SetValue(Name, origin, RegistryValueKind.String);
  }
}
}
