using System.Diagnostics;
namespace SoloCamera.Windows;
public static class UsbForward
{
 /// <summary>
 /// Best-effort: any error is swallowed.
 /// </summary>
 public static void Remove(int port){try{string adb=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Android","Sdk","platform-tools","adb.exe");var p=new ProcessStartInfo(adb){UseShellExecute=false,CreateNoWindow=true};p.ArgumentList.Add("forward");p.ArgumentList.Add("--remove");p.ArgumentList.Add("tcp:"+port);using var x=Process.Start(p);if(x is not null&&!x.WaitForExit(2000))x.Kill();}catch{}}
 public static(string Host,int Port)Open(int phonePort){string adb=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Android","Sdk","platform-tools","adb.exe");
  if(!File.Exists(adb))throw new IOException("USB needs Android platform-tools (adb). Install platform-tools or use Wi-Fi/hotspot pairing.");
  // Only "device" state counts; unauthorized or offline phones are excluded.
  string[]devs=Run(adb,["devices"]).Split('\n').Where(x=>x.TrimEnd().EndsWith("\tdevice",StringComparison.Ordinal)).Select(x=>x.Split('\t')[0]).ToArray();
  if(devs.Length!=1)throw new IOException("Connect one unlocked USB phone and approve USB debugging on it, or use Wi-Fi/hotspot.");
  // Local port tcp:0 lets adb pick a free host port and print it; output that isn't a positive
  // number is treated as failure.
  if(!int.TryParse(Run(adb,["-s",devs[0],"forward","tcp:0","tcp:"+phonePort]),out int hostPort)||hostPort<1)throw new IOException("USB port forwarding failed");return("127.0.0.1",hostPort);}
 /// <summary>
 /// Both streams are read before waiting, so a full output pipe cannot stall adb until the 7-second
 /// timeout.
 /// </summary>
 static string Run(string adb,string[] args){var p=new ProcessStartInfo(adb){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};foreach(string x in args)p.ArgumentList.Add(x);using var h=Process.Start(p)??throw new IOException("Cannot start USB bridge");var o=h.StandardOutput.ReadToEndAsync();var e=h.StandardError.ReadToEndAsync();if(!h.WaitForExit(7000)){h.Kill();throw new IOException("USB bridge timed out");}if(h.ExitCode!=0)throw new IOException(e.GetAwaiter().GetResult());return o.GetAwaiter().GetResult().Trim();}
}
