using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization=true)]

static class Hub{
  public static readonly string Exe=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"THREE Hub.exe");
  public static readonly Type Installer=Assembly.LoadFrom(Exe).GetType("Installer");
  public static readonly string NodeHash=(string)Installer.GetField("NodeHash",BindingFlags.NonPublic|BindingFlags.Static).GetRawConstantValue();
  public static string Temp(){var d=Path.Combine(Path.GetTempPath(),"threehub-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(d);return d;}
}

public class PayloadTests{
  static string Digest(string file){using(var s=File.OpenRead(file))using(var h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(s)).Replace("-","").ToLowerInvariant();}
  static int Verify(string exe,string dir,out string error){var p=Process.Start(new ProcessStartInfo("mono","\""+exe+"\" --verify-payload \""+dir+"\""){UseShellExecute=false,RedirectStandardError=true});error=p.StandardError.ReadToEnd();p.WaitForExit();return p.ExitCode;}

  [Fact] public void VerifyPayloadFromTheExeAloneInstallsTheCheckedRuntime(){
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
    var file=Path.Combine(Hub.Temp(),"file");File.WriteAllText(file,"");
    Assert.Equal(1,Verify(Hub.Exe,file,out var error));
    Assert.Contains("IOException",error);
  }
}
