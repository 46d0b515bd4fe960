/*
 * Accepts records from game code into a bounded in-memory queue under one lock, and a single
 * background thread writes them as one JSON object per line into rolling segment files. Every
 * enqueue attempt takes a sequence number, so gaps in the written sequences mark drops. The worker
 * drains up to 128 entries per pass, flushes the stream, then publishes the highest completed
 * sequence. Flush and BeginFlush callers compare that sequence against the last accepted sequence
 * they captured. A seal is a counted request that the worker answers by raising sealFinished to
 * match sealRequested.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace ValheimLogExporter {
 // Game thread enqueues immutable EWP records; close only requests a stop.
 // The dedicated thread owns all file descriptors, drains pending work, and leaves no live descriptor.
 internal sealed class EwpTraceWriter : IDisposable {
  readonly object gate = new object(); readonly Queue<Entry> queue = new Queue<Entry>();
  readonly Thread worker; readonly string directory, process; readonly string writerId = Guid.NewGuid().ToString("N");
  readonly int capacity; readonly HashSet<string> segmentCatalogs = new HashSet<string>(StringComparer.Ordinal);
  /// <summary>
  /// sequence counts every Enqueue call, rejected ones included, while lastAccepted holds the
  /// newest accepted sequence, which is the target flush callers wait for.
  /// </summary>
  readonly Func<bool> clientRecording; readonly long segmentBytes; long sequence, accepted, written, dropped, completed, flushed, lastAccepted, oversized;
  bool stopping, finished, clientSegment; long sealThrough, sealRequested, sealFinished; string failure, sealFailure;
  readonly List<string> unsealed = new List<string>(); StreamWriter stream; int segment; long currentBytes;
  internal EwpTraceWriter(string directory, string process, int capacity=8192, long segmentBytes=Journal.SegmentBytes, Func<bool> clientRecording=null) {
   if(capacity<1||segmentBytes<1) throw new ArgumentOutOfRangeException();
   this.directory=directory; this.process=process; this.capacity=capacity; this.segmentBytes=segmentBytes; this.clientRecording=clientRecording;
   ArchiveCore.RejectLinks(directory); Directory.CreateDirectory(directory);
   worker=new Thread(Run){IsBackground=true,Name="EWP activity trace writer"}; worker.Start();
  }
  internal bool Enqueue(string session, object immutableRecord, string catalogKey=null, object catalog=null){
   // The counter advances before the checks. With capacity 2 and two entries queued, a third call
   // takes sequence 3, is counted as dropped and leaves a gap.
   try { lock(gate){ sequence++; if(stopping||failure!=null||queue.Count>=capacity){ dropped++; return false;}
    // The client flag is read once here, at enqueue time, so every entry keeps the recording state
    // it was queued under.
    queue.Enqueue(new Entry{Sequence=sequence,Tick=Stopwatch.GetTimestamp(),Utc=DateTime.UtcNow,Session=session,Data=immutableRecord,CatalogKey=catalogKey,Catalog=catalog,Client=clientRecording?.Invoke()==true}); accepted++; lastAccepted=sequence; Monitor.PulseAll(gate); return true;} }
   catch { lock(gate) dropped++; return false; }
  }
  internal object Snapshot(){ lock(gate) return new { writerId, accepted, written, dropped, oversized, queued=queue.Count,
   lastSequence=sequence, completedSequence=completed, flushedSequence=flushed, capacity,
   segmentBytes, failure, sealFailure, stopping, workerAlive=worker.IsAlive, stopwatchFrequency=Stopwatch.Frequency}; }
  internal bool WorkerAlive { get { return worker.IsAlive; } }
  internal string Failure { get { lock(gate) return failure; } }
  // Captures its barrier synchronously; the returned poller performs no
  // blocking work so one flush ticket can snapshot every record stream.
  internal Func<bool?> BeginFlush(int timeoutMillis, bool seal){
   var clock=Stopwatch.StartNew();
   lock(gate){
    var target=lastAccepted;
    var request=RequestFlush(seal);
    // The poller returns null while the work is still pending. It returns false on writer failure
    // or timeout, and true once the barrier is passed.
    return delegate {
     lock(gate){
      if(failure!=null) return false;
      // Once nothing is pending, a seal failure only fails the poll when this ticket asked for a
      // seal.
      if(!FlushPending(target,request)) return !seal || sealFailure==null;
      return clock.ElapsedMilliseconds>=timeoutMillis ? (bool?)false : null;
     }
    };
   }
  }
  internal bool Flush(int timeoutMillis, bool seal=false){
   if(timeoutMillis<0) throw new ArgumentOutOfRangeException("timeoutMillis");
   var clock=Stopwatch.StartNew();
   // The remaining time is recomputed on every wake, because PulseAll also wakes waiters whose
   // target has not been reached yet.
   lock(gate){ var target=lastAccepted; var request=RequestFlush(seal); while(FlushPending(target,request)&&failure==null){ int remaining=timeoutMillis-(int)Math.Min(int.MaxValue,clock.ElapsedMilliseconds); if(remaining<=0) return false; Monitor.Wait(gate,remaining);} return failure==null && (!seal||sealFailure==null); }
  }
  /// <summary>
  /// After the worker has finished, seal requests are no longer counted. The returned ticket then
  /// equals sealRequested, which the finally block already copied into sealFinished, so nothing
  /// stays pending.
  /// </summary>
  long RequestFlush(bool seal){ if(seal && !finished){sealThrough=lastAccepted;sealRequested++;} Monitor.PulseAll(gate); return seal ? sealRequested : 0; }
  bool FlushPending(long target,long request){ return flushed<target||sealFinished<request; }
  void Run() {
   try {
    var batch=new List<Entry>(128);
    while(true){
     batch.Clear();
     // The worker wakes for queued entries, a stop request or an unanswered seal. It exits only
     // when stopping with an empty queue, so entries queued before the stop are still written.
     lock(gate){ while(queue.Count==0&&!stopping&&sealRequested==sealFinished) Monitor.Wait(gate); if(queue.Count==0&&stopping) break;
      while(batch.Count<128&&queue.Count>0) batch.Add(queue.Dequeue()); }
     // Size is checked before writing, so a segment can exceed segmentBytes by one line. A catalog
     // is emitted only the first time its key appears in a segment.
     foreach(var e in batch){ if(stream==null||currentBytes>=segmentBytes||e.Client!=clientSegment) OpenSegment(e.Client); bool first=e.CatalogKey!=null&&e.Catalog!=null &&!segmentCatalogs.Contains(e.CatalogKey);
      var line=JsonConvert.SerializeObject(new {utc=e.Utc.ToString("o"),monotonicTicks=e.Tick,sequence=e.Sequence,process,writerId,session=e.Session,kind="ewp",data=e.Data,catalogKey=e.CatalogKey,catalog=first?e.Catalog:null});
      // Lines over 64 KiB are skipped, but completed still advances so flush waiters do not stall
      // on them.
      int lineBytes=Encoding.UTF8.GetByteCount(line); if(lineBytes>64*1024){lock(gate){dropped++;oversized++;completed=e.Sequence;}continue;}
      stream.WriteLine(line); if(first)segmentCatalogs.Add(e.CatalogKey); currentBytes+=lineBytes+Encoding.UTF8.GetByteCount(Environment.NewLine);
      lock(gate){ written++; completed=e.Sequence; } }
     // flushed is raised only after the stream flush. The seal is only answered once every entry
     // up to sealThrough has completed.
     stream?.Flush(); long seal; lock(gate){ flushed=completed; seal=(sealRequested!=sealFinished&&completed>=sealThrough)?sealRequested:0; Monitor.PulseAll(gate); }
     if(seal!=0){ SealSegments(); lock(gate){ sealFinished=seal; Monitor.PulseAll(gate);} }
    }
   } catch(Exception e){ lock(gate){ failure=e.GetType().Name+": "+e.Message; dropped+=Math.Max(0,accepted-written-oversized); queue.Clear(); Monitor.PulseAll(gate);} }
   finally { try { SealSegments(); } catch(Exception e) { lock(gate) if(failure==null)failure=e.GetType().Name+": "+e.Message; } lock(gate){sealFinished=sealRequested;finished=true;Monitor.PulseAll(gate);} }
  }
  void SealSegments(){
   string failure=null;
   // The loop walks backwards so that RemoveAt does not shift entries not yet visited. A file that
   // no longer exists counts as handled.
   for(int i=unsealed.Count-1;i>=0;i--){ var e=LogSegment.Seal(unsealed[i]);
    if(e==null||e is FileNotFoundException||e is DirectoryNotFoundException) unsealed.RemoveAt(i);
    else failure=e.Message; }
   // sealFailure is overwritten by each pass, so it reflects only the latest attempt.
   lock(gate) sealFailure=failure;
   CloseSegment();
  }
  /// <summary>
  /// A segment whose close returned an error is kept in unsealed and retried on the next seal pass.
  /// </summary>
  void CloseSegment(){var old=stream; stream=null; if(old==null)return; string path=((FileStream)old.BaseStream).Name; var e=LogSegment.Close(old);if(e==null)return;unsealed.Add(path);lock(gate)sealFailure=e.Message;}
  void OpenSegment(bool client){ CloseSegment(); currentBytes=0; segmentCatalogs.Clear();
   // The name combines the UTC time, the writer id and a per-writer counter, which keeps names
   // distinct across writers and segments.
   var name="ewp-"+DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff")+"-"+writerId+"-"+(++segment)+".jsonl"; stream=LogSegment.Open(directory,name,client,false,true); clientSegment=client; }
  internal void RequestStop(){ lock(gate){stopping=true;Monitor.PulseAll(gate);} }
  /// <summary>
  /// Dispose waits at most one second for the worker and returns even if the worker is still
  /// draining.
  /// </summary>
  public void Dispose(){RequestStop(); worker.Join(1000);}
  sealed class Entry { internal long Sequence,Tick; internal DateTime Utc;
   internal string Session,CatalogKey; internal object Data,Catalog; internal bool Client; }
 }
}
