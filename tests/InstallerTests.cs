/*
 * Tests the installer executable, which is loaded by reflection from the test output folder. The
 * payload tests run it under mono with --verify-payload against a temporary folder, then check the
 * exit code, the extracted files and the SHA-256 of node.exe against the installer's NodeHash
 * constant. The window tests share one FirstInstance fixture. It starts the node stub app, waits
 * for its ports, runs Installer.Main on an STA thread and reads the form's private fields. Tests
 * run one at a time because Data changes the process-wide environment and current directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization=true)]

static class Hub{
  public static readonly string Exe=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"THREE Hub.exe");
  public static readonly Type Installer=Assembly.LoadFrom(Exe).GetType("Installer");
  /// <summary>
  /// GetRawConstantValue only works while NodeHash is declared const; a static readonly field would
  /// make this initializer throw.
  /// </summary>
  public static readonly string NodeHash=(string)Installer.GetField("NodeHash",BindingFlags.NonPublic|BindingFlags.Static).GetRawConstantValue();
  /// <summary>
  /// Walks up from the output folder to the nearest ancestor that contains a stubs folder.
  /// </summary>
  public static string Stubs(){var d=new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);while(!Directory.Exists(Path.Combine(d.FullName,"stubs")))d=d.Parent;return Path.Combine(d.FullName,"stubs");}
  // Each run first deletes the last run's folders, each with a 93 MB runtime.
  static readonly string Scratch=Path.Combine(Path.GetTempPath(),"threehub-tests");
  /// <summary>
  /// The Scratch initializer runs before this constructor, and both run before any other Hub member
  /// is used, so old folders are gone before Temp makes new ones.
  /// </summary>
  static Hub(){if(Directory.Exists(Scratch))Directory.Delete(Scratch,true);}
  /// <summary>
  /// Each call makes a new GUID-named folder, so no test sees another test's files.
  /// </summary>
  public static string Temp(){var d=Path.Combine(Scratch,Guid.NewGuid().ToString("N"));Directory.CreateDirectory(d);return d;}
  // Window tests start from stubs/, where Browse finds the Edge stand-in, with local app data in a new folder.
  public static string Data(){var data=Temp();Environment.SetEnvironmentVariable("XDG_DATA_HOME",data);Directory.SetCurrentDirectory(Stubs());return Path.Combine(data,"THREE Hub");}
  /// <summary>
  /// Polls every 100 ms and returns false on timeout instead of throwing, so callers that ignore
  /// the result just carry on.
  /// </summary>
  public static bool Until(Func<bool> done,int seconds){var end=DateTime.UtcNow.AddSeconds(seconds);while(!done()){if(DateTime.UtcNow>end)return false;Thread.Sleep(100);}return true;}
  public static int Main(){return (int)Installer.GetMethod("Main",BindingFlags.NonPublic|BindingFlags.Static).Invoke(null,new object[]{new string[0]});}
}

public class PayloadTests{
  static string Digest(string file){using(var s=File.OpenRead(file))using(var h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(s)).Replace("-","").ToLowerInvariant();}
  /// <summary>
  /// Stderr is read to its end before WaitForExit, so a full error pipe cannot block the child
  /// while the test waits on it.
  /// </summary>
  static int Verify(string exe,string dir,out string error){var p=Process.Start(new ProcessStartInfo("mono","\""+exe+"\" --verify-payload \""+dir+"\""){UseShellExecute=false,RedirectStandardError=true});error=p.StandardError.ReadToEnd();p.WaitForExit();return p.ExitCode;}

  [Fact] public void VerifyPayloadFromTheExeAloneInstallsTheCheckedRuntime(){
    // The exe is copied alone into an empty folder, so the payload has to come from the exe
    // itself.
    var alone=Path.Combine(Hub.Temp(),"THREE Hub.exe");File.Copy(Hub.Exe,alone);var root=Hub.Temp();
    Assert.Equal(0,Verify(alone,root,out var error));
    Assert.True(File.Exists(Path.Combine(root,"app","desktop.mjs")));
    Assert.Equal(Hub.NodeHash,Digest(Path.Combine(root,"app","runtime","node.exe")));
  }
  [Fact] public void AnExistingRuntimeWithOtherContentIsReplaced(){
    var root=Hub.Temp();var runtime=Path.Combine(root,"app","runtime");Directory.CreateDirectory(runtime);File.WriteAllText(Path.Combine(runtime,"node.exe"),"old");
    Assert.Equal(0,Verify(Hub.Exe,root,out var error));
    Assert.Equal(Hub.NodeHash,Digest(Path.Combine(runtime,"node.exe")));
    Assert.False(File.Exists(Path.Combine(runtime,"node.exe.new")));
  }
  [Fact] public void AFolderThatCantBeWrittenExitsOneWithTheError(){
    // An existing file is passed as the install root, so creating folders under it must fail.
    var file=Path.Combine(Hub.Temp(),"file");File.WriteAllText(file,"");
    Assert.Equal(1,Verify(Hub.Exe,file,out var error));
    Assert.Contains("IOException",error);
  }
  [Fact] public void ASecondInstanceOnlyOpensTheAppWindow(){
    var root=Hub.Data();
    // This test owns the named mutex, so Main should act as a second instance. It is expected to
    // return 0 without showing a form and only open the app window.
    using(var once=new Mutex(true,@"Local\THREE-Hub-Installer-v3",out var created))try{
      Assert.True(created);
      Assert.Equal(0,Hub.Main());
      Assert.Empty(Application.OpenForms);
      Assert.True(Hub.Until(()=>Directory.Exists(Path.Combine(root,"window-profile")),10));
    }finally{once.ReleaseMutex();}
  }
}

// Mono runs one WinForms message loop a process, so both window tests share the first instance that Main shows.
public sealed class FirstInstance:IDisposable{
  /// <summary>
  /// Field initializers run before the constructor body, so Data has already set the environment
  /// and current directory before node and Main start.
  /// </summary>
  public readonly string Root=Hub.Data();public Form Form;readonly Process app;readonly Thread main=new Thread(()=>Hub.Main());
  public FirstInstance(){
    app=Process.Start(new ProcessStartInfo("node","desktop.mjs"){WorkingDirectory=Path.Combine(Hub.Stubs(),"app"),UseShellExecute=false});
    // The results of Until are ignored. If the constructor throws, no instance exists to be
    // disposed, so it cleans up node and the thread itself before rethrowing.
    try{Hub.Until(()=>Answers(4183)&&Answers(9393),10);main.SetApartmentState(ApartmentState.STA);main.Start();Hub.Until(()=>Application.OpenForms.Count>0,30);Form=Application.OpenForms[0];Hub.Until(()=>Get<Label>("status").Text.StartsWith("Hazır"),60);}catch{Dispose();throw;}
  }
  static bool Answers(int port){try{using(new TcpClient("127.0.0.1",port))return true;}catch(SocketException){return false;}}
  /// <summary>
  /// Reads a private instance field of the shown Installer form by name.
  /// </summary>
  public T Get<T>(string field){return (T)Hub.Installer.GetField(field,BindingFlags.NonPublic|BindingFlags.Instance).GetValue(Form);}
  /// <summary>
  /// Form.Invoke runs the call on the UI thread and blocks until it returns.
  /// </summary>
  public R On<R>(Func<R> call){return (R)Form.Invoke(call);}
  /// <summary>
  /// Closing the form ends Main's message loop so the thread can join. The wait is capped at 10 s
  /// before node is killed.
  /// </summary>
  public void Dispose(){if(Form!=null)Form.Invoke(new Action(Form.Close));main.Join(10000);app.Kill();app.WaitForExit();}
}

public class WindowTests:IClassFixture<FirstInstance>{
  readonly FirstInstance first;readonly string profile;
  public WindowTests(FirstInstance first){this.first=first;profile=Path.Combine(first.Root,"window-profile");}

  [Fact] public void InstallAndLaunchReachReadyAndOpenTheAppWindow(){
    Assert.StartsWith("Hazır",first.On(()=>first.Get<Label>("status").Text));
    Assert.True(first.On(()=>first.Get<Button>("open").Enabled));
    Assert.True(File.Exists(Path.Combine(first.Root,"THREE Hub.exe")));
    Assert.True(File.Exists(Path.Combine(first.Root,"app","desktop.mjs")));
    Assert.True(Hub.Until(()=>Directory.Exists(profile),10));
  }
  [Fact] public void TheEnabledButtonOpensTheAppWindowAgain(){
    // The profile folder is deleted first, so its reappearance shows that the click opened the
    // window.
    Assert.True(Hub.Until(()=>Directory.Exists(profile),10));Directory.Delete(profile);
    Assert.True(first.On(()=>first.Get<Button>("open").Enabled));
    // Returns 0 only because On needs a result type.
    first.On(()=>{first.Get<Button>("open").PerformClick();return 0;});
    Assert.True(Hub.Until(()=>Directory.Exists(profile),10));
  }
}
