/*
 * Bridges a phone reached over USB to a local TCP endpoint by running the Android adb tool from
 * the default SDK folder under local application data. Open needs exactly one ready device and
 * returns a loopback host and port, Remove tears a forward down, and both go through adb processes
 * with time limits.
 */
using System.Diagnostics;
namespace SoloCamera.Windows;
public static class UsbForward
{
 /// <summary>
 /// Cleanup is best effort: all errors are swallowed, and adb is killed if it runs past two
 /// seconds.
 /// </summary>
 public static void Remove(int port){try{string adb=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Android","Sdk","platform-tools","adb.exe");var start=new ProcessStartInfo(adb){UseShellExecute=false,CreateNoWindow=true};start.ArgumentList.Add("forward");start.ArgumentList.Add("--remove");start.ArgumentList.Add("tcp:"+port);using var process=Process.Start(start);if(process is not null&&!process.WaitForExit(2000))process.Kill();}catch{}}
 public static(string Host,int Port)Open(int phonePort){string adb=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Android","Sdk","platform-tools","adb.exe");
  if(!File.Exists(adb))throw new IOException("USB needs Android platform-tools (adb). Install platform-tools or use Wi-Fi/hotspot pairing.");
  // Only lines whose state is "device" count, so unauthorized or offline phones are excluded;
  // TrimEnd strips a trailing carriage return.
  string[]devs=Run(adb,["devices"]).Split('\n').Where(x=>x.TrimEnd().EndsWith("\tdevice",StringComparison.Ordinal)).Select(x=>x.Split('\t')[0]).ToArray();
  if(devs.Length!=1)throw new IOException("Connect one unlocked USB phone and approve USB debugging on it, or use Wi-Fi/hotspot.");
  // Host port tcp:0 lets adb pick a free port and print it, and that printed number is parsed
  // here.
  if(!int.TryParse(Run(adb,["-s",devs[0],"forward","tcp:0","tcp:"+phonePort]),out int hostPort)||hostPort<1)throw new IOException("USB port forwarding failed");return("127.0.0.1",hostPort);}
 /// <summary>
 /// Both output streams are read at once so a full pipe cannot stall the wait. A run past seven
 /// seconds is killed, and a nonzero exit throws the stderr text.
 /// </summary>
 static string Run(string adb,string[] args){var start=new ProcessStartInfo(adb){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};foreach(string argument in args)start.ArgumentList.Add(argument);using var process=Process.Start(start)??throw new IOException("Cannot start USB bridge");var output=process.StandardOutput.ReadToEndAsync();var error=process.StandardError.ReadToEndAsync();if(!process.WaitForExit(7000)){process.Kill();throw new IOException("USB bridge timed out");}if(process.ExitCode!=0)throw new IOException(error.GetAwaiter().GetResult());return output.GetAwaiter().GetResult().Trim();}
}
