/*
 * Plays a media file by running FFmpeg as a child process that writes raw BGRA frames to stdout
 * and one timestamp line per frame to stderr, pairing the two in order and handing each frame to a
 * callback once a speed-scaled media clock reaches its timestamp. Play runs one decoder per lap: a
 * change of the cast's SeekSequence reopens FFmpeg at the seek position, and a looping file
 * reopens at zero, often from a decoder opened ahead of time so its startup overlaps the end of
 * the previous lap. Play state, speed, seeks and the published waiting interval are shared with
 * other code through the cast, under a lock on it or with Volatile and Interlocked reads.
 * TimedAvcInput separately wraps AVC packets in a Matroska byte stream, writing its header on the
 * first frame and then one cluster per frame.
 */
using System;
using System.Buffers;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TalriRel.Windows;

/// <summary>Plays a file stream through FFmpeg with the same presentation queue as a live stream.</summary>
internal static class FileVideo
{

    /// <summary>
    /// For a file URI FFmpeg gets the local path; any other URI is passed as the string from
    /// TalriRelNode.RenderingUri.
    /// </summary>
    internal static string Input(Incoming cast) => cast.Uri.IsFile ? cast.Uri.LocalPath : TalriRelNode.RenderingUri(cast).ToString();

    /// <summary>
    /// Adapts a callback that ignores the seek sequence number passed as the third argument.
    /// </summary>
    public static Task Play(Incoming cast, Action<byte[], long> frame, CancellationToken token, long initialPositionMs = 0) => Play(cast,(bytes,position,_)=>frame(bytes,position),token,initialPositionMs);

    /// <summary>
    /// Runs until the token is cancelled, a decoder fails, or a non-looping file ends with no
    /// pending seek; each pass of the outer loop is one lap that owns one decoder.
    /// </summary>
    public static async Task Play(Incoming cast, Action<byte[],long,int> frame, CancellationToken token, long initialPositionMs = 0)
    {
        // Seek sequence this lap belongs to; waits and presents compare it with cast.SeekSequence
        // and end the lap when they differ.
        int seekSequence=cast.SeekSequence;
        Decoder? nextLap=null;
        bool startClock=false,wasPlaying=false;
        float lastSpeed=0;
        // Media clock in milliseconds, advanced in holdUntil by wall time times speed and carried
        // across laps.
        double mediaTime=0;
        long lastTick=0;
        for(;;)
        {
            // await using disposes the decoder through LiveViewer.StopProcess when the lap ends by
            // seek, end of file or exception.
            await using var decoder=nextLap!=null
                ?nextLap:new Decoder(cast,initialPositionMs,token);
            nextLap=null;token.ThrowIfCancellationRequested();
            // openingRevision is the replay revision the prepared lap was opened for, zero for a
            // loop wrap; triedOpening keeps the near-end case from opening more than once.
            long openingRevision=0;bool triedOpening=false;
            long postedAt=0;double lastPosition=0;
            long offset=initialPositionMs;
            long frames=0;
            // Keeps nextLap, a decoder at position zero, while a scheduled replay is newer than
            // the effective playback revision or a looping file is near its end; otherwise any
            // prepared lap is disposed.
            async ValueTask prepareNextLap(bool nearEnd)
            {
                if(seekSequence!=Volatile.Read(ref cast.SeekSequence))return;
                long replay=Interlocked.Read(ref cast.ScheduledReplay);
                bool replayPresentable=replay>Interlocked.Read(ref cast.EffectivePlaybackRevision);
                // A replay no longer ahead of the effective revision drops its claim; if its
                // decoder still exists it counts as the near-end attempt.
                if(openingRevision!=0 && !replayPresentable){openingRevision=0;triedOpening=nextLap!=null;}
                if(!replayPresentable && !nearEnd && nextLap!=null)
                {
                    await nextLap.DisposeAsync().ConfigureAwait(false);nextLap=null;triedOpening=false;
                }
                if(replayPresentable && nextLap!=null)openingRevision=replay;
                bool startReplay=replayPresentable && replay!=openingRevision;
                // Opens nothing if a lap is already prepared, or if there is no new replay and the
                // end is either not near or already tried.
                if(nextLap!=null || !startReplay && (!nearEnd || triedOpening))return;
                triedOpening=true;openingRevision=replayPresentable?replay:0;
                // A process that fails to start with these exceptions leaves nextLap null while
                // triedOpening stays set, so the near-end case does not retry on every tick.
                try
                {
                    nextLap=new(cast,0,token);
                    // Starts reading the first frame now, so FFmpeg's startup overlaps the rest of
                    // the current lap.
                    nextLap.PrepareOpening();
                }
                catch(Exception ex) when(ex is IOException or System.ComponentModel.Win32Exception){}
            }
            // Hands the pixels to the callback and clears the caller's reference so its finally
            // does not pool an array the callback now owns; if a seek arrived, it returns early
            // and the caller pools the array.
            void present(ref byte[] pixels,double position)
            {
                token.ThrowIfCancellationRequested();
                byte[] completePicture;
                lock(cast)
                {
                    if(seekSequence!=cast.SeekSequence)return;
                    postedAt=TalriRelNode.MonotonicNs();
                    // On a lap's first frame the clock restarts at the frame's position but not
                    // before the offset; while playing with a known duration and a FileStart of
                    // the current revision, it jumps ahead to the position that shared start
                    // implies.
                    if(startClock)
                    {
                        wasPlaying=cast.Play;lastSpeed=cast.Speed;
                        mediaTime=Math.Max(offset,position);
                        if(wasPlaying && cast.Duration>0 && cast.FileStart is {Revision:var startRevision} start && startRevision==cast.EffectivePlaybackRevision)
                        {
                            double wallPosition=TalriRelNode.FilePositionAt(start.Position,start.At,postedAt,cast.Duration,cast.Loop);
                            // On a looping file a wall position behind the offset is counted one
                            // lap further on.
                            if(cast.Loop && wallPosition<offset)wallPosition+=cast.Duration;
                            mediaTime=Math.Max(mediaTime,wallPosition);
                        }
                        lastTick=Stopwatch.GetTimestamp();startClock=false;
                    }
                    // A posted frame ends the waiting interval published by holdUntil.
                    cast.FileInterval=null;
                }
                completePicture=pixels;pixels=null;
                frame(completePicture,(long)Math.Round(position),seekSequence);
                lastPosition=position;frames++;
            }
            // Waits in passes of at most 25 ms until the clock reaches target, re-reading play
            // state and speed each pass; it returns early on a seek, and while paused it returns
            // only then.
            async ValueTask holdUntil(double target)
            {
                // A frame timestamped behind the last one shown moves the clock back to it, so it
                // is due at once.
                if(target<lastPosition)mediaTime=target;
                while(seekSequence==Volatile.Read(ref cast.SeekSequence))
                {
                    token.ThrowIfCancellationRequested();
                    long tick=Stopwatch.GetTimestamp();
                    if(wasPlaying)mediaTime+=Stopwatch.GetElapsedTime(lastTick,tick).TotalMilliseconds*lastSpeed;
                    lastTick=tick;wasPlaying=cast.Play;lastSpeed=cast.Speed;
                    // While paused the clock is held between the shown frame and just below the
                    // next: shown 1000, next 1040 keeps it in [1000, 1040), so the next frame
                    // never comes due.
                    if(!wasPlaying && frames>0 && target>lastPosition)mediaTime=Math.Clamp(mediaTime,lastPosition,Math.BitDecrement(target));
                    long duration=Interlocked.Read(ref cast.Duration);
                    // Near end is within twice this decoder's startup time scaled by speed: a 300
                    // ms startup at speed 1 prepares the next lap 600 ms before the end.
                    bool nearEnd=wasPlaying && cast.Loop && duration>0 && duration-mediaTime<=2*decoder.FirstFrameMs*lastSpeed;
                    if(frames>0)await prepareNextLap(nearEnd).ConfigureAwait(false);
                    double delayMs=target-mediaTime;
                    if(wasPlaying && delayMs<=0)break;
                    if(frames>0)
                    {
                        // Publishes the gap between the shown frame and the next while this waits.
                        lock(cast)
                            cast.FileInterval=new(
                                (long)Math.Round(lastPosition),postedAt,seekSequence,
                                Interlocked.Read(ref cast.EffectivePlaybackRevision),mediaTime,target,
                                TalriRelNode.MonotonicNs(),lastSpeed,wasPlaying);
                    }
                    // While playing, the remaining media time is turned into wall time and clamped
                    // to 1..25 ms: 100 ms left at speed 2 waits 25 ms. Cancelling the decoder's
                    // lifetime ends the delay.
                    await Task.Delay(TimeSpan.FromMilliseconds(wasPlaying
                        ?Math.Clamp(delayMs/lastSpeed,1,25):25),decoder.Lifetime.Token).ConfigureAwait(false);
                }
            }
            bool wraps=false;
            try
            {
                startClock=true;
                for(;;)
                {
                    var next=await decoder.Read().ConfigureAwait(false);
                    // FFmpeg's stdout ended; only a looping file goes on to another lap.
                    if(next is null){wraps=cast.Loop;break;}
                    (byte[] pixels,double position)=next.Value;
                    try
                    {
                        await holdUntil(position).ConfigureAwait(false);
                        token.ThrowIfCancellationRequested();
                        if(seekSequence!=Volatile.Read(ref cast.SeekSequence))break;
                        present(ref pixels,position);
                    }
                    finally{if(pixels!=null)ArrayPool<byte>.Shared.Return(pixels);}
                }
            }
            finally
            {
                // The prepared next lap is kept only for a looping file that reached its end.
                if(nextLap!=null && (!wraps || seekSequence!=Volatile.Read(ref cast.SeekSequence))){await nextLap.DisposeAsync().ConfigureAwait(false);nextLap=null;}
            }
            // A seek ended this decoder, so the loop reopens at the seek's position; a looping
            // file wraps into its next lap at zero; otherwise the file ended and playback stops.
            if(seekSequence!=Volatile.Read(ref cast.SeekSequence))
            {
                // The new sequence and its position are read together under the lock so they
                // belong to the same seek.
                lock(cast){seekSequence=cast.SeekSequence;initialPositionMs=cast.SeekPosition;}
                continue;
            }
            if(wraps){initialPositionMs=0;continue;}
            break;
        }
    }

    /// <summary>
    /// Owns one FFmpeg process and pairs each raw frame from stdout with the timestamp line FFmpeg
    /// writes for it on stderr.
    /// </summary>
    private sealed class Decoder:IAsyncDisposable
    {
        private readonly System.Diagnostics.Process process;
        public CancellationTokenSource Lifetime { get; }
        private readonly CancellationTokenRegistration interrupt;
        private bool disposed;
        public double FirstFrameMs { get; private set; }
        private long index;
        private Task<(byte[],double)?>? opening;
        /// <summary>
        /// Written by the stderr line callback through ReadTimestamp, read only by ReadNext.
        /// </summary>
        private readonly Channel<(long,double)> timestamps=Channel.CreateUnbounded<(long,double)>(new(){SingleReader=true,SingleWriter=true});
        private readonly long opened=Stopwatch.GetTimestamp();

        public Decoder(Incoming cast, long offset, CancellationToken token)
        {
            // With -noaccurate_seek the first frame may lie before the offset; -copyts and
            // -start_at_zero keep timestamps in the file's own timeline, so a seek to 5000 ms
            // yields positions near 5000.
            var seek=offset>0?new[]{"-ss",(offset/1000.0).ToString(CultureInfo.InvariantCulture),
                "-noaccurate_seek"}:[];
            List<string>arg=["-hide_banner","-loglevel","error","-nostdin","-copyts","-start_at_zero"];
            arg.AddRange(seek);arg.Add("-i");arg.Add(Input(cast));
            arg.Add("-map");arg.Add("0:v:0");arg.Add("-an");
            arg.Add("-vf");arg.Add(LiveViewer.OutputScale(cast.WallSession));
            arg.Add("-fps_mode");arg.Add("passthrough");
            arg.Add("-enc_time_base");arg.Add("filter");arg.Add("-pix_fmt");arg.Add("bgra");
            arg.Add("-threads");arg.Add("1");
            // One stats line per frame, with frame number, pts and time base, is what
            // ReadTimestamp parses.
            arg.Add("-stats_mux_pre");arg.Add("pipe:2");arg.Add("-stats_mux_pre_fmt");
            arg.Add("muplex-file {n} {pts} {tb}");
            arg.Add("-f");arg.Add("rawvideo");arg.Add("pipe:1");
            process=LiveCodec.Start(new(arg),false,line=>ReadTimestamp(line,timestamps.Writer));
            // Linked to the playback token; cancelling it stops the process, which ends pending
            // reads.
            Lifetime=CancellationTokenSource.CreateLinkedTokenSource(token);
            interrupt=Lifetime.Token.Register(()=>LiveCodec.Stop(process));
        }

        public void PrepareOpening() => opening=ReadNext().AsTask();

        /// <summary>
        /// Returns the frame PrepareOpening started, once, then reads fresh frames.
        /// </summary>
        public ValueTask<(byte[],double)?> Read()
        {
            if(opening is null)return ReadNext();
            var task=opening;opening=null;return new(task);
        }

        private async ValueTask<(byte[],double)?> ReadNext()
        {
            // A closed stdout is the end of the file, reported as null.
            byte[] pixels;try{pixels=await LiveViewer.ReadFrame(process.StandardOutput.BaseStream,Lifetime.Token).ConfigureAwait(false);}
            catch(EndOfStreamException){return null;}
            // Until the frame is returned, any failure puts the pooled pixel array back.
            bool owned=true;
            try
            {
                var (number,time)=await timestamps.Reader.ReadAsync(Lifetime.Token).ConfigureAwait(false);
                // Frame numbers must count up from zero without gaps, or pixels and timestamps are
                // out of step.
                if(number!=index++)throw new IOException("Decoded pixels have no matching file timestamp.");
                if(number==0)FirstFrameMs=Stopwatch.GetElapsedTime(opened).TotalMilliseconds;
                owned=false;
                return (pixels,time);
            }
            catch(ChannelClosedException ex)
            {
                throw new IOException("File presentation timestamps ended before the pixels.",ex);
            }
            finally{if(owned)ArrayPool<byte>.Shared.Return(pixels);}
        }

        public ValueTask DisposeAsync() => LiveViewer.StopProcess(process,interrupt,Lifetime,[timestamps],ref disposed);
    }

    /// <summary>
    /// Turns "muplex-file n pts num/den" into a frame number and milliseconds: pts 45045 with time
    /// base 1/30000 gives 1501.5 ms, and negative times become zero. A null line completes the
    /// channel; a malformed one completes it with an IOException, which ReadNext reports as an
    /// IOException.
    /// </summary>
    private static void ReadTimestamp(string? line,ChannelWriter<(long,double)> writer)
    {
        if(line is null){writer.TryComplete();return;}
        // Other stderr lines, such as FFmpeg's error output, are ignored.
        if(!line.StartsWith("muplex-file ",StringComparison.Ordinal))return;
        // Splitting on the slash too gives five parts: prefix, number, pts, numerator,
        // denominator.
        var parts=line.Split([' ','/'],StringSplitOptions.RemoveEmptyEntries);
        if(parts.Length!=5 || !long.TryParse(parts[1],CultureInfo.InvariantCulture,out var number)
           ||!long.TryParse(parts[2],CultureInfo.InvariantCulture,out long pts)
           ||!int.TryParse(parts[3],CultureInfo.InvariantCulture,out var num) || num<=0
           ||!int.TryParse(parts[4],CultureInfo.InvariantCulture,out var den) || den<=0)
            writer.TryComplete(new IOException("Invalid file presentation timestamp."));
        else writer.TryWrite((number,Math.Max(0,pts*(1000.0*num)/den)));
    }
}

/// <summary>
/// Writes AVC packets as a Matroska stream with one video track, each packet in its own cluster
/// holding a millisecond timestamp and one block.
/// </summary>
internal sealed class TimedAvcInput
{
    private readonly Stream stream;
    private bool opened;
    private byte[] parameterSets;

    public TimedAvcInput(Stream stream) { this.stream=stream;parameterSets=[]; }
    /// <summary>
    /// Joined SPS and PPS bytes are written in front of each keyframe's payload.
    /// </summary>
    public void Configure(byte[] sps,byte[] pps)=>parameterSets=[..sps,..pps];
    public async ValueTask Write(LivePacket frame,int width,int height,CancellationToken token)
    {
        // The header is written on the first Write, so width and height come from that call, with
        // sizes below 1 raised to 1; opened is set only after the write completes.
        if(!opened)
        {
            const long ebml=0x1A45DFA3,segmentInfo=0x1549A966,tracks=0x1654AE6B;
            List<byte>header=[];
            header.AddRange(UInt(0x4286,1));
            header.AddRange(Text(0x4282,"matroska"));
            header.AddRange(UInt(0x4287,4));
            header.AddRange(UInt(0x4285,2));
            byte[]prefix=Element(ebml,[.. header]);
            byte[]infoBody=[.. UInt(0x2AD7B1,1000000),.. Text(0x4D80,"Muplex"),.. Text(0x5741,"Muplex")];
            byte[]info=Element(segmentInfo,infoBody);
            byte[]video=[.. UInt(0xB0,Math.Max(1,width)),.. UInt(0xBA,Math.Max(1,height))];
            byte[]track=Element(tracks,Element(0xAE,[.. UInt(0xD7,1),.. UInt(0x73C5,1),.. UInt(0x83,1),
                .. Text(0x86,"V_MPEG4/ISO/AVC"),.. Element(0xE0,video)]));
            byte[]open=[.. prefix,0x18,0x53,0x80,0x67,0xFF,.. info,.. track];
            await stream.WriteAsync(open,token).ConfigureAwait(false);opened=true;
        }
        bool keyframe=(frame.Flags&1)!=0;
        // Microsecond presentation times become milliseconds, negatives zero.
        byte[]timestamp=UInt(0xE7,Math.Max(0L,frame.PtsUs/1000));
        // Parameter sets count toward the payload only on keyframes, matching what is written
        // below.
        int payloadSize=frame.Bytes.Length+(keyframe?parameterSets.Length:0);
        // The block size covers the payload plus the four bytes after its header.
        byte[]blockHeader=[..Header(0xA3,payloadSize+4),0x81,0,0,keyframe?(byte)0x80:(byte)0];
        // The cluster's size is computed up front, so header, parameter sets and packet go out in
        // up to three writes without being copied together.
        byte[]cluster=[..Header(0x1F43B675,timestamp.Length+blockHeader.Length+payloadSize),.. timestamp,.. blockHeader];
        await stream.WriteAsync(cluster,token).ConfigureAwait(false);
        if(keyframe&&parameterSets.Length>0)
            await stream.WriteAsync(parameterSets,token).ConfigureAwait(false);
        await stream.WriteAsync(frame.Bytes,token).ConfigureAwait(false);
    }

    /// <summary>
    /// Big-endian bytes without leading zeros, at least one: 300 gives 0x01 0x2C, 0 gives a single
    /// 0.
    /// </summary>
    private static byte[] Number(long value)
    {
        int size=1;for(long rest=value>>8;rest>0;rest>>=8)size++;
        byte[]result=new byte[size];
        for(int i=size-1;i>=0;i--,value>>=8)result[i]=(byte)value;return result;
    }

    /// <summary>
    /// Writes the ID as is and the size in the fewest 7-bit groups whose all-ones value stays
    /// unused, behind a length marker: 126 becomes 0xFE, 127 and 200 need two bytes, 200 being 0x40
    /// 0xC8.
    /// </summary>
    private static byte[] Header(long id,int size)
    {
        int length=1;while(size>=(1L<<7*length)-1)length++;
        return [.. Number(id),.. Number((1L<<7*length)|(uint)size)];
    }

    private static byte[] Element(long id,byte[] data)=>[.. Header(id,data.Length),.. data];
    private static byte[] Text(long id,string text)=>Element(id,Encoding.ASCII.GetBytes(text));
    private static byte[] UInt(long id,long value)=>Element(id,Number(value));
}
