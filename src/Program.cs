/*
 * Extracts a bundled app archive and an LZMA-packed node.exe into the user's local app-data
 * folder, and checks the runtime with SHA-256 before it replaces any existing copy. When the form
 * is shown it installs, copies the running executable beside the app and adds a desktop shortcut.
 * It then starts desktop.mjs under the bundled runtime unless both local health endpoints already
 * answer. It polls those endpoints until they pass, then opens the workspace page in an Edge app
 * window; a session mutex lets only the first instance show the form.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing;
using System.Net;
using System.Management;
using SevenZip.Compression.LZMA;

internal sealed class Installer : Form {
  const string NodeHash="5c976096e04e5c2c1f091938926234cc9fbebfe9787ddd149351b3b0ecc707b5";
  readonly Label status=new Label(); readonly Button open=new Button();
  /// <summary>
  /// Any failure, such as a refused connection or a timeout, counts as not ready, so callers can
  /// poll this freely; both marker strings must appear in the response body.
  /// </summary>
  static async Task<bool> Ready(){try{using(var client=new WebClient()){var body=await client.DownloadStringTaskAsync("http://127.0.0.1:4183/bridge/health");return body.Contains("grid-bridge")&&body.Contains("processor-workspace-2026-10-19");}}catch{return false;}}
  /// <summary>
  /// Posts an empty JSON object to the helper's pair endpoint with the workspace origin and a
  /// client header, and requires marker text in the reply; exceptions again mean false.
  /// </summary>
  static async Task<bool> ProcessorReady(){try{using(var client=new WebClient()){client.Headers["Origin"]="http://127.0.0.1:4183";client.Headers["Content-Type"]="application/json";client.Headers["X-GRID-Client"]="processor";var body=await client.UploadStringTaskAsync("http://127.0.0.1:9393/pair","POST","{}");return body.Contains("grid-processor-bridge")&&body.Contains("\"version\":3");}}catch{return false;}}
  /// <summary>
  /// Kills only node processes whose executable is this install's runtime and whose command line
  /// mentions desktop.mjs, so unrelated node processes survive; a process that has already exited
  /// throws InvalidOperationException, and one whose module can't be read, such as an elevated one,
  /// throws Win32Exception; both are skipped.
  /// </summary>
  static void StopOldRuntime(string app){string node=Path.GetFullPath(Path.Combine(app,"runtime","node.exe"));foreach(Process p in Process.GetProcessesByName("node")){try{if(!string.Equals(p.MainModule.FileName,node,StringComparison.OrdinalIgnoreCase))continue;using(var s=new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId="+p.Id))foreach(ManagementObject o in s.Get()){if(Convert.ToString(o["CommandLine"]).IndexOf("desktop.mjs",StringComparison.OrdinalIgnoreCase)>=0){p.Kill();p.WaitForExit(5000);break;}}}catch(InvalidOperationException){}catch(System.ComponentModel.Win32Exception){}finally{p.Dispose();}}}

  /// <summary>
  /// Each entry's resolved path must lie under the app folder plus a separator, so an entry such as
  /// ../x is rejected before anything is written outside it.
  /// </summary>
  static string Install(string root){var app=Path.Combine(root,"app");Directory.CreateDirectory(app);using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream("app.zip"))using(var z=new ZipArchive(s,ZipArchiveMode.Read))foreach(var e in z.Entries){var target=Path.GetFullPath(Path.Combine(app,e.FullName));if(!target.StartsWith(Path.GetFullPath(app)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new Exception("Paket dosya yolu geçersiz.");Directory.CreateDirectory(Path.GetDirectoryName(target));using(var input=e.Open())using(var output=File.Create(target))input.CopyTo(output);}
    // The stream holds 5 property bytes, then an 8-byte little-endian length, so bytes 01 02 00 00
    // 00 00 00 00 give 513; -1 means the length is unknown. Output goes to a .new file and
    // replaces node.exe only after its hash matches, so a failed decode never overwrites a working
    // runtime; an old runtime still running from there is stopped first, as it locks the file.
    var runtime=Path.Combine(app,"runtime");Directory.CreateDirectory(runtime);var node=Path.Combine(runtime,"node.exe");if(!File.Exists(node)||Digest(node)!=NodeHash){var temp=node+".new";using(var input=Assembly.GetExecutingAssembly().GetManifestResourceStream("node.lzma"))using(var output=File.Create(temp)){var properties=new byte[5];if(input.Read(properties,0,5)!=5)throw new Exception("Çalışma ortamı eksik.");long size=0;for(int i=0;i<8;i++){int b=input.ReadByte();if(b<0)throw new Exception("Çalışma ortamı eksik.");size|=(long)b<<(8*i);}if(size!=-1&&size!=93381448)throw new Exception("Çalışma ortamı boyutu geçersiz.");var decoder=new Decoder();decoder.SetDecoderProperties(properties);decoder.Code(input,output,input.Length-input.Position,size,null);}if(Digest(temp)!=NodeHash)throw new Exception("Çalışma ortamı doğrulanamadı. Paketi yeniden indir.");StopOldRuntime(app);File.Copy(temp,node,true);File.Delete(temp);}return app;}
  /// <summary>
  /// Lowercase hex without dashes, the same form as NodeHash.
  /// </summary>
  static string Digest(string file){using(var s=File.OpenRead(file))using(var h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(s)).Replace("-","").ToLowerInvariant();}
  const string Url="http://127.0.0.1:4183/grid.html";
  static void Browse(){
    // Tries the 32-bit Program Files path first, then the 64-bit one.
    var edge=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),"Microsoft","Edge","Application","msedge.exe");
    if(!File.Exists(edge))edge=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"Microsoft","Edge","Application","msedge.exe");
    if(!File.Exists(edge)){MessageBox.Show("Microsoft Edge is required for the THREE Hub app window.","THREE Hub");return;}
    // A separate user-data folder keeps the app window's browser state apart from the user's
    // normal profile.
    string profile=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"THREE Hub","window-profile");
    Process.Start(new ProcessStartInfo(edge,"--app="+Url+" --user-data-dir=\""+profile+"\" --no-first-run --start-maximized"){UseShellExecute=false,CreateNoWindow=true});
  }
  Installer(){
    Text="THREE Hub · Kurulum";ClientSize=new Size(530,250);BackColor=Color.FromArgb(16,18,20);ForeColor=Color.White;Font=new Font("Segoe UI",10f);StartPosition=FormStartPosition.CenterScreen;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;
    Controls.Add(new Label{Text="THREE / FX LAB",Font=new Font("Segoe UI",23f,FontStyle.Bold),Location=new Point(26,22),AutoSize=true});
    status.Location=new Point(28,88);status.Size=new Size(470,80);status.Text="Uygulama ve gömülü çalışma ortamı hazırlanıyor…";Controls.Add(status);
    open.Text="FX Lab’i aç";open.Enabled=false;open.Location=new Point(28,184);open.Size=new Size(220,40);open.BackColor=Color.FromArgb(197,247,108);open.ForeColor=Color.Black;open.Click+=(s,e)=>Browse();Controls.Add(open);
    Shown+=async(s,e)=>{await Launch();};
  }
  /// <summary>
  /// Install runs on a worker thread so the form stays responsive. The copy is skipped when already
  /// running from the target, and shortcut failures are ignored.
  /// </summary>
  async Task Launch(){try{var root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"THREE Hub");var app=await Task.Run(()=>Install(root));var current=Application.ExecutablePath;var installed=Path.Combine(root,"THREE Hub.exe");if(!string.Equals(current,installed,StringComparison.OrdinalIgnoreCase))File.Copy(current,installed,true);try{dynamic shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));dynamic link=shell.CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"THREE Hub.lnk"));link.TargetPath=installed;link.WorkingDirectory=root;link.Save();}catch{}
      // Besides Install's stop when it replaces the runtime, the old runtime is stopped only when the
      // workspace check fails; if just the helper check fails, a new process is started without
      // stopping anything.
      if(!(await Ready()&&await ProcessorReady())){if(!await Ready())StopOldRuntime(app);
      // THREE_NO_BROWSER is set for the child process, and this method opens the window itself.
      var start=new ProcessStartInfo(Path.Combine(app,"runtime","node.exe"),"\""+Path.Combine(app,"desktop.mjs")+"\"");start.UseShellExecute=false;start.CreateNoWindow=true;start.WorkingDirectory=app;start.EnvironmentVariables["THREE_NO_BROWSER"]="1";Process.Start(start);
      // Up to 60 rounds with a 250 ms pause each, about 15 seconds plus request time, before
      // giving up.
      bool ready=false;for(int tries=0;tries<60;tries++){if(await Ready()&&await ProcessorReady()){ready=true;break;}await Task.Delay(250);}if(!ready)throw new Exception("Güncel çalışma alanı veya prosesör yardımcısı başlatılamadı. Açık eski yardımcıyı kapatıp THREE Hub’ı yeniden aç; 4183 ve 9393 portlarını kontrol et.");}status.Text="Hazır. Ek kurulum gerekmez. Plugin güncellemesi bekliyorsa Resolume’daki çalışmanı kaydedip kapat. Bu pencereyi kapatabilirsin; yardımcı arka planda çalışır.";open.Enabled=true;Browse();
    }catch(Exception x){status.Text="Kurulum tamamlanamadı: "+x.Message;}
  }
  /// <summary>
  /// With --verify-payload and a folder, it installs without a window and returns 0 or 1. Otherwise
  /// the mutex lets one instance per session show the form, and a second instance only opens the
  /// app window.
  /// </summary>
  [STAThread]static int Main(string[] args){if(args.Length==2&&args[0]=="--verify-payload"){try{Install(Path.GetFullPath(args[1]));return 0;}catch(Exception x){Console.Error.WriteLine(x.ToString());return 1;}}bool created;using(var once=new System.Threading.Mutex(true,@"Local\THREE-Hub-Installer-v3",out created)){if(!created){Browse();return 0;}Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new Installer());}return 0;}
}
