/*
 * Decides what an embedded WebView2 window may do. It picks the starting origin, decides which
 * URLs may load in the window, and decides which user-initiated requests may leave it: a public
 * card link, a settings view or a catalog template. It also decides which blob downloads may be
 * saved. Each request and download predicate first requires one of the two supported origins.
 * Achievement images are read with hard size limits and parsed chunk by chunk. Bundle files are
 * checked against a fixed name list and hashed with SHA-256. PolicyTests runs built-in accept and
 * refuse tables and throws on the first mismatch.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
namespace CyleRen {
 /// <summary>
 /// Stateless: every member is a constant, a computed path or a pure check, apart from the file
 /// reads. Callers can use it from any thread without setup.
 /// </summary>
 internal static class Product {
  /// <summary>
  /// UpdateOrigin is tied to LegacyOrigin, so update traffic stays on the compatibility origin even
  /// when the window runs on the canonical one.
  /// </summary>
  internal const string Version = "1.1.1", Name = "Финансовый компас", LegacyOrigin="https://legacy.example", CanonicalOrigin="https://primary.example", UpdateOrigin=LegacyOrigin, RuntimeUrl="https://developer.microsoft.com/en-us/microsoft-edge/webview2/#download-section";
  /// <summary>
  /// Download cap is 16 MiB (16,777,216 bytes). The achievement image cap is 5 MiB (5,242,880
  /// bytes) and is used by both the download check and the PNG parser.
  /// </summary>
  internal const long MaxDownloadBytes = 16 * 1024 * 1024; internal const int MaxAchievementBytes=5 * 1024 * 1024;
  /// <summary>
  /// Exact ordinal match. A trailing slash, different case or explicit port makes the string
  /// unsupported here.
  /// </summary>
  internal static bool SupportedOrigin(string origin) {return origin==LegacyOrigin||origin==CanonicalOrigin;}
  /// <summary>
  /// A supported saved origin always wins. Otherwise a fresh profile goes to the canonical origin
  /// and an existing one to the legacy origin. For example, an unknown saved value with an existing
  /// profile gives LegacyOrigin.
  /// </summary>
  internal static string LaunchOrigin(string saved, bool existingProfile) {
   if (SupportedOrigin(saved)) return saved;
   if (!existingProfile) return CanonicalOrigin;
   // A new URL is not authorization to reuse established local state.
   return LegacyOrigin;
  }
  /// <summary>
  /// The install folder and the WebView2 profile sit in different subtrees of local application
  /// data. PolicyTests checks that the profile is not under the install root.
  /// </summary>
  internal static string InstallRoot { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","CyleRen");}}
  internal static string Profile { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"CyleRen","WebView2");}}
  /// <summary>
  /// Parses the URL and requires https, the same host as the supported origin, effective port 443
  /// and no user info. An omitted port and an explicit :443 both report 443, so both forms pass.
  /// </summary>
  internal static bool TrustedOrigin(string value, string origin) {
   Uri u; return SupportedOrigin(origin) && Uri.TryCreate(value, UriKind.Absolute, out u) && u.Scheme == Uri.UriSchemeHttps && u.Host == new Uri(origin).Host && u.Port==443 && string.IsNullOrEmpty(u.UserInfo);
  }
  /// <summary>
  /// On top of the origin check, only five paths may load in the window. The legacy login path is
  /// allowed only on the legacy origin. The path comes from the parsed Uri, so it is compared after
  /// parsing.
  /// </summary>
  internal static bool NavigationAllowed(string value, string origin) { if(!TrustedOrigin(value,origin)) return false; string p=new Uri(value).AbsolutePath; return p=="/" || p=="/app" || p=="/login" || p=="/register" || (p=="/legacy-login" && origin==LegacyOrigin); }
  // A public token certificate is data served by a vendor website, not an
  // application endpoint. Accept only the two token-certificate routes on the
  // supported origins, including an explicit default HTTPS port. The regular
  // navigation predicate remains unchanged, so a copied link, redirect or
  // scripted navigation still stays inside the application window.
  internal static bool ReserveCardUri(string value) {
   // Only scheme and host are case-insensitive. The token must be exactly 32 lowercase hex digits
   // and v must be 1 to 999,999,999 without a leading zero. For example, v=01 and v=1000000000
   // both fail. Either supported host is accepted whatever the active origin is.
   return value != null && Regex.IsMatch(value, @"\A(?i:https://(?:primary\.example|legacy\.example)(?::443)?)/card/[a-f0-9]{32}\?v=[1-9][0-9]{0,8}\z");
  }
  /// <summary>
  /// Three conditions must all hold: a user gesture, a card URL, and a source page on the active
  /// origin.
  /// </summary>
  internal static bool ReserveCardRequestAllowed(string target, bool userInitiated, string source, string origin) {
   if(!userInitiated || !ReserveCardUri(target) || !TrustedOrigin(source,origin)) return false;
   // The source is matched as raw text rather than parsed. Only "/app" exactly, or "/app" followed
   // by "?" or "#", with or without ":443", passes. Forms such as "/app/" or "/a/../app" are
   // refused even if they would parse to /app.
   string app=origin+"/app", explicitPort=origin+":443/app";
   return source==app || source.StartsWith(app+"?",StringComparison.Ordinal) || source.StartsWith(app+"#",StringComparison.Ordinal) ||
    source==explicitPort || source.StartsWith(explicitPort+"?",StringComparison.Ordinal) || source.StartsWith(explicitPort+"#",StringComparison.Ordinal);
  }
  internal static bool SettingsUri(string value, string origin) {
   if(!TrustedOrigin(value,origin)) return false;
   // The query must be exactly "?native=updates" with no fragment. Any extra parameter changes
   // Query and fails the comparison.
   Uri u=new Uri(value); return u.AbsolutePath=="/app" && u.Query=="?native=updates" && string.IsNullOrEmpty(u.Fragment);
  }
  internal static bool SettingsRequestAllowed(string target, bool userInitiated, string source, string origin) {
   // Unlike the card and template checks, the source here is judged on the parsed path, via
   // NavigationAllowed and AbsolutePath.
   return userInitiated && SettingsUri(target,origin) && NavigationAllowed(source,origin) && new Uri(source).AbsolutePath=="/app";
  }
  internal static bool CatalogTemplateUri(string value, string origin) {
   // An exact string match against the two spellings of the target. A trailing "&x=1", a "#", a
   // percent-encoded character or a trailing slash all fail without any parsing.
   return SupportedOrigin(origin) && (string.Equals(value,origin+"/app?native=catalog-template",StringComparison.Ordinal) || string.Equals(value,origin+":443/app?native=catalog-template",StringComparison.Ordinal));
  }
  internal static bool CatalogTemplateRequestAllowed(string target, bool userInitiated, string source, string origin) {
   // The target is fixed by CatalogTemplateUri, so only the gesture and the source remain to be
   // decided here.
   if(!userInitiated || !CatalogTemplateUri(target,origin) || !TrustedOrigin(source,origin)) return false;
   string app=origin+"/app", explicitPort=origin+":443/app";
   // Repeat the same original-source check as the reserve-certificate bridge.
   return source==app || source.StartsWith(app+"?",StringComparison.Ordinal) || source.StartsWith(app+"#",StringComparison.Ordinal) ||
    source==explicitPort || source.StartsWith(explicitPort+"?",StringComparison.Ordinal) || source.StartsWith(explicitPort+"#",StringComparison.Ordinal);
  }
  internal static bool BackupDownloadAllowed(string source, string download, string suggestedPath, string origin) {
   // The source may be any page allowed in the window. The blob must belong to the active origin:
   // "blob:" plus the origin plus "/" as an exact ordinal prefix.
   if(!NavigationAllowed(source,origin) || download==null || !download.StartsWith("blob:"+origin+"/",StringComparison.Ordinal))return false;
   // Whatever follows the blob prefix must parse as a Guid. Guid.TryParse accepts several formats,
   // unlike the fixed hyphenated pattern used for achievements.
   string id=download.Substring(("blob:"+origin+"/").Length); Guid ignored; if(!Guid.TryParse(id,out ignored))return false;
   // Only the file name part of the suggested path counts. The prefix is case-sensitive and the
   // .json extension is not. For example, "finkompas-categories-template.json" fails on the
   // prefix.
   string name=Path.GetFileName(suggestedPath ?? ""); return name.StartsWith("financial-compass-encrypted-",StringComparison.Ordinal) && name.EndsWith(".json",StringComparison.OrdinalIgnoreCase);
  }
  internal static bool AchievementDownloadAllowed(string source, string download, string suggestedPath, string mime, ulong? size, string origin) {
   // The MIME type must be image/png, ignoring case. The 5 MiB cap applies only when the size is
   // reported, since a null size skips that comparison.
   if(!TrustedOrigin(source,origin) || new Uri(source).AbsolutePath!="/app" || !string.Equals(mime,"image/png",StringComparison.OrdinalIgnoreCase) || download==null || !download.StartsWith("blob:"+origin+"/",StringComparison.Ordinal) || (size.HasValue && size.Value>MaxAchievementBytes))return false;
   string app=origin+"/app", explicitPort=origin+":443/app";
   // Same raw-text source rule as the card and template requests: only /app, optionally with
   // ":443" and then "?" or "#".
   if(!(source==app || source.StartsWith(app+"?",StringComparison.Ordinal) || source.StartsWith(app+"#",StringComparison.Ordinal) ||
    source==explicitPort || source.StartsWith(explicitPort+"?",StringComparison.Ordinal) || source.StartsWith(explicitPort+"#",StringComparison.Ordinal)))return false;
   string id=download.Substring(("blob:"+origin+"/").Length);
   // The blob id must be a hyphenated 8-4-4-4-12 hex GUID. The name must be the fixed prefix plus
   // 1 to 80 letters, digits or hyphens, then ".png". For example, "a_b" fails on the underscore
   // and an empty middle fails the length.
   return Regex.IsMatch(id,@"\A[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\z") &&
    Regex.IsMatch(Path.GetFileName(suggestedPath ?? ""),@"\Afinkompas-reserve-[A-Za-z0-9-]{1,80}\.png\z");
  }
  /// <summary>
  /// Reads four bytes as a big-endian unsigned integer, the byte order PNG uses for lengths,
  /// dimensions and CRCs.
  /// </summary>
  static uint PngUint(byte[] bytes, int offset) { return ((uint)bytes[offset]<<24)|((uint)bytes[offset+1]<<16)|((uint)bytes[offset+2]<<8)|bytes[offset+3]; }
  /// <summary>
  /// Bitwise CRC-32 with the reflected polynomial PNG specifies. It starts from all ones and
  /// inverts at the end, with no lookup table.
  /// </summary>
  static uint PngCrc(byte[] bytes, int offset, int length) { uint c=0xffffffffu; for(int i=offset;i<offset+length;i++){c^=bytes[i]; for(int b=0;b<8;b++)c=(c&1u)!=0?(c>>1)^0xedb88320u:c>>1;} return c^0xffffffffu; }
  internal static void ValidateAchievementPng(byte[] bytes) {
   // 57 bytes is the 8-byte signature plus a 25-byte IHDR chunk plus two empty 12-byte chunks. The
   // loop below still requires the IDAT to carry data.
   byte[] sig=new byte[]{137,80,78,71,13,10,26,10}; if(bytes==null || bytes.Length<57 || bytes.Length>MaxAchievementBytes || !sig.SequenceEqual(bytes.Take(8)))throw new InvalidDataException("PNG signature/size");
   // header means IHDR has been seen and data means a non-empty IDAT has been seen. Both are
   // required before IEND is accepted.
   int offset=8,chunks=0; bool header=false,data=false;
   // At most 1024 chunks are examined. A file with more falls out of the loop and is refused as
   // missing its end.
   while(offset<bytes.Length && ++chunks<=1024){
    // Every chunk needs 12 bytes of framing: length, type and CRC.
    if(bytes.Length-offset<12)throw new InvalidDataException("PNG chunk");
    // The declared length must leave room for its data and CRC inside the buffer. After this
    // check, the cast to int cannot overflow.
    uint declared=PngUint(bytes,offset); if(declared>bytes.Length-offset-12)throw new InvalidDataException("PNG bounds");
    int length=(int)declared; int typeOffset=offset+4,dataOffset=offset+8;
    // Type bytes must be ASCII letters only.
    for(int i=typeOffset;i<typeOffset+4;i++) if(!((bytes[i]>=65&&bytes[i]<=90)||(bytes[i]>=97&&bytes[i]<=122))) throw new InvalidDataException("PNG type");
    // CRC is checked before every chunk is decoded; malformed images are
    // refused instead of repaired or treated as trusted.
    if(PngCrc(bytes,typeOffset,4+length)!=PngUint(bytes,dataOffset+length)) throw new InvalidDataException("PNG CRC");
    string type=Encoding.ASCII.GetString(bytes,typeOffset,4);
    if(!header){
     // The first chunk must be a 13-byte IHDR.
     if(type!="IHDR"||length!=13)throw new InvalidDataException("PNG IHDR");
     uint width=PngUint(bytes,dataOffset), height=PngUint(bytes,dataOffset+4);
     // Width and height must each be 1 to 4096. Bit depth must be 8 and colour type 2 or 6
     // (truecolour, or truecolour with alpha). Compression, filter and interlace methods must all
     // be 0.
     if(width<1||height<1||width>4096||height>4096||(ulong)width*height>16777216UL||bytes[dataOffset+8]!=8||(bytes[dataOffset+9]!=2&&bytes[dataOffset+9]!=6)||bytes[dataOffset+10]!=0||bytes[dataOffset+11]!=0||bytes[dataOffset+12]!=0)throw new InvalidDataException("PNG pixels");
     header=true;
    } else {
     // Any IHDR after the first is refused.
     if(type=="IHDR")throw new InvalidDataException("PNG repeated header");
     // IDAT chunks may repeat but none may be empty.
     if(type=="IDAT"){ if(length==0)throw new InvalidDataException("PNG pixels"); data=true; }
     else if(type=="IEND"){ if(length!=0||!data||dataOffset+4!=bytes.Length)throw new InvalidDataException("PNG end"); return; }
     else if((bytes[typeOffset]&32)==0) throw new InvalidDataException("PNG critical chunk");
    }
    // Next chunk starts after this chunk's data and its 4-byte CRC.
    offset=dataOffset+length+4;
   }
   // Reached when the buffer ends or the chunk limit runs out before an accepted IEND.
   throw new InvalidDataException("PNG missing end");
  }
  // Opening can still race with a local user moving the file. Stream instead
  // of trusting a stale FileInfo.Length; check attributes immediately before
  // the stream open, enforce the hard size limit on actual bytes read, and
  // reject every decoder-visible structural error before HTML receives a blob.
  internal static byte[] ReadAchievementPngFile(string path) {
   // Refuses a path whose attributes mark a reparse point before it is opened.
   if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("PNG link");
   byte[] bytes;
   // FileShare.Read lets other readers in but blocks writers while the stream is open.
   using(FileStream stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)){
    // An empty file or one over 5 MiB is refused before any buffer is allocated.
    if(stream.Length<1 || stream.Length>MaxAchievementBytes)throw new InvalidDataException("PNG length");
    bytes=new byte[(int)stream.Length]; int total=0,read;
    while(total<bytes.Length && (read=stream.Read(bytes,total,bytes.Length-total))>0) total+=read;
    // A stream that ends before its reported length is refused.
    if(total!=bytes.Length)throw new InvalidDataException("PNG truncated");
    // One more readable byte means the file grew after its length was taken.
    if(stream.ReadByte()!=-1)throw new InvalidDataException("PNG growth");
   }
   // Structural checks run on the exact bytes returned, so the caller gets only a buffer that
   // passed the parser.
   ValidateAchievementPng(bytes); return bytes;
  }
  /// <summary>
  /// Returns the SHA-256 digest as 64 lowercase hex characters with the separators removed.
  /// </summary>
  internal static string Hash(Stream stream){using(SHA256 sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();}
  internal static string HashFile(string path){using(FileStream stream=File.OpenRead(path))return Hash(stream);}
  internal static readonly string[] BundleFiles={"CyleRen.exe","CyleRen.exe.config","Microsoft.Web.WebView2.Core.dll","Microsoft.Web.WebView2.WinForms.dll","WebView2Loader.dll","WebView2-LICENSE.txt","README.md"};
  /// <summary>
  /// The name must have no directory part and must match one of the seven bundle names exactly,
  /// case included. For example, "C:\\CyleRen.exe" reduces to "CyleRen.exe", which differs from the
  /// input, so it fails.
  /// </summary>
  internal static bool KnownBundleName(string path){ return !string.IsNullOrEmpty(path) && path==Path.GetFileName(path) && BundleFiles.Contains(path); }
  /// <summary>
  /// Each check throws a plain Exception on the first mismatch. When every table passes, the fixed
  /// value 75 is returned.
  /// </summary>
  internal static int PolicyTests(){
   // Includes the explicit ":443" form, which must load just like the default-port form.
   string[] mustAllow={"https://legacy.example","https://legacy.example/app","https://legacy.example/login?next=%2Fapp","https://legacy.example/register","https://legacy.example/legacy-login","https://legacy.example:443/app"};
   foreach(string u in mustAllow)if(!NavigationAllowed(u,LegacyOrigin))throw new Exception("Rejected trusted URL.");
   // Refuses other schemes, ports, look-alike hosts, user info, unlisted paths and blob URLs.
   string[] mustDeny={"http://legacy.example/app","https://legacy.example:8443/app","https://legacy.example.evil.example/app","https://evil.example/app","file:///C:/test.html","javascript:alert(1)","https://user@legacy.example/app","https://legacy.example/api/vault","https://legacy.example/downloads/app.exe","blob:https://legacy.example/a"};
   foreach(string u in mustDeny)if(NavigationAllowed(u,LegacyOrigin))throw new Exception("Accepted forbidden URL.");
   // These tests pin the native WebView2 predicate to the same exact
   // 32-lowercase-hex public token form accepted by the website, including its
   // one-based version value, both supported hosts, and an equivalent explicit
   // HTTPS port. They also prove that this exception cannot become app
   // navigation.
   string cert="https://primary.example/card/0123456789abcdef0123456789abcdef?v=1";
   // The canonical card URL, the same URL on the legacy host, and the explicit-port form.
   string[] mustOpenExternally={cert,cert.Replace("primary.example","legacy.example"),cert.Replace(".example/",".example:443/")};
   foreach(string target in mustOpenExternally)
    if(!ReserveCardRequestAllowed(target,true,LegacyOrigin+"/app",LegacyOrigin) || NavigationAllowed(target,LegacyOrigin))throw new Exception("Public certificate must open externally only.");
   // Each variant changes one detail: scheme, host, port, suffix, version digits, encoding, dot
   // segments, uppercase token or wrapping scheme.
   string[] mustNotOpenExternally={cert.Replace("https:","http:"),cert.Replace("primary.example","evil.example"),cert.Replace(".example/",".example.evil.example/"),cert.Replace("https://","https://user@"),cert.Replace(".example/",".example:8443/"),cert+"#",cert+"&extra=1",cert.Replace("v=1","v=0"),cert.Replace("v=1","v=01"),cert.Replace("v=1","v=1000000000"),cert.Replace("v=1","v=%31"),cert.Replace("/card/","/%63ard/"),cert.Replace("/card/","/a/../card/"),cert.Replace("abcdef","ABCDEF"),"blob:"+cert,"javascript:alert(1)",CanonicalOrigin+"/app"};
   foreach(string target in mustNotOpenExternally)
    if(ReserveCardUri(target))throw new Exception("Unsafe public certificate URL.");
   // Without a gesture the card request is refused, and the canonical host is still not an app
   // page for the legacy origin.
   if(ReserveCardRequestAllowed(cert,false,LegacyOrigin+"/app",LegacyOrigin) || TrustedOrigin("https://primary.example/app",LegacyOrigin))throw new Exception("Certificate changed application trust.");
   string[] mustNotRequestFromUnownedApp={"","https://primary.example/app","https://legacy.example/login","https://legacy.example/card/x","https://legacy.example/app/","https://legacy.example/a/../app","https://legacy.example/%61pp","https://evil.example/app"};
   foreach(string source in mustNotRequestFromUnownedApp)
    if(ReserveCardRequestAllowed(cert,true,source,LegacyOrigin))throw new Exception("Unsafe certificate source.");
   // A fresh Guid, so the blob id format is checked rather than one fixed value.
   string blob="blob:"+LegacyOrigin+"/"+Guid.NewGuid();
   if(!BackupDownloadAllowed(LegacyOrigin+"/app",blob,"financial-compass-encrypted-2026-10-02.json",LegacyOrigin))throw new Exception("Backup rejected.");
   if(BackupDownloadAllowed("https://evil.example/app",blob,"financial-compass-encrypted-x.json",LegacyOrigin) || BackupDownloadAllowed(LegacyOrigin+"/app","blob:https://evil.example/"+Guid.NewGuid(),"financial-compass-encrypted-x.json",LegacyOrigin) || BackupDownloadAllowed(LegacyOrigin+"/app",blob,"test.html",LegacyOrigin) || BackupDownloadAllowed(LegacyOrigin+"/app",blob,"financial-compass-encrypted-x.exe",LegacyOrigin))throw new Exception("Unsafe download accepted.");
   // Parent paths, rooted paths, subfolders and unknown names must all fail.
   string[] badNames={"../CyleRen.exe","C:\\CyleRen.exe","sub/CyleRen.exe","unknown.dll"};
   foreach(string n in badNames)if(KnownBundleName(n))throw new Exception("Unsafe bundle path accepted.");
   if(Profile.StartsWith(InstallRoot,StringComparison.OrdinalIgnoreCase))throw new Exception("Profile must be outside installation.");
   string settings=LegacyOrigin+"/app?native=updates";
   if(!SettingsRequestAllowed(settings,true,LegacyOrigin+"/app",LegacyOrigin))throw new Exception("Trusted settings gesture rejected.");
   if(SettingsRequestAllowed(settings,false,LegacyOrigin+"/app",LegacyOrigin) || SettingsRequestAllowed(settings,true,"https://evil.example/app",LegacyOrigin) || SettingsRequestAllowed("http://legacy.example/app?native=updates",true,LegacyOrigin+"/app",LegacyOrigin) || SettingsRequestAllowed(settings+"&other=value",true,LegacyOrigin+"/app",LegacyOrigin) || SettingsRequestAllowed(settings+"#fragment",true,LegacyOrigin+"/app",LegacyOrigin) || SettingsRequestAllowed(settings,true,LegacyOrigin+"/login",LegacyOrigin))throw new Exception("Unsafe settings request accepted.");
   string template=LegacyOrigin+"/app?native=catalog-template";
   if(!CatalogTemplateRequestAllowed(template,true,LegacyOrigin+"/app",LegacyOrigin) || !CatalogTemplateRequestAllowed(LegacyOrigin+":443/app?native=catalog-template",true,LegacyOrigin+":443/app",LegacyOrigin))throw new Exception("Trusted template gesture rejected.");
   if(CatalogTemplateRequestAllowed(template,false,LegacyOrigin+"/app",LegacyOrigin))throw new Exception("Scripted template request accepted.");
   string[] badTemplateTarget={template+"&x=1",template+"#",template+"#fragment",template+"&native=catalog-template","https://legacy.example/app/?native=catalog-template","https://legacy.example/a/../app?native=catalog-template","https://legacy.example/%61pp?native=catalog-template","https://legacy.example/app?native=catalog%2Dtemplate",template+"&filename=finance.json","http://legacy.example/app?native=catalog-template","https://evil.example/app?native=catalog-template","https://user@legacy.example/app?native=catalog-template","https://legacy.example:8443/app?native=catalog-template","blob:"+template};
   foreach(string target in badTemplateTarget)if(CatalogTemplateRequestAllowed(target,true,LegacyOrigin+"/app",LegacyOrigin))throw new Exception("Unsafe template target accepted.");
   string[] badTemplateSource={"","https://evil.example/app","https://legacy.example/login","https://legacy.example/","https://legacy.example/app/","https://legacy.example/a/../app","https://legacy.example/%61pp","https://legacy.example/api/vault","http://legacy.example/app","https://legacy.example:8443/app"};
   foreach(string source in badTemplateSource)if(CatalogTemplateRequestAllowed(template,true,source,LegacyOrigin))throw new Exception("Unsafe template source accepted.");
   // The visible application menu uses text templates, not encrypted backup
   // exports. Opening an empty profile template must not broaden the blob
   // download exception.
   if (BackupDownloadAllowed(LegacyOrigin + "/app", blob, "finkompas-categories-template.json", LegacyOrigin)) throw new Exception("Plaintext template export must not broaden blob downloads.");
   // Baseline success case: correct source, hyphenated Guid blob, valid name, PNG type and a small
   // size.
   if(!AchievementDownloadAllowed(LegacyOrigin+"/app",blob,"finkompas-reserve-20261013.png","image/png",100UL,LegacyOrigin))throw new Exception("Achievement rejected.");
   string[] badAchievementSources={"https://evil.example/app","https://legacy.example/login","https://legacy.example/%61pp","https://legacy.example/a/../app"};
   foreach(string u in badAchievementSources)if(AchievementDownloadAllowed(u,blob,"finkompas-reserve-ok.png","image/png",100UL,LegacyOrigin))throw new Exception("Unsafe achievement source.");
   foreach(string name in new[]{"finkompas-reserve-.png","finkompas-reserve-x.json","finance.png","finkompas-reserve-a_b.png"})if(AchievementDownloadAllowed(LegacyOrigin+"/app",blob,name,"image/png",100UL,LegacyOrigin))throw new Exception("Unsafe achievement name.");
   // Wrong MIME type and a size one byte over the cap.
   if(AchievementDownloadAllowed(LegacyOrigin+"/app",blob,"finkompas-reserve-ok.png","application/json",100UL,LegacyOrigin) || AchievementDownloadAllowed(LegacyOrigin+"/app",blob,"finkompas-reserve-ok.png","image/png",MaxAchievementBytes+1,LegacyOrigin))throw new Exception("Unsafe achievement type/size.");
   AchievementPngTests();
   MigrationPolicyTests();
   return 75;
  }
  // Repeat the fixed active-origin contract for both rollout origins.  A new
  // profile reaches the canonical origin; an existing legacy profile continues
  // on the compatibility origin.  Neither origin authorizes the other or a
  // copied URL.
  static void MigrationPolicyTests() {
   // Covers every branch of LaunchOrigin, including an unknown saved value with and without an
   // existing profile.
   if(LaunchOrigin(null,false)!=CanonicalOrigin || LaunchOrigin(null,true)!=LegacyOrigin || LaunchOrigin(CanonicalOrigin,true)!=CanonicalOrigin || LaunchOrigin(LegacyOrigin,false)!=LegacyOrigin || LaunchOrigin("https://evil.example",true)!=LegacyOrigin || LaunchOrigin("https://evil.example",false)!=CanonicalOrigin)throw new Exception("Startup origin preference changed unexpectedly.");
   foreach(string origin in new[]{LegacyOrigin,CanonicalOrigin}){
    // other is always the second supported origin, so each capability is tried against its own
    // origin and the foreign one.
    string other=origin==LegacyOrigin ? CanonicalOrigin : LegacyOrigin, app=origin+"/app", otherApp=other+"/app";
    string blob="blob:"+origin+"/"+Guid.NewGuid(), otherBlob="blob:"+other+"/"+Guid.NewGuid();
    // The active origin keeps every capability, and the canonical-host card URL may be requested
    // from either origin's /app page.
    if(!NavigationAllowed(app,origin) || !NavigationAllowed(origin+"/login",origin) || !NavigationAllowed(origin+"/register",origin) || !TrustedOrigin(origin+"/api/session",origin) || !SettingsRequestAllowed(app+"?native=updates",true,app,origin) || !CatalogTemplateRequestAllowed(app+"?native=catalog-template",true,app,origin) || !BackupDownloadAllowed(app,blob,"financial-compass-encrypted-migration.json",origin) || !AchievementDownloadAllowed(app,blob,"finkompas-reserve-migration.png","image/png",100UL,origin) || !ReserveCardRequestAllowed("https://primary.example/card/0123456789abcdef0123456789abcdef?v=1",true,app,origin))throw new Exception("Active origin capability rejected.");
    // No capability crosses to the other origin, and the card URL never becomes a navigation
    // target.
    if(NavigationAllowed(otherApp,origin) || TrustedOrigin(otherApp,origin) || TrustedOrigin(app,"https://evil.example") || NavigationAllowed(origin.Replace("https:","http:"),origin) || NavigationAllowed(origin+":8443/app",origin) || NavigationAllowed(origin+".evil.example/app",origin) || NavigationAllowed(origin.Replace("https://","https://user@")+"/app",origin) || SettingsRequestAllowed(otherApp+"?native=updates",true,app,origin) || SettingsRequestAllowed(app+"?native=updates",true,otherApp,origin) || CatalogTemplateRequestAllowed(otherApp+"?native=catalog-template",true,app,origin) || CatalogTemplateRequestAllowed(app+"?native=catalog-template",true,otherApp,origin) || BackupDownloadAllowed(app,otherBlob,"financial-compass-encrypted-migration.json",origin) || BackupDownloadAllowed(otherApp,blob,"financial-compass-encrypted-migration.json",origin) || AchievementDownloadAllowed(app,otherBlob,"finkompas-reserve-migration.png","image/png",100UL,origin) || AchievementDownloadAllowed(otherApp,blob,"finkompas-reserve-migration.png","image/png",100UL,origin) || ReserveCardRequestAllowed("https://primary.example/card/0123456789abcdef0123456789abcdef?v=1",true,otherApp,origin) || NavigationAllowed("https://primary.example/card/0123456789abcdef0123456789abcdef?v=1",origin))throw new Exception("Origin isolation or external certificate policy failed.");
   }
   if(NavigationAllowed("https://primary.example/legacy-login",CanonicalOrigin))throw new Exception("Legacy login must stay on the compatibility origin.");
  }
  // Test-only chunk builder. It deliberately exercises the same parser used
  // before exposing a reserve PNG blob; no user image, project file, or project
  // storage is read or modified by these tests.
  static byte[] PngFixture(uint width) {
   // Writes the signature, then IHDR, IDAT and IEND through the chunk helper. Each CRC is computed
   // with the same PngCrc as the parser.
   using(MemoryStream output=new MemoryStream()) {
    output.Write(new byte[]{137,80,78,71,13,10,26,10},0,8);
    // Writes a big-endian length, then the type and body, then the CRC over type plus body.
    Action<string,byte[]> chunk=delegate(string kind, byte[] body) { byte[] typeBytes=Encoding.ASCII.GetBytes(kind), crcInput=typeBytes.Concat(body).ToArray(); uint length=(uint)body.Length, crc=PngCrc(crcInput,0,crcInput.Length);
      output.Write(new byte[]{(byte)(length>>24),(byte)(length>>16),(byte)(length>>8),(byte)length},0,4); output.Write(crcInput,0,crcInput.Length); output.Write(new byte[]{(byte)(crc>>24),(byte)(crc>>16),(byte)(crc>>8),(byte)crc},0,4);
    };
    // Height is fixed at 1, with bit depth 8 and colour type 6. Only the width varies, so callers
    // can push it outside 1 to 4096.
    byte[] header={0,0,0,0,0,0,0,1,8,6,0,0,0}; header[0]=(byte)(width>>24); header[1]=(byte)(width>>16); header[2]=(byte)(width>>8); header[3]=(byte)width;
    // The IDAT body is fixed and non-empty, so the parser's empty-IDAT rule is not what rejects
    // the fixture.
    chunk("IHDR",header); chunk("IDAT",new byte[]{0x78,0x9c,0x63,0x60,0x00,0x02,0x00,0x00,0x05,0x00,0x01}); chunk("IEND",new byte[0]);
    return output.ToArray();
   }
  }
  static void AchievementPngTests() {
   byte[] valid=PngFixture(1); ValidateAchievementPng(valid);
   // Offset 45 falls inside the IDAT body: signature 0–7, IHDR 8–32, IDAT framing 33–40, body
   // 41–51. Flipping one bit there breaks that chunk's CRC.
   byte[] wrongCrc=(byte[])valid.Clone(); wrongCrc[45]^=1;
   // Cases: bad CRC, width 0, width 4097, one trailing byte after IEND, and a zero-filled buffer
   // one byte over the cap.
   byte[][] invalid={wrongCrc,PngFixture(0),PngFixture(4097),valid.Concat(new byte[]{0}).ToArray(),new byte[MaxAchievementBytes+1]};
   // Only InvalidDataException counts as refusal. The "accepted" exception is of another type, so
   // it escapes the catch and fails the run.
   foreach(byte[] image in invalid) try { ValidateAchievementPng(image); throw new Exception("Invalid PNG accepted."); } catch(InvalidDataException) {}
  }
 }
}
