/*
 * Scans the launcher's instances folder for instances that match one fixed setup or that already
 * contain the Drift client, then installs or removes the client by running an embedded PowerShell
 * script. FindInstances gives each Instance the folder name as Id and uses CanInstall to say
 * whether the setup matches. Install and Uninstall both call Run. Run extracts the script, and the
 * payload jar when installing, into a new temporary folder. It runs the script in powershell.exe
 * and returns its standard output. A non-zero exit becomes an exception, and the folder is deleted
 * afterwards in every case.
 */
using System;using System.Collections.Generic;using System.Diagnostics;using System.IO;using System.Reflection;using System.Text;using System.Threading.Tasks;using System.Web.Script.Serialization;
namespace Drift.Setup {
 internal sealed class Instance {public string Id;public string Name;public bool CanInstall;public bool HasFluo;public override string ToString(){return Name==Id?Name:Name+" ("+Id+")";}}
 internal static class Installer {
  public static List<Instance> FindInstances(string root) {
   List<Instance> result=new List<Instance>();string instances=Path.Combine(root,"instances");if(!Directory.Exists(instances))return result;
   foreach(string directory in Directory.GetDirectories(instances)) {
    try {
     // Removing carriage returns lets the line match work for both CRLF and LF files. A directory
     // without a OneSix config is skipped.
     string config=File.ReadAllText(Path.Combine(directory,"instance.cfg"));if(!config.Replace("\r","").Contains("InstanceType=OneSix\n"))continue;
     Dictionary<string,object> pack=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(Path.Combine(directory,"mmc-pack.json")));
     bool minecraft=false;bool lwjgl=false;bool onlyStandardComponents=true;bool hasFluo=false;
     foreach(Dictionary<string,object> component in (System.Collections.IEnumerable)pack["components"]) {
      // If a component has no "version" key, its "cachedVersion" is used instead. If neither
      // exists, version stays null and the version checks below fail.
      string uid=(string)component["uid"];object version;if(!component.TryGetValue("version",out version))component.TryGetValue("cachedVersion",out version);
      if(uid=="net.minecraft")minecraft=(string)version=="1.8.9";
      else if(uid=="org.lwjgl")lwjgl=(string)version=="2.9.4-nightly-20150209";
      else if(uid=="dev.drift.client")hasFluo=true;
      else onlyStandardComponents=false;
     }
     // The client also counts as present if its patch file or its library jar is on disk, even
     // when the pack does not list it.
     hasFluo=hasFluo || File.Exists(Path.Combine(directory,"patches","dev.drift.client.json")) || File.Exists(Path.Combine(directory,"libraries","drift-client-1.0.0.jar"));
     // An instance that has the client but does not match the setup is still listed, with
     // CanInstall false.
     bool compatible=minecraft && lwjgl && onlyStandardComponents;if(!compatible && !hasFluo)continue;
     string id=Path.GetFileName(directory);string name=id;
     // If several name= lines exist, the last one wins.
     foreach(string line in config.Split('\n'))if(line.StartsWith("name=",StringComparison.Ordinal))name=line.Substring(5).Trim();
     // A name that is blank or whitespace falls back to the folder name.
     result.Add(new Instance {Id = id,Name=string.IsNullOrWhiteSpace(name)?id:name,CanInstall=compatible,HasFluo=hasFluo});
    }catch(IOException){
    }catch(UnauthorizedAccessException){
    }catch(ArgumentException){
    }catch(InvalidCastException){
    }catch(KeyNotFoundException){}
   }
   // Sorting is by display name and ignores case.
   result.Sort(delegate(Instance a,Instance b){return StringComparer.OrdinalIgnoreCase.Compare(a.Name,b.Name);});return result;
  }
  /// <summary>
  /// FileMode.CreateNew throws if the destination already exists. Run avoids this by giving each
  /// call its own folder.
  /// </summary>
  public static void ExtractResource(string name,string destination){using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream(name)){if(s==null)throw new InvalidOperationException("The installer is incomplete. Download a fresh copy.");using(FileStream output=new FileStream(destination,FileMode.CreateNew))s.CopyTo(output);}}
  public static Task<string> Install(string root,string instance) { return Run(root,instance,false); }
  public static Task<string> Uninstall(string root,string instance) { return Run(root,instance,true); }
  private static async Task<string> Run(string root,string instance,bool uninstall) {
   // A new GUID folder keeps concurrent or repeated runs from colliding.
   string temporary=Path.Combine(Path.GetTempPath(),"DriftSetup",Guid.NewGuid().ToString("N"));Directory.CreateDirectory(temporary);
   try {
    string script=Path.Combine(temporary,"install.ps1");string jar=Path.Combine(temporary,"client-1.0.0.jar");ExtractResource("Drift.InstallScript",script);
    if(!uninstall)ExtractResource("Drift.Payload",jar);
    // When the script throws, its message goes to standard error and the process exits with 1.
    // Success exits with 0. Every path and id is passed through Literal.
    string command="$ErrorActionPreference='Stop'; $ProgressPreference='SilentlyContinue'; $env:PSModulePath=(Join-Path $PSHOME 'Modules')+';'+$env:PSModulePath; [Console]::OutputEncoding=[Text.Encoding]::UTF8; try { & "+Literal(script)
     +" -FreeSmDirectory "+Literal(root)+" -InstanceId "+Literal(instance)+(uninstall?" -Uninstall":" -PayloadJar "+Literal(jar))+"; exit 0 } catch { [Console]::Error.WriteLine($_.Exception.Message); exit 1 }";
    // EncodedCommand takes Base64 of UTF-16LE text, so the command needs no quoting on the command
    // line.
    ProcessStartInfo info=new ProcessStartInfo {FileName=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),@"WindowsPowerShell\v1.0\powershell.exe"),
     Arguments="-NoLogo -NoProfile -NonInteractive -OutputFormat Text -ExecutionPolicy Bypass -EncodedCommand "+Convert.ToBase64String(Encoding.Unicode.GetBytes(command)),
     UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8,WorkingDirectory=temporary};
    using(Process process=Process.Start(info)) {
     // Both streams are read at the same time before waiting for exit, so neither pipe can fill
     // and block the child process.
     Task<string> output=process.StandardOutput.ReadToEndAsync();Task<string> error=process.StandardError.ReadToEndAsync();
     await Task.WhenAll(output,error);await Task.Run(delegate{process.WaitForExit();});
     // The error stream is preferred as the message. When it is empty, a generic message followed
     // by the standard output is used.
     if(process.ExitCode!=0)throw new InvalidOperationException(string.IsNullOrWhiteSpace(error.Result)?(uninstall?"Uninstallation":"Installation")+" did not finish.\r\n"+output.Result:error.Result.Trim());
     return output.Result;
    }
   } finally { try { Directory.Delete(temporary,true); } catch(IOException){ } catch(UnauthorizedAccessException){ } }
  }
  /// <summary>
  /// Wraps the value in single quotes and doubles each apostrophe, and each of the curly
  /// single-quote forms. For example, O'Neil becomes 'O''Neil'.
  /// </summary>
  private static string Literal(string value){return "'"+value.Replace("'","''").Replace("\u2018","\u2018\u2018").Replace("\u2019","\u2019\u2019").Replace("\u201A","\u201A\u201A").Replace("\u201B","\u201B\u201B")+"'";}
 }
}
