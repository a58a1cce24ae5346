/*
 * Runs a one-file-at-a-time transfer over a relay session, acting as both sender and receiver.
 * Offer sends file_offer with a fresh id. When the peer's file_accept reaches Handle, a background
 * thread streams the file as base64 chunks of up to 64 KB with offsets, then sends file_end
 * carrying a SHA-256 hex digest. The receiver writes chunks to a .part file beside the chosen
 * path, hashing as it goes. It renames that file only after size and digest match, then answers
 * file_done. outgoingId serves both as the busy flag for Offer and as the cancel signal the
 * sending thread polls.
 */
using System; using System.Collections.Generic; using System.IO; using System.Security.Cryptography; using System.Threading; using System.Windows.Forms;
namespace Dordavio {
 sealed class FileTransfers:IDisposable {
  RelayClient client;string session;IWin32Window owner;Action<string>status;volatile bool stopped;volatile string outgoingId;string outgoingPath,incomingId,incomingPath,temporary;long outgoingSize,incomingSize,received;FileStream incoming;SHA256 incomingHash;
  public FileTransfers(RelayClient c,string s,IWin32Window window,Action<string> update){client=c;session=s;owner=window;status=update;}
  void Send(string type,params object[]values){var m=Message.New(type,values);m["session"]=session;client.Send(m);}
  public void Offer(){
   if(outgoingId!=null){status("Дождитесь завершения текущей отправки");return;}
   using(OpenFileDialog d=new OpenFileDialog{Title="Выберите файл для передачи",CheckFileExists=true}){
    if(d.ShowDialog(owner)!=DialogResult.OK||stopped)return;
    FileInfo f=new FileInfo(d.FileName);
    if(f.Length>1024L*1024*1024){status("Максимальный размер файла — 1 ГБ");return;}
    if(f.Name.Length>180){status("Имя файла должно быть короче 181 символа");return;}
    outgoingId=Guid.NewGuid().ToString("N");outgoingPath=f.FullName;outgoingSize=f.Length;
    Send("file_offer","file",outgoingId,"name",f.Name,"size",f.Length);
    status("Ожидание согласия на приём: "+f.Name);
   }
  }
  public void Handle(Dictionary<string,object> message){
   var kind=Message.Text(message,"type");var id=Message.Text(message,"file");
   try{
    if(kind=="file_offer"){
     if(incoming!=null){Send("file_cancel","file",id);return;}
     string name=Path.GetFileName(Message.Text(message,"name"));
     // Rejects a name that differs from its own file-name part, so "..\x.txt" (reduced to "x.txt")
     // is refused, as are invalid characters and trailing dots or spaces.
     if(name!=Message.Text(message,"name")||name.IndexOfAny(Path.GetInvalidFileNameChars())>=0||name.EndsWith(".")||name.EndsWith(" ")){Send("file_cancel","file",id);return;}
     using(SaveFileDialog d=new SaveFileDialog{Title="Принять файл: "+name+" ("+Size(Message.Long(message,"size"))+")",FileName=name,OverwritePrompt=true,AddExtension=false}){
      if(d.ShowDialog(owner)!=DialogResult.OK||stopped){if(!stopped)Send("file_cancel","file",id);return;}
      // An existing target is refused even after the overwrite prompt, so the final File.Move is
      // never asked to replace a file.
      if(File.Exists(d.FileName)){status("Файл уже существует. Повторите отправку и выберите другое имя.");Send("file_cancel","file",id);return;}
      incomingPath=d.FileName;temporary=incomingPath+"."+Guid.NewGuid().ToString("N")+".part";
      incoming=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None);
      incomingHash=SHA256.Create();incomingSize=Message.Long(message,"size");received=0;incomingId=id;
      Send("file_accept","file",id);status("Получение: "+name);
     }
    }else if(kind=="file_accept"&&id==outgoingId){
     string path=outgoingPath;long expected=outgoingSize;
     // Path and size are copied to locals so the thread works with the values in effect at
     // acceptance.
     new Thread(()=>SendFile(id,path,expected)){IsBackground=true}.Start();
    }else if(kind=="file_chunk"&&id==incomingId){
     byte[]data=Convert.FromBase64String(Message.Text(message,"data"));
     // Chunks must arrive in order. After two full chunks, received is 131072, so the next must
     // claim offset 131072, carry at most 65536 bytes and not pass the offered size. Otherwise the
     // catch cancels and deletes the partial file.
     if(Message.Long(message,"offset")!=received||data.Length>65536||received+data.Length>incomingSize)throw new IOException("Неверный размер файла");
     incoming.Write(data,0,data.Length);incomingHash.TransformBlock(data,0,data.Length,data,0);received+=data.Length;
     status("Получено "+Size(received)+" из "+Size(incomingSize));
    }else if(kind=="file_end"&&id==incomingId){
     incomingHash.TransformFinalBlock(new byte[0],0,0);
     // Both the byte count and the hex digest must match before the file is kept.
     if(received!=incomingSize||Message.Hex(incomingHash.Hash)!=Message.Text(message,"sha256"))throw new IOException("Контрольная сумма файла не совпадает");
     incoming.Dispose();incoming=null;incomingHash.Dispose();incomingHash=null;
     File.Move(temporary,incomingPath);temporary=null;incomingId=null;Send("file_done","file",id);status("Файл сохранён: "+incomingPath);
    }else if(kind=="file_done"&&id==outgoingId){outgoingId=null;status("Файл доставлен и проверен (SHA-256)");}
    else if(kind=="file_cancel"){if(id==incomingId)ClearIncoming();if(id==outgoingId)outgoingId=null;status("Передача файла отменена");}
   }catch(Exception ex){ClearIncoming();client.TrySend(Message.New("file_cancel","session",session,"file",id));status("Ошибка передачи: "+ex.Message);}
  }
  void SendFile(string id,string path,long expected){
   try{
    using(FileStream file=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))
    using(SHA256 hash=SHA256.Create()){
     // The file must still have the size announced in the offer.
     if(file.Length!=expected)throw new IOException("Файл изменился; повторите отправку");
     byte[]buffer=new byte[65536];long offset=0;int n;
     while(!stopped&&outgoingId==id&&(n=file.Read(buffer,0,buffer.Length))>0){
      while(!stopped&&outgoingId==id&&client.Pending>3)Thread.Sleep(20);
      if(stopped||outgoingId!=id)return;
      hash.TransformBlock(buffer,0,n,buffer,0);Send("file_chunk","file",id,"offset",offset,"data",Convert.ToBase64String(buffer,0,n));offset+=n;
      status("Отправлено "+Size(offset)+" из "+Size(expected));Thread.Sleep(12);
     }
     if(stopped||outgoingId!=id)return;
     hash.TransformFinalBlock(new byte[0],0,0);Send("file_end","file",id,"sha256",Message.Hex(hash.Hash));status("Проверка доставленного файла…");
    }
   }catch(Exception ex){outgoingId=null;client.TrySend(Message.New("file_cancel","session",session,"file",id));status("Ошибка отправки: "+ex.Message);}
  }
  /// <summary>
  /// Below 1048576 bytes shows kilobytes, otherwise megabytes, with one decimal: 1536 gives 1.5 КБ
  /// and 3145728 gives 3.0 МБ.
  /// </summary>
  static string Size(long bytes){if(bytes<1048576)return (bytes/1024.0).ToString("0.0")+" КБ";return (bytes/1048576.0).ToString("0.0")+" МБ";}
  void ClearIncoming(){if(incoming!=null)incoming.Dispose();incoming=null;if(incomingHash!=null)incomingHash.Dispose();incomingHash=null;if(temporary!=null){try{File.Delete(temporary);}catch(IOException){}}incomingId=null;temporary=null;}
  /// <summary>
  /// Setting stopped and clearing outgoingId ends the sending loop at its next check, and the
  /// incoming .part file is deleted.
  /// </summary>
  public void Dispose(){stopped=true;outgoingId=null;ClearIncoming();}
 }
}
