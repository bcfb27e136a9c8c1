/*
 * Saves one object of type T as XML at a fixed path and loads it back. Load returns null when the
 * file is absent. Save writes to a sibling ".tmp" file, flushes it to disk, reads it back, and
 * only then moves it over the real file.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace InputStitch {
sealed class RawKeyboardEvent{public int VirtualKey,ScanCode;public bool Extended,Down;}
sealed class AtomicXmlFileStore<T> where T:class{
 readonly string path;
 internal AtomicXmlFileStore(string fullPath){path=fullPath;}
 internal T Load(){if(!File.Exists(path))return null;using(var stream=File.OpenRead(path))return (T)new XmlSerializer(typeof(T)).Deserialize(stream);}
 internal void Save(T value){
  if(value==null)throw new ArgumentNullException("value");
  string directory=Path.GetDirectoryName(path);
  if(!string.IsNullOrWhiteSpace(directory))Directory.CreateDirectory(directory);
  string temp=path+".tmp";
  try{
   using(var stream=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None)){
    new XmlSerializer(typeof(T)).Serialize(stream,value);
    stream.Flush(true);
   }
   // If the written file cannot be deserialized, this throws before the existing file is touched.
   using(var verify=File.OpenRead(temp))new XmlSerializer(typeof(T)).Deserialize(verify);
   // File.Replace needs an existing destination, so the first save moves the file into place.
   if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);
  }finally{
   try{if(File.Exists(temp))File.Delete(temp);}catch{}
  }
 }
 internal void Clear(){if(File.Exists(path))File.Delete(path);}
}
}
