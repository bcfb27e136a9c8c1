/*
 * Points Windows shell shortcut (.lnk) files that target one executable at another, using the
 * WScript.Shell COM object through late-bound reflection. RetargetKnownFolders searches the
 * per-user and all-users desktop and Start Menu folders recursively and passes each folder's
 * shortcuts to Retarget. Each failure is logged and skipped.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace InputStitch {
internal static class UpdateShortcuts{
  internal static int Retarget(string[] paths,string oldPath,string newPath){
    int count=0;
    Type t=Type.GetTypeFromProgID("WScript.Shell");
    // If the ProgID is not registered, nothing changes and 0 is returned.
    if(t==null)return 0;
    object s=Activator.CreateInstance(t);
    try{
      foreach(string p in paths){
        object l=null;
        try{
          l=t.InvokeMember("CreateShortcut",System.Reflection.BindingFlags.InvokeMethod,null,s,new object[]{p});
          Type lt=l.GetType();
          string target=(string)lt.InvokeMember("TargetPath",System.Reflection.BindingFlags.GetProperty,null,l,null);
          // Both paths are normalised and compared case-insensitively, so shortcuts with no target
          // or another target are skipped.
          if(string.IsNullOrEmpty(target)||!string.Equals(Path.GetFullPath(target),Path.GetFullPath(oldPath),StringComparison.OrdinalIgnoreCase))continue;
          lt.InvokeMember("TargetPath",System.Reflection.BindingFlags.SetProperty,null,l,new object[]{newPath});
          string icon=(string)lt.InvokeMember("IconLocation",System.Reflection.BindingFlags.GetProperty,null,l,null);
          // Only the path part of "path,index" is swapped. For example, oldPath plus ",0" becomes
          // newPath plus ",0".
          if(icon.StartsWith(oldPath+",",StringComparison.OrdinalIgnoreCase))lt.InvokeMember("IconLocation",System.Reflection.BindingFlags.SetProperty,null,l,new object[]{newPath+icon.Substring(oldPath.Length)});
          lt.InvokeMember("Save",System.Reflection.BindingFlags.InvokeMethod,null,l,null);
          count++;
          // A shortcut named after the old executable is renamed to InputStitch.lnk unless that
          // name already exists. It is counted even if the rename is skipped.
          if(string.Equals(Path.GetFileNameWithoutExtension(p),Path.GetFileNameWithoutExtension(oldPath),StringComparison.OrdinalIgnoreCase)){
            string renamed=Path.Combine(Path.GetDirectoryName(p),"InputStitch.lnk");
            if(!string.Equals(p,renamed,StringComparison.OrdinalIgnoreCase)&&!File.Exists(renamed))File.Move(p,renamed);
          }
        }catch(Exception e){AppLog.Write("Update shortcut could not be retargeted: "+p,e);}
        finally{if(l!=null&&Marshal.IsComObject(l))Marshal.FinalReleaseComObject(l);}
      }
    }finally{if(Marshal.IsComObject(s))Marshal.FinalReleaseComObject(s);}
    return count;
  }
  internal static void RetargetKnownFolders(string oldPath,string newPath){
    Environment.SpecialFolder[] folders=new[]{Environment.SpecialFolder.DesktopDirectory,Environment.SpecialFolder.StartMenu,Environment.SpecialFolder.CommonDesktopDirectory,Environment.SpecialFolder.CommonStartMenu};
    foreach(var folder in folders){
      string dir=Environment.GetFolderPath(folder);
      if(string.IsNullOrEmpty(dir)||!Directory.Exists(dir))continue;
      try{Retarget(Directory.GetFiles(dir,"*.lnk",SearchOption.AllDirectories),oldPath,newPath);}
      catch(Exception e){AppLog.Write("Update shortcut folder could not be read",e);}
    }
  }
}
}
