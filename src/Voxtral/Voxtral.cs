/*
 * Connects the Voxtral engine to the program's text sinks. The engine calls an iTextSinkInterop2,
 * which carries times as 100-nanosecond ticks and text as a pointer and length. TextSinkAdapter
 * wraps any iTextSink in an adapter that converts those arguments to TimeSpan or span and
 * otherwise forwards each call unchanged.
 */
namespace Voxtral;

using System;
using EngineCommon;
using EngineCommon.Audio;
using EngineCommon.Progress;

/// <summary>The Voxtral engine.</summary>
public interface iVoxtralTranscribe
{
  void transcribeFile(ref VoxtralFileOptions options, iTextSinkInterop2 sink, string path);
}

/// <summary>Voxtral's per-file options; the defaults serve.</summary>
public struct VoxtralFileOptions { }

/// <summary>The <see cref="iTextSink"/> callbacks the engine makes, in interop form: UTF-8 as pointer and length,
/// times as 100-nanosecond ticks.</summary>
public unsafe interface iTextSinkInterop2
{
  bool shouldCancel { get; }
  TextCallbackFlags callbackFlags { get; }
  void onFileBegin(long duration);
  int selectAudioTrack(iAudioTrack[] tracks);
  void onAudioInfo(iAudioTrack audioTrack, iFileProgress fileProgress);
  void segmentEdge(bool begin, long timestamp);
  void word(uint sn, byte* utf8, int length, in WordMetadata meta);
  void progressAudio(long completed);
  void progressLanguage(long completed);
}

public static class TextSinkAdapter
{
  /// <summary>Wrap a sink into the interface the engine calls.</summary>
  public static iTextSinkInterop2 interopSink(iTextSink sink) => new Adapter(sink);

  /// <summary>
  /// The primary constructor's parameter keeps the wrapped sink for every forwarded call.
  /// </summary>
  sealed unsafe class Adapter(iTextSink sink) : iTextSinkInterop2
  {
    public bool shouldCancel => sink.shouldCancel;
    public TextCallbackFlags callbackFlags => sink.callbackFlags;
    /// <summary>
    /// 600,000,000 ticks become one minute.
    /// </summary>
    public void onFileBegin(long duration) => sink.onFileBegin(TimeSpan.FromTicks(duration));
    public int selectAudioTrack(iAudioTrack[] tracks) => sink.selectAudioTrack(tracks);
    public void onAudioInfo(iAudioTrack audioTrack, iFileProgress fileProgress) => sink.onAudioInfo(audioTrack, fileProgress);
    public void segmentEdge(bool begin, long timestamp) => sink.segmentEdge(begin, TimeSpan.FromTicks(timestamp));
    /// <summary>
    /// The span reads the engine's buffer without copying and, being a ref struct, cannot be kept
    /// by the sink past this call; a sink that needs the text later must copy it.
    /// </summary>
    public void word(uint sn, byte* utf8, int length, in WordMetadata meta) => sink.word(sn, new ReadOnlySpan<byte>(utf8, length), meta);
    public void progressAudio(long completed) => sink.progressAudio(TimeSpan.FromTicks(completed));
    public void progressLanguage(long completed) => sink.progressLanguage(TimeSpan.FromTicks(completed));
  }
}
