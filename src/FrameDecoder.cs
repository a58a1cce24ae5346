/*
 * Decodes remote-screen frames on one background thread, keeping only the newest. Submit
 * overwrites a single pending slot and signals the worker, so an older frame not yet decoded is
 * dropped. The worker decodes outside the lock, then swaps the result into ready, disposing any
 * bitmap nobody took. Take hands the bitmap, its sequence and any error message to the caller, who
 * then owns the bitmap.
 */
using System; using System.Collections.Generic; using System.Drawing; using System.IO; using System.Threading;

namespace Dordavio {
 sealed class FrameDecoder : IDisposable {
  readonly Func<Dictionary<string,object>, Bitmap> decode;
  readonly object gate = new object();
  readonly AutoResetEvent wake = new AutoResetEvent(false);
  Dictionary<string,object> pending;
  Bitmap ready;
  int readySequence;
  string error;
  bool stopped;
  public FrameDecoder(Func<Dictionary<string,object>, Bitmap> decoder = null) {
   decode = decoder ?? Decode;
   new Thread(Work){IsBackground=true,Name="DordaVio frame decoder"}.Start();
  }
  public void Submit(Dictionary<string,object> message) {
   lock (gate) {
    // Refusing after stop keeps Submit from signalling the event that the worker disposes on exit.
    if (stopped) return;
    pending = message;
    wake.Set();
   }
  }
  public Bitmap Take(out string failure) {
   int ignored;
   return Take(out failure, out ignored);
  }
  public Bitmap Take(out string failure, out int sequence) {
   lock (gate) {
    Bitmap image = ready;
    ready = null;
    failure = error;
    error = null;
    sequence = readySequence;
    return image;
   }
  }
  void Work() {
   try {
    for (;;) {
     wake.WaitOne();
     Dictionary<string,object> message;
     lock (gate) {
      if (stopped) return;
      message = pending;
      pending = null;
     }
     // A second Set during decoding leaves the event signalled after its frame was already taken,
     // so pending can be null here.
     if (message == null) continue;
     Bitmap image;
     int id;
     try {
      id = message.ContainsKey("sequence") ? Message.Int(message, "sequence") : 0;
      image = decode(message);
     } catch (Exception ex) {
      DiagnosticLog.Write("frame.decode.failed", ex);
      lock (gate) if (!stopped) error = "Не удалось прочитать кадр удалённого экрана.";
      continue;
     }
     lock (gate) {
      // After Dispose nobody will take this bitmap, so it is freed here.
      if (stopped) { image.Dispose(); return; }
      if (ready != null) ready.Dispose();
      ready = image;
      readySequence = id;
     }
    }
   } catch (Exception ex) {
    DiagnosticLog.Write("frame.worker.failed", ex);
    lock (gate) { stopped = true; pending = null; error = "Обработка экрана остановлена. Подробности — в журнале ошибок."; }
   } finally { wake.Dispose(); }
  }
  static Bitmap Decode(Dictionary<string,object> message) {
   byte[] data=Convert.FromBase64String(Message.Text(message,"data"));
   FrameValidator.Validate(data,Message.Int(message,"width"),Message.Int(message,"height"));
   using(MemoryStream stream=new MemoryStream(data))
   using(Image image=Image.FromStream(stream)) {
    if(image.Width!=Message.Int(message,"width")||image.Height!=Message.Int(message,"height"))throw new IOException("Неверный размер кадра");
    // Copies the image into a Bitmap independent of the stream, which is closed when the using
    // blocks end.
    return new Bitmap(image);
   }
  }
  public void Dispose() {
   lock (gate) {
    // The last untaken bitmap is freed even on repeated calls, and the first call also wakes the
    // worker so it can exit.
    if (ready != null) { ready.Dispose(); ready = null; }
    if (stopped) return;
    stopped = true;
    pending = null;
    wake.Set();
   }
  }
 }
}
