using System;
using System.Windows.Forms;
using System.Security.Principal;
namespace CyleRen {
 /// <summary>
 /// The self-test runs policy checks only and exits before any administrator check, mutex or window
 /// is created.
 /// </summary>
 internal static class Program { [STAThread] static int Main(string[] args){ if(args.Length==1&&args[0]=="--self-test"){Product.PolicyTests();CatalogTemplate.Tests();Updater.Tests();OriginBackup.Tests();Console.WriteLine("WINDOWS_POLICY_OK: per-origin navigation/download policies, startup and rollback preferences, encrypted migration envelope, bundled template, achievement PNG and signed updater; no profile, login or installation created.");return 0;}
  if(args.Length==2&&args[0]=="--verify-manifest"){Updater.VerifyManifestFile(args[1]);Console.WriteLine("WINDOWS_MANIFEST_OK: signature, pinned key, origin, installer metadata and version accepted.");return 0;}
  // Running elevated is refused with a message and exit code 1.
  if(new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)){MessageBox.Show("Запустите приложение обычным способом, без «Запуск от имени администратора».","Финансовый компас");return 1;}
  // The mutex name includes the user SID (the user's name under Mono, which has no SID) under Local\, so only one window opens per user in each
  // session; a second launch shows a message and exits with 0.
  Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);bool created;using(new System.Threading.Mutex(true,@"Local\CyleRen-"+(Type.GetType("Mono.Runtime")==null?WindowsIdentity.GetCurrent().User.Value:Environment.UserName),out created)){if(!created){MessageBox.Show("Приложение уже открыто. Используйте существующее окно.","Финансовый компас");return 0;}Application.Run(new MainWindow(OriginPreference.Load()));}return 0;
 }}
}
