/*
 * Holds the job record written to job.json and the folder rules for updates: a per-user root, a
 * job-folder check, a 64 KiB read limit and a size-bounded log.
 */
using System;
using System.IO;

namespace NudgeLink {
 public class UpdateJob{
  public string Target,Nonce;
  public int ParentId;
  public long ParentStartTicks;
 }
 public static class UpdatePaths{
  public static string Root{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"CaldaNex","NudgeLink","updates");}}
  /// <summary>
  /// Returns the full path only for a direct child of Root named as 32 hex digits (Guid format N);
  /// a junction or symbolic link is rejected even when its name fits.
  /// </summary>
  public static string ValidateJobDirectory(string directory){string full=Path.GetFullPath(directory);string parent=Path.GetDirectoryName(full);Guid id;if(!String.Equals(parent,Path.GetFullPath(Root),StringComparison.OrdinalIgnoreCase)||!Guid.TryParseExact(Path.GetFileName(full),"N",out id))throw new InvalidDataException("Μη έγκυρος φάκελος ενημέρωσης.");if((File.GetAttributes(full)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Μη έγκυρος φάκελος ενημέρωσης.");return full;}
  public static string ReadSmall(string path){if(new FileInfo(path).Length>65536)throw new InvalidDataException("Μη έγκυρο αρχείο ενημέρωσης.");return File.ReadAllText(path,System.Text.Encoding.UTF8);}
  /// <summary>
  /// The log is emptied once it passes 262,144 bytes, and every logging error is swallowed.
  /// </summary>
  public static void Log(string text){try{Directory.CreateDirectory(Root);string p=Path.Combine(Root,"updater.log");if(File.Exists(p)&&new FileInfo(p).Length>262144)File.WriteAllText(p,String.Empty);File.AppendAllText(p,DateTime.Now.ToString("s")+" "+text+Environment.NewLine);}catch{}}
 }
}
