/*
 * Streams fixed-length pixel frames to a controller over UDP port 4211. Each frame is split into
 * 1152-byte parts, and each part gets a 24-byte header holding the key, frame number, offset and
 * total length. A reply loop started by the constructor accepts only replies that begin with the
 * same key, records them under ackLock, and wakes Frame through a one-slot semaphore. In the
 * default mode every part is sent once, and sending fails only after 4 seconds without replies; in
 * reliable mode parts are resent until the frame is confirmed.
 */
using System.Net;
using System.Net.Sockets;
using System.Buffers.Binary;

namespace parcheo;

internal sealed class NanoLiveStream : IDisposable {
  /// <summary>
  /// With expected capped at 10240, a frame has at most 9 parts, so a part mask fits the 16-bit
  /// mask field of a reply.
  /// </summary>
  const int Payload=1152;
  const int Header=24;
  readonly UdpClient udp;
  readonly CancellationTokenSource lifetime=new();
  readonly Task receive;
  readonly byte[] key;
  readonly int expected;
  readonly bool reliable;
  readonly System.Diagnostics.Stopwatch clock=System.Diagnostics.Stopwatch.StartNew();
  readonly object ackLock=new();
  /// <summary>
  /// The semaphore holds at most one permit, so several replies between waits wake the send loop
  /// only once.
  /// </summary>
  readonly SemaphoreSlim ackSignal=new(0,1);
  /// <summary>
  /// This holds the clock time of the latest accepted reply. Because it starts at 0, the controller
  /// has 4 seconds after construction to answer before default-mode sends fail.
  /// </summary>
  long lastAck;
  /// <summary>
  /// Only replies carrying activeSequence count, so replies for earlier frames are ignored.
  /// </summary>
  uint sequence,activeSequence;
  int receivedMask;
  bool frameAcknowledged;

  public NanoLiveStream(IPAddress address,byte[] key,int expected,int interval,bool reliable=false) {
    // Keys must be exactly 16 bytes because replies are matched against their first 16 bytes.
    if(expected<1||expected>10240||key.Length!=16)throw new ArgumentOutOfRangeException(nameof(expected));
    FrameInterval=Math.Clamp(interval,17,150);
    this.key=key;this.expected=expected;this.reliable=reliable;
    udp=new UdpClient(AddressFamily.InterNetwork);
    try{udp.Connect(address,4211);}catch{udp.Dispose();throw;}
    receive=ReadAcks();
  }

  /// <summary>
  /// A 20-byte reply is key plus frame number. A 24-byte reply adds the received mask and frame
  /// length. Replies for older frames are dropped, and so is a refusal while the controller is
  /// briefly unreachable.
  /// </summary>
  async Task ReadAcks(){try{while(!lifetime.IsCancellationRequested){UdpReceiveResult result;try{result=await udp.ReceiveAsync(lifetime.Token);}catch(SocketException error)when(error.SocketErrorCode is SocketError.ConnectionRefused or SocketError.ConnectionReset){continue;}var data=result.Buffer;if((data.Length==20||data.Length==Header)&&data.AsSpan(0,16).SequenceEqual(key)){if(!reliable&&data.Length==20){Interlocked.Exchange(ref lastAck,clock.ElapsedMilliseconds);continue;}var frame=BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(16));lock(ackLock){if(frame!=activeSequence)continue;if(data.Length==Header){if(BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(22))!=expected)continue;receivedMask|=BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(20));}else frameAcknowledged=true;Interlocked.Exchange(ref lastAck,clock.ElapsedMilliseconds);}if(ackSignal.CurrentCount==0)ackSignal.Release();}}}catch(OperationCanceledException){}catch(ObjectDisposedException){}catch(SocketException){}}

  /// <summary>
  /// Part n starts at byte n*1152; in a 3000-byte frame, part 2 has offset 2304 and carries 696
  /// bytes.
  /// </summary>
  async Task SendPart(byte[] pixels,uint frame,int part,CancellationToken token){int offset=part*Payload,count=Math.Min(Payload,pixels.Length-offset);byte[] packet=new byte[Header+count];key.CopyTo(packet,0);BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(16),frame);BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(20),(ushort)offset);BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(22),(ushort)pixels.Length);pixels.AsSpan(offset,count).CopyTo(packet.AsSpan(Header));await udp.SendAsync(packet,token);}

  /// <summary>
  /// In reliable mode, at most three parts are unconfirmed at once, and a part is resent after 80
  /// ms without confirmation. Once all parts are reported but no 20-byte confirmation has arrived,
  /// the last part is resent to prompt one. For 3000 bytes, parts is 3 and completeMask is 0b111.
  /// Each round waits up to 15 ms, and the frame fails after max(900, 8*FrameInterval) ms.
  /// </summary>
  public async Task Frame(byte[] pixels,CancellationToken token){if(pixels.Length!=expected)throw new InvalidDataException("Fotograma incompleto.");uint frame=++sequence;lock(ackLock){activeSequence=frame;receivedMask=0;frameAcknowledged=false;}int parts=(pixels.Length+Payload-1)/Payload;if(!reliable){if(clock.ElapsedMilliseconds-Interlocked.Read(ref lastAck)>4000)throw new System.IO.IOException("El controlador no confirma LIVE. Revisa la conexión.");for(int part=0;part<parts;part++){await SendPart(pixels,frame,part,token);if(part%3==2&&part+1<parts)await Task.Delay(2,token);}return;}int completeMask=(1<<parts)-1,sentMask=0;var sentAt=new long[parts];Array.Fill(sentAt,-1000);long started=clock.ElapsedMilliseconds;while(true){token.ThrowIfCancellationRequested();int view;bool acked;lock(ackLock){view=receivedMask;acked=frameAcknowledged;}if(acked)return;long now=clock.ElapsedMilliseconds;if(now-started>Math.Max(900,FrameInterval*8))throw new System.IO.IOException("El ESP no confirmó el fotograma completo. Revisa la conexión o el estado de las salidas.");int outstanding=System.Numerics.BitOperations.PopCount((uint)(sentMask&~view));for(int part=0;part<parts;part++){int bit=1<<part;if((view&bit)!=0)continue;bool wasSent=(sentMask&bit)!=0;if(wasSent?now-sentAt[part]<80:outstanding>=3)continue;await SendPart(pixels,frame,part,token);sentAt[part]=now;sentMask|=bit;if(!wasSent)outstanding++;}if(view==completeMask&&now-sentAt[parts-1]>FrameInterval+80){await SendPart(pixels,frame,parts-1,token);sentAt[parts-1]=now;}await ackSignal.WaitAsync(15,token);}}

  public int FrameInterval{get;}
  /// <summary>
  /// The semaphore and token source are disposed only after the reply loop ends, because the loop
  /// may still touch them.
  /// </summary>
  public void Dispose(){lifetime.Cancel();udp.Dispose();receive.ContinueWith(_=>{ackSignal.Dispose();lifetime.Dispose();},TaskScheduler.Default);}
}
