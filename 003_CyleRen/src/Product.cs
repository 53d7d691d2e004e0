/*
 * Holds the app's fixed identity and the URL, download and file rules for two supported web
 * origins, plus a self-check suite that exercises them. Each rule takes the active origin as an
 * argument. TrustedOrigin is the shared base check: https, the origin's host, port 443 and no user
 * info. NavigationAllowed, the settings, template, reserve-card and download predicates each add
 * path, query, gesture or file-name checks on top of it. Achievement images go through
 * ReadAchievementPngFile, which reads the file whole before ValidateAchievementPng walks its
 * chunks. PolicyTests runs the real predicates against accepted and rejected inputs and throws on
 * the first mismatch.
 */
using System;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.IO;
using System.Linq;
using System.Text;

namespace CyleRen {
 internal static class Product {
  internal const string Version="1.1.1";
  internal const string Name="Финансовый компас";
  internal const string LegacyOrigin="https://planner.old-host.example";
  internal const string CanonicalOrigin="https://money-planner.example";
  internal const string UpdateOrigin="https://planner.old-host.example";
  internal const string RuntimeUrl="https://developer.microsoft.com/en-us/microsoft-edge/webview2/#download-section";
  /// <summary>
  /// 16 MiB, that is 16,777,216 bytes.
  /// </summary>
  internal const long MaxDownloadBytes=16*1024*1024L;
  /// <summary>
  /// 5 MiB (5,242,880 bytes). The same cap applies to the size hint in AchievementDownloadAllowed,
  /// the file length in ReadAchievementPngFile and the buffer length in ValidateAchievementPng.
  /// </summary>
  internal const int MaxAchievementBytes=5*1024*1024;
  /// <summary>
  /// KnownBundleName matches against this list case-sensitively, so entries must keep their exact
  /// spelling.
  /// </summary>
  internal static readonly string[] BundleFiles={"CyleRen.exe","CyleRen.exe.config","Microsoft.Web.WebView2.Core.dll","Microsoft.Web.WebView2.WinForms.dll","WebView2Loader.dll","WebView2-LICENSE.txt","README.md"};
  /// <summary>
  /// This is exact ordinal string equality, so a trailing slash, an explicit ":443" or different
  /// letter case makes an origin unsupported.
  /// </summary>
  internal static bool SupportedOrigin(string origin){return origin==LegacyOrigin||origin==CanonicalOrigin;}
  /// <summary>
  /// A supported saved origin always wins. Otherwise an existing profile falls back to LegacyOrigin
  /// and a fresh one to CanonicalOrigin. For example, an unknown saved value with existingProfile
  /// true gives LegacyOrigin.
  /// </summary>
  internal static string LaunchOrigin(string saved,bool existingProfile){
   if(SupportedOrigin(saved))return saved;
   return existingProfile?LegacyOrigin:CanonicalOrigin;
  }
  internal static string InstallRoot{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","CyleRen");}}
  internal static string Profile{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"CyleRen","WebView2");}}
  /// <summary>
  /// An unsupported origin fails before it reaches new Uri(origin), so that constructor only ever
  /// sees one of the two constants.
  /// </summary>
  internal static bool TrustedOrigin(string value,string origin){
   Uri u; if(!SupportedOrigin(origin)||!Uri.TryCreate(value,UriKind.Absolute,out u)) return false;
   // For https, Port reports 443 whether or not the port is written, so both spellings pass, while
   // ":8443" fails.
   return u.Scheme==Uri.UriSchemeHttps&&u.Host==new Uri(origin).Host&&u.Port==443&&string.IsNullOrEmpty(u.UserInfo);
  }
  internal static bool NavigationAllowed(string value,string origin){
   if(!TrustedOrigin(value,origin))return false;
   string p=new Uri(value).AbsolutePath;
   // Only this short list of paths may load inside the window, and "/legacy-login" is limited to
   // LegacyOrigin. Anything else that passes TrustedOrigin, such as an API path, is still refused
   // here.
   return p=="/"||p=="/app"||p=="/login"||p=="/register"||(p=="/legacy-login"&&origin==LegacyOrigin);
  }
  internal static bool ReserveCardUri(string value){
   // Only the scheme, host and optional ":443" are case-insensitive. The 32 hex digits must be
   // lowercase, and v is 1 to 9 digits with no leading zero, so "v=0", "v=01" and ten-digit values
   // fail. Either host matches whichever origin is active. Because no fragment, extra parameter or
   // escape is allowed, the raw string must be exactly this shape.
   return value!=null&&Regex.IsMatch(value,"\\A(?i:https://(?:money-planner\\.example|planner\\.old-host\\.example)(?::443)?)/card/[a-f0-9]{32}\\?v=[1-9][0-9]{0,8}\\z");
  }
  internal static bool ReserveCardRequestAllowed(string target,bool userInitiated,string source,string origin){
   if(!userInitiated||!ReserveCardUri(target)||!TrustedOrigin(source,origin))return false;
   // The source is compared as a raw string, so only the literal "/app" followed by the end of the
   // string, "?" or "#" qualifies. "/app/", "/%61pp" and "/a/../app" fail even though a parsed
   // path might look equal.
   foreach(string s in new[]{origin+"/app",origin+":443/app"})if(source==s||source.StartsWith(s+"?",StringComparison.Ordinal)||source.StartsWith(s+"#",StringComparison.Ordinal))return true;
   return false;
  }
  internal static bool SettingsUri(string value,string origin){
   if(!TrustedOrigin(value,origin))return false;
   Uri u=new Uri(value);
   // Query and Fragment must match exactly. Appending "&other=value" or "#fragment" rejects the
   // request.
   return u.AbsolutePath=="/app"&&u.Query=="?native=updates"&&string.IsNullOrEmpty(u.Fragment);
  }
  internal static bool SettingsRequestAllowed(string target,bool userInitiated,string source,string origin){
   // Here the source's path comes from the parsed Uri rather than the raw string, unlike the
   // reserve-card and template checks.
   return userInitiated&&SettingsUri(target,origin)&&NavigationAllowed(source,origin)&&new Uri(source).AbsolutePath=="/app";
  }
  internal static bool CatalogTemplateUri(string value,string origin){
   // Only two exact strings are accepted: the origin plus "/app?native=catalog-template", with or
   // without ":443". Any extra parameter, fragment, escape or trailing slash fails.
   return SupportedOrigin(origin)&&(string.Equals(value,origin+"/app?native=catalog-template",StringComparison.Ordinal)||string.Equals(value,origin+":443/app?native=catalog-template",StringComparison.Ordinal));
  }
  internal static bool CatalogTemplateRequestAllowed(string target,bool userInitiated,string source,string origin){
   if(!userInitiated||!CatalogTemplateUri(target,origin)||!TrustedOrigin(source,origin))return false;
   foreach(string s in new[]{origin+"/app",origin+":443/app"})if(source==s||source.StartsWith(s+"?",StringComparison.Ordinal)||source.StartsWith(s+"#",StringComparison.Ordinal))return true;
   return false;
  }
  internal static bool BackupDownloadAllowed(string source,string download,string suggestedPath,string origin){
   // The blob URL must belong to the active origin. A blob from the other supported origin is
   // refused, as MigrationPolicyTests checks.
   if(!NavigationAllowed(source,origin)||download==null||!download.StartsWith("blob:"+origin+"/",StringComparison.Ordinal))return false;
   Guid id;
   // Whatever follows "blob:<origin>/" must parse as a Guid, so an empty or free-form identifier
   // fails.
   if(!Guid.TryParse(download.Substring(("blob:"+origin+"/").Length),out id))return false;
   // A null suggested path becomes "", which fails the prefix test. The prefix is case-sensitive,
   // but ".json" is matched in any case.
   string name=Path.GetFileName(suggestedPath??"");
   return name.StartsWith("financial-compass-encrypted-",StringComparison.Ordinal)&&name.EndsWith(".json",StringComparison.OrdinalIgnoreCase);
  }
  internal static bool AchievementDownloadAllowed(string source,string download,string suggestedPath,string mime,ulong?size,string origin){
   // A missing size passes, and only a known size above MaxAchievementBytes is refused. The MIME
   // type is compared ignoring case.
   if(!TrustedOrigin(source,origin)||new Uri(source).AbsolutePath!="/app"||!string.Equals(mime,"image/png",StringComparison.OrdinalIgnoreCase)||download==null||!download.StartsWith("blob:"+origin+"/",StringComparison.Ordinal)||(size.HasValue&&size.Value>MaxAchievementBytes))return false;
   foreach(string s in new[]{origin+"/app",origin+":443/app"}){
    if(source!=s&&!source.StartsWith(s+"?",StringComparison.Ordinal)&&!source.StartsWith(s+"#",StringComparison.Ordinal))continue;
    string id=download.Substring(("blob:"+origin+"/").Length);
    // The identifier must be a hyphenated 36-character GUID. The file name allows 1 to 80 letters,
    // digits or hyphens, so "finkompas-reserve-.png" and names containing "_" fail.
    return Regex.IsMatch(id,"\\A[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\\z")&&Regex.IsMatch(Path.GetFileName(suggestedPath??""),"\\Afinkompas-reserve-[A-Za-z0-9-]{1,80}\\.png\\z");
   }
   return false;
  }
  /// <summary>
  /// Reads four bytes as a big-endian unsigned integer, the byte order PNG uses for lengths, sizes
  /// and CRCs.
  /// </summary>
  static uint PngUint(byte[] bytes,int offset){return ((uint)bytes[offset]<<24)|((uint)bytes[offset+1]<<16)|((uint)bytes[offset+2]<<8)|bytes[offset+3];}
  /// <summary>
  /// This is the bitwise CRC-32 used by PNG, with reflected polynomial 0xedb88320 and an initial
  /// and final XOR of all ones. Callers pass the chunk type plus data, never the length field.
  /// </summary>
  static uint PngCrc(byte[] bytes,int offset,int length){uint crc=uint.MaxValue;for(int i=offset;i<offset+length;i++){crc^=bytes[i];for(int bit=0;bit<8;bit++)crc=(crc&1)!=0?(crc>>1)^0xedb88320:crc>>1;}return crc^uint.MaxValue;}
  // Unknown critical chunks are rejected deliberately: such a PNG fails
  // closed instead of being interpreted inexactly.
  internal static void ValidateAchievementPng(byte[] bytes){
   byte[] signature=new byte[]{137,80,78,71,13,10,26,10};
   // The minimum length is the 8-byte signature plus IHDR (12 framing + 13 data), one IDAT frame
   // and IEND (12 each); the 5 MiB cap is MaxAchievementBytes, as in ReadAchievementPngFile.
   if(bytes==null||bytes.Length<8+12+13+12+12||bytes.Length>MaxAchievementBytes||!signature.SequenceEqual(bytes.Take(8)))throw new InvalidDataException("PNG signature/size");
   // pos always points at the next chunk's length field. ihdr and idat record which required
   // chunks have been seen.
   int pos=8;int count=0;bool ihdr=false,idat=false;
   // There is a hard limit of 1024 chunks. A file that neither ends nor reaches IEND within that
   // limit falls through to "missing end".
   while(pos<bytes.Length&&++count<=1024){
    if(bytes.Length-pos<12)throw new InvalidDataException("PNG chunk");
    // The length is compared as a uint against the bytes left after the 12-byte framing. This
    // rejects a huge declared length before the int cast below can turn negative.
    uint length=PngUint(bytes,pos);if(length>(uint)(bytes.Length-pos-12))throw new InvalidDataException("PNG bounds");
    int len=(int)length,type=pos+4,data=pos+8;
    // Every type byte must be an ASCII letter, A–Z or a–z.
    for(int i=type;i<type+4;i++)if((bytes[i]<65||bytes[i]>90)&&(bytes[i]<97||bytes[i]>122))throw new InvalidDataException("PNG type");
    // The CRC is checked before the chunk name is looked at, so a corrupted chunk is rejected
    // whatever its type.
    if(PngCrc(bytes,type,len+4)!=PngUint(bytes,data+len))throw new InvalidDataException("PNG CRC");
    string name=Encoding.ASCII.GetString(bytes,type,4);
    // The first chunk must be a 13-byte IHDR. Width and height must be 1–4096, with 8-bit depth
    // and colour type 2 or 6 (RGB or RGBA under the PNG standard). Compression, filter and
    // interlace must all be 0.
    if(!ihdr){if(name!="IHDR"||len!=13)throw new InvalidDataException("PNG IHDR");uint width=PngUint(bytes,data),height=PngUint(bytes,data+4);if(width<1||height<1||width>4096||height>4096||(ulong)width*height>16u*1024u*1024u||bytes[data+8]!=8||(bytes[data+9]!=2&&bytes[data+9]!=6)||bytes[data+10]!=0||bytes[data+11]!=0||bytes[data+12]!=0)throw new InvalidDataException("PNG pixels");ihdr=true;}
    else{
     if(name=="IHDR")throw new InvalidDataException("PNG repeated header");
     if(name=="IDAT"){if(len==0)throw new InvalidDataException("PNG pixels");idat=true;}
     else if(name=="IEND"){if(len!=0||!idat||data+4!=bytes.Length)throw new InvalidDataException("PNG end");return;}
     else if((bytes[type]&32)==0)throw new InvalidDataException("PNG critical chunk");
    }
    // This advances past the data and the 4-byte CRC to the next length field.
    pos=data+len+4;
   }
   throw new InvalidDataException("PNG missing end");
  }
  /// <summary>
  /// The file is read completely into memory and then validated. Callers receive either the checked
  /// bytes or an InvalidDataException.
  /// </summary>
  internal static byte[] ReadAchievementPngFile(string path){
   // Symbolic links, junctions and other reparse points are refused before the file is opened.
   if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("PNG link");
   using(var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)){
    if(input.Length<1||input.Length>MaxAchievementBytes)throw new InvalidDataException("PNG length");
    byte[] bytes=new byte[(int)input.Length];int read=0;
    // A read that returns 0 before the buffer is full means the file shrank after its length was
    // taken.
    while(read<bytes.Length){int n=input.Read(bytes,read,bytes.Length-read);if(n<1)throw new InvalidDataException("PNG truncated");read+=n;}
    // An extra byte beyond the recorded length means the file grew while it was being read.
    if(input.ReadByte()!=-1)throw new InvalidDataException("PNG growth");
    ValidateAchievementPng(bytes);return bytes;
   }
  }
  /// <summary>
  /// The result is lowercase SHA-256 hex with no separators, always 64 characters.
  /// </summary>
  internal static string Hash(Stream stream){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();}
  internal static string HashFile(string path){using(var input=File.OpenRead(path))return Hash(input);}
  /// <summary>
  /// The name must equal its own GetFileName, so "../CyleRen.exe" and "sub/CyleRen.exe" fail even
  /// though their last segment is listed.
  /// </summary>
  internal static bool KnownBundleName(string path){return !string.IsNullOrEmpty(path)&&path==Path.GetFileName(path)&&BundleFiles.Contains(path);}
  // These checks execute the actual origin/download predicates and are wired
  // into the --self-test entry point; no isolated logic copy is used.
  internal static int PolicyTests(){
   // These are the URLs NavigationAllowed must accept under LegacyOrigin, including an explicit
   // ":443". The next list covers scheme, port, host-suffix, user-info, path and blob variants it
   // must refuse.
   foreach(string x in new[]{"https://planner.old-host.example","https://planner.old-host.example/app","https://planner.old-host.example/login?next=%2Fapp","https://planner.old-host.example/register","https://planner.old-host.example/legacy-login","https://planner.old-host.example:443/app"})if(!NavigationAllowed(x,LegacyOrigin))throw new Exception("Rejected trusted URL.");
    foreach(string x in new[]{"http://planner.old-host.example/app","https://planner.old-host.example:8443/app","https://planner.old-host.example.evil.example/app","https://evil.example/app","file:///C:/test.html","javascript:alert(1)","https://user@planner.old-host.example/app","https://planner.old-host.example/api/vault","https://planner.old-host.example/downloads/app.exe","blob:https://planner.old-host.example/a"})if(NavigationAllowed(x,LegacyOrigin))throw new Exception("Accepted forbidden URL.");
   string reserveUri="https://money-planner.example/card/0123456789abcdef0123456789abcdef?v=1";
   // Each accepted card URL must pass the gesture check but must never be allowed to navigate
   // inside the window.
   foreach(string target in new[]{reserveUri,reserveUri.Replace("money-planner.example","planner.old-host.example"),reserveUri.Replace(".example/",".example:443/")})if(!ReserveCardRequestAllowed(target,true,LegacyOrigin+"/app",LegacyOrigin)||NavigationAllowed(target,LegacyOrigin))throw new Exception("Public certificate must open externally only.");
   // Each spelling here changes the scheme, host, port, user info, fragment, query, version
   // digits, escaping, path or hex case, and each must fail the regex.
   foreach(string target in new[]{reserveUri.Replace("https:","http:"),reserveUri.Replace("money-planner.example","evil.example"),reserveUri.Replace(".example/",".example.evil.example/"),reserveUri.Replace("https://","https://user@"),reserveUri.Replace(".example/",".example:8443/"),reserveUri+"#",reserveUri+"&extra=1",reserveUri.Replace("v=1","v=0"),reserveUri.Replace("v=1","v=01"),reserveUri.Replace("v=1","v=1000000000"),reserveUri.Replace("v=1","v=%31"),reserveUri.Replace("/card/","/%63ard/"),reserveUri.Replace("/card/","/a/../card/"),reserveUri.Replace("abcdef","ABCDEF"),"blob:"+reserveUri,"javascript:alert(1)","https://money-planner.example/app"})if(ReserveCardUri(target))throw new Exception("Unsafe public certificate URL.");
   if(ReserveCardRequestAllowed(reserveUri,false,LegacyOrigin+"/app",LegacyOrigin)||TrustedOrigin("https://money-planner.example/app",LegacyOrigin))throw new Exception("Certificate changed application trust.");
   foreach(string source in new[]{"","https://money-planner.example/app","https://planner.old-host.example/login","https://planner.old-host.example/card/x","https://planner.old-host.example/app/","https://planner.old-host.example/a/../app","https://planner.old-host.example/%61pp","https://evil.example/app"})if(ReserveCardRequestAllowed(reserveUri,true,source,LegacyOrigin))throw new Exception("Unsafe certificate source.");
   // A fresh GUID gives each run a blob URL in the exact "blob:<origin>/<guid>" shape both
   // download checks expect.
   const string blobBase="blob:https://planner.old-host.example/";Guid id=Guid.NewGuid();string blob=blobBase+id.ToString();
   if(!BackupDownloadAllowed(LegacyOrigin+"/app",blob,"financial-compass-encrypted-2026-10-02.json",LegacyOrigin))throw new Exception("Backup rejected.");
   if(BackupDownloadAllowed("https://evil.example/app",blob,"financial-compass-encrypted-x.json",LegacyOrigin)||BackupDownloadAllowed(LegacyOrigin+"/app","blob:https://evil.example/"+Guid.NewGuid(),"financial-compass-encrypted-x.json",LegacyOrigin)||BackupDownloadAllowed(LegacyOrigin+"/app",blob,"test.html",LegacyOrigin)||BackupDownloadAllowed(LegacyOrigin+"/app",blob,"financial-compass-encrypted-x.exe",LegacyOrigin))throw new Exception("Unsafe download accepted.");
   foreach(string bad in new[]{"../CyleRen.exe","C:\\CyleRen.exe","sub/CyleRen.exe","unknown.dll"})if(KnownBundleName(bad))throw new Exception("Unsafe bundle path accepted.");
    // Profile lives under "CyleRen\WebView2", while InstallRoot lives under "Programs\CyleRen", so
    // the prefix test must stay false.
    if(Profile.StartsWith(InstallRoot,StringComparison.OrdinalIgnoreCase))throw new Exception("Profile must be outside installation.");
    const string trustedSettings=LegacyOrigin+"/app?native=updates";
    if(!SettingsRequestAllowed(trustedSettings,true,LegacyOrigin+"/app",LegacyOrigin))throw new Exception("Trusted settings gesture rejected.");
    if(SettingsRequestAllowed(trustedSettings,false,LegacyOrigin+"/app",LegacyOrigin)||SettingsRequestAllowed(trustedSettings,true,"https://evil.example/app",LegacyOrigin)||SettingsRequestAllowed("http://planner.old-host.example/app?native=updates",true,LegacyOrigin+"/app",LegacyOrigin)||SettingsRequestAllowed(trustedSettings+"&other=value",true,LegacyOrigin+"/app",LegacyOrigin)||SettingsRequestAllowed(trustedSettings+"#fragment",true,LegacyOrigin+"/app",LegacyOrigin)||SettingsRequestAllowed(trustedSettings,true,LegacyOrigin+"/login",LegacyOrigin))throw new Exception("Unsafe settings request accepted.");
    const string trustedTemplate=LegacyOrigin+"/app?native=catalog-template";
    if(!CatalogTemplateRequestAllowed(trustedTemplate,true,LegacyOrigin+"/app",LegacyOrigin)||!CatalogTemplateRequestAllowed("https://planner.old-host.example:443/app?native=catalog-template",true,"https://planner.old-host.example:443/app",LegacyOrigin))throw new Exception("Trusted template gesture rejected.");
    if(CatalogTemplateRequestAllowed(trustedTemplate,false,LegacyOrigin+"/app",LegacyOrigin))throw new Exception("Scripted template request accepted.");
    foreach(string target in new[]{trustedTemplate+"&x=1",trustedTemplate+"#",trustedTemplate+"#fragment",trustedTemplate+"&native=catalog-template","https://planner.old-host.example/app/?native=catalog-template","https://planner.old-host.example/a/../app?native=catalog-template","https://planner.old-host.example/%61pp?native=catalog-template","https://planner.old-host.example/app?native=catalog%2Dtemplate","https://planner.old-host.example/app?native=catalog-template&filename=finance.json","http://planner.old-host.example/app?native=catalog-template","https://evil.example/app?native=catalog-template","https://user@planner.old-host.example/app?native=catalog-template","https://planner.old-host.example:8443/app?native=catalog-template","blob:"+trustedTemplate})if(CatalogTemplateRequestAllowed(target,true,LegacyOrigin+"/app",LegacyOrigin))throw new Exception("Unsafe template target accepted.");
    foreach(string source in new[]{"","https://evil.example/app","https://planner.old-host.example/login","https://planner.old-host.example/","https://planner.old-host.example/app/","https://planner.old-host.example/a/../app","https://planner.old-host.example/%61pp","https://planner.old-host.example/api/vault","http://planner.old-host.example/app","https://planner.old-host.example:8443/app"})if(CatalogTemplateRequestAllowed(trustedTemplate,true,source,LegacyOrigin))throw new Exception("Unsafe template source accepted.");
    if(BackupDownloadAllowed(LegacyOrigin+"/app",blob,"finkompas-categories-template.json",LegacyOrigin))throw new Exception("Plaintext template export must not broaden blob downloads.");
    if(!AchievementDownloadAllowed(LegacyOrigin+"/app",blob,"finkompas-reserve-20261013.png","image/png",100,LegacyOrigin))throw new Exception("Achievement rejected.");
    foreach(string source in new[]{"https://evil.example/app","https://planner.old-host.example/login","https://planner.old-host.example/%61pp","https://planner.old-host.example/a/../app"})if(AchievementDownloadAllowed(source,blob,"finkompas-reserve-ok.png","image/png",100,LegacyOrigin))throw new Exception("Unsafe achievement source.");
    foreach(string name in new[]{"finkompas-reserve-.png","finkompas-reserve-x.json","finance.png","finkompas-reserve-a_b.png"})if(AchievementDownloadAllowed(LegacyOrigin+"/app",blob,name,"image/png",100,LegacyOrigin))throw new Exception("Unsafe achievement name.");
    if(AchievementDownloadAllowed(LegacyOrigin+"/app",blob,"finkompas-reserve-ok.png","application/json",100,LegacyOrigin)||AchievementDownloadAllowed(LegacyOrigin+"/app",blob,"finkompas-reserve-ok.png","image/png",MaxAchievementBytes+1,LegacyOrigin))throw new Exception("Unsafe achievement type/size.");
    // The PNG and migration checks run last, so a failure in any earlier predicate is reported
    // before them.
    AchievementPngTests();
    MigrationPolicyTests();
   return 75;
  }
  /// <summary>
  /// These checks confirm that each origin keeps its own abilities and refuses the other's pages
  /// and blobs.
  /// </summary>
  static void MigrationPolicyTests(){
   // This covers the whole LaunchOrigin table: missing, supported and unknown saved values, each
   // with and without an existing profile.
   if(LaunchOrigin(null,false)!=CanonicalOrigin||LaunchOrigin(null,true)!=LegacyOrigin||LaunchOrigin(CanonicalOrigin,true)!=CanonicalOrigin||LaunchOrigin(LegacyOrigin,false)!=LegacyOrigin||LaunchOrigin("https://evil.example",true)!=LegacyOrigin||LaunchOrigin("https://evil.example",false)!=CanonicalOrigin)throw new Exception("Startup origin preference changed unexpectedly.");
   foreach(string origin in new[]{LegacyOrigin,CanonicalOrigin}){
    // For each active origin, "other" is the remaining supported origin, and its "/app" and blobs
    // serve as foreign inputs.
    string other=origin==LegacyOrigin?CanonicalOrigin:LegacyOrigin;string app=origin+"/app";string foreign=other+"/app";
    string blob="blob:"+origin+"/"+Guid.NewGuid();string foreignBlob="blob:"+other+"/"+Guid.NewGuid();
    if(!NavigationAllowed(app,origin)||!NavigationAllowed(origin+"/login",origin)||!NavigationAllowed(origin+"/register",origin)||!TrustedOrigin(origin+"/api/session",origin)||!SettingsRequestAllowed(app+"?native=updates",true,app,origin)||!CatalogTemplateRequestAllowed(app+"?native=catalog-template",true,app,origin)||!BackupDownloadAllowed(app,blob,"financial-compass-encrypted-migration.json",origin)||!AchievementDownloadAllowed(app,blob,"finkompas-reserve-migration.png","image/png",100,origin)||!ReserveCardRequestAllowed("https://money-planner.example/card/0123456789abcdef0123456789abcdef?v=1",true,app,origin))throw new Exception("Active origin capability rejected.");
    if(NavigationAllowed(foreign,origin)||TrustedOrigin(foreign,origin)||TrustedOrigin(app,"https://evil.example")||NavigationAllowed(origin.Replace("https:","http:"),origin)||NavigationAllowed(origin+":8443/app",origin)||NavigationAllowed(origin+".evil.example/app",origin)||NavigationAllowed(origin.Replace("https://","https://user@")+"/app",origin)||SettingsRequestAllowed(foreign+"?native=updates",true,app,origin)||SettingsRequestAllowed(app+"?native=updates",true,foreign,origin)||CatalogTemplateRequestAllowed(foreign+"?native=catalog-template",true,app,origin)||CatalogTemplateRequestAllowed(app+"?native=catalog-template",true,foreign,origin)||BackupDownloadAllowed(app,foreignBlob,"financial-compass-encrypted-migration.json",origin)||BackupDownloadAllowed(foreign,blob,"financial-compass-encrypted-migration.json",origin)||AchievementDownloadAllowed(app,foreignBlob,"finkompas-reserve-migration.png","image/png",100,origin)||AchievementDownloadAllowed(foreign,blob,"finkompas-reserve-migration.png","image/png",100,origin)||ReserveCardRequestAllowed("https://money-planner.example/card/0123456789abcdef0123456789abcdef?v=1",true,foreign,origin)||NavigationAllowed("https://money-planner.example/card/0123456789abcdef0123456789abcdef?v=1",origin))throw new Exception("Origin isolation or external certificate policy failed.");
   }
   // "/legacy-login" is allowed only when the active origin is LegacyOrigin.
   if(NavigationAllowed(CanonicalOrigin+"/legacy-login",CanonicalOrigin))throw new Exception("Legacy login must stay on the compatibility origin.");
  }
  /// <summary>
  /// Builds the smallest file ValidateAchievementPng accepts: the signature, then IHDR, IDAT and
  /// IEND with correct CRCs, 68 bytes in all. Only the width varies.
  /// </summary>
  static byte[] PngFixture(uint width){
   var output=new MemoryStream();output.Write(new byte[]{137,80,78,71,13,10,26,10},0,8);
   // Each chunk is written as a big-endian body length, then the type and body, then the CRC over
   // type plus body, which is the layout the validator reads.
   Action<string,byte[]> chunk=(kind,body)=>{byte[] name=Encoding.ASCII.GetBytes(kind),all=name.Concat(body).ToArray();uint len=(uint)body.Length,crc=PngCrc(all,0,all.Length);output.Write(new[]{(byte)(len>>24),(byte)(len>>16),(byte)(len>>8),(byte)len},0,4);output.Write(all,0,all.Length);output.Write(new[]{(byte)(crc>>24),(byte)(crc>>16),(byte)(crc>>8),(byte)crc},0,4);};
   // The header is height 1, bit depth 8, colour type 6 and all zero methods. The caller's width
   // is written big-endian into its first four bytes.
   byte[] header=new byte[]{0,0,0,0,0,0,0,1,8,6,0,0,0};header[0]=(byte)(width>>24);header[1]=(byte)(width>>16);header[2]=(byte)(width>>8);header[3]=(byte)width;
   chunk("IHDR",header);chunk("IDAT",new byte[]{0x78,0x9c,0x63,0x60,0,2,0,0,5,0,1});chunk("IEND",new byte[0]);
   return output.ToArray();
  }
  /// <summary>
  /// Each invalid case must throw InvalidDataException. The "accepted" exception is a plain
  /// Exception, so the catch does not swallow it and it escapes.
  /// </summary>
  static void AchievementPngTests(){
   byte[] valid=PngFixture(1);ValidateAchievementPng(valid);
   // Byte 45 lies inside the IDAT data: 8 signature bytes, 25 for IHDR, then 8 of IDAT framing put
   // its data at 41–51. Flipping it breaks only that chunk's CRC.
   byte[]crc=(byte[])valid.Clone();crc[45]^=1;
   // The cases are a CRC error, width 0, width 4097, a trailing byte, and a zero-filled buffer one
   // byte over the cap, which fails the size check.
   foreach(byte[] invalid in new[]{crc,PngFixture(0),PngFixture(4097),valid.Concat(new byte[]{0}).ToArray(),new byte[MaxAchievementBytes+1]}){try{ValidateAchievementPng(invalid);throw new Exception("Invalid PNG accepted.");}catch(InvalidDataException){}}
  }
 }
}
