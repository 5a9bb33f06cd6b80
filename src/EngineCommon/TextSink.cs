/*
 * Declares what an engine calls while transcribing a file, the segment shape the text writers
 * consume, and the flags a sink uses to choose its callbacks.
 */
namespace EngineCommon;

using System;
using EngineCommon.Audio;
using EngineCommon.Progress;

/// <summary>Receives what an engine produces from one file.</summary>
public interface iTextSink
{
  bool shouldCancel { get; }
  TextCallbackFlags callbackFlags { get; }
  void onFileBegin(TimeSpan duration);
  /// <summary>
  /// Returns the index in tracks of the track to transcribe.
  /// </summary>
  int selectAudioTrack(iAudioTrack[] tracks);
  void onAudioInfo(iAudioTrack audioTrack, iFileProgress fileProgress);
  void segmentEdge(bool begin, TimeSpan timestamp);
  void word(uint sn, ReadOnlySpan<byte> utf8, in WordMetadata meta);
  void textToken(uint sn, ReadOnlySpan<byte> utf8, float prob, bool validUtf8);
  void specialToken(uint sn, SpecialToken known, float prob, ushort raw);
  void progressAudio(TimeSpan completed);
  void progressLanguage(TimeSpan completed);
}

/// <summary>A piece of transcribed text with its times.</summary>
public interface iTextSegment
{
  TimeSpan start { get; }
  TimeSpan end { get; }
  string segmentText { get; }
  bool isTextEmpty { get; }
}

public struct WordMetadata { }

public enum SpecialToken { }

/// <summary>Which callbacks a sink wants.</summary>
[Flags]
public enum TextCallbackFlags
{
  /// <summary>
  /// Powers of two, so a sink wanting both sets AnySegment | AnyWord, which is 3.
  /// </summary>
  AnySegment = 1,
  AnyWord = 2,
}
