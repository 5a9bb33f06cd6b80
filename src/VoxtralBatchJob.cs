/*
 * Runs Voxtral transcription per file through an interop sink that calls back into this object.
 * Word bytes accumulate in a reused UTF-8 buffer, and each segment end passes this object as the
 * finished segment to the destination, then resets the buffer and timestamps. Audio and language
 * progress are forwarded together to the base class.
 */
namespace TranscribeFile.ViewModels;

using System;
using System.Windows;
using System.Runtime.CompilerServices;
using Voxtral;
using System.Text;
using System.Collections.Generic;
using EngineCommon;
using EngineCommon.Audio;
using EngineCommon.Progress;

internal sealed class VoxtralBatchJob : BatchJob, iTextSink, iTextSegment
{
  public VoxtralBatchJob(TranscribeVM vm) : base(vm)
  {
    segmentBytes = new(256);
    comSink = TextSinkAdapter.interopSink(this);
  }

  protected override void transcribeFile(string path, iEngineOptions? optionsOrNull)
  {
    var options = (VoxtralOptions)fileOptions;
    // Cleared per file as well as per segment, so text from a file that stopped mid-segment never
    // leaks into the next.
    segmentBytes.Clear();
    transcribe.voxtral!.transcribeFile(ref options.options, comSink, path);
  }

  #region iTextSink

  bool iTextSink.shouldCancel => cancelJob.IsCancellationRequested;

  void iTextSink.word(uint sn, ReadOnlySpan<byte> utf8, in WordMetadata meta)
  {
    // Words are appended raw with no separators added, so spacing comes entirely from the engine's
    // bytes.
    segmentBytes.AddRange(utf8);
  }

  void iTextSink.segmentEdge(bool begin, TimeSpan timestamp)
  {
    if (begin)
    {
      timestampStart = timestamp;
    }
    else
    {
      timestampEnd = timestamp;
      // The destination reads start, end and text from this object during the call, so the reset
      // must come after it.
      destination!.addSegment(this);
      segmentBytes.Clear();
      timestampStart = null;
      timestampEnd = null;
    }
  }

  void iTextSink.textToken(uint sn, ReadOnlySpan<byte> utf8, float prob, bool validUtf8)
  {
    // callbackFlags request only segment and word callbacks, so token callbacks are not expected.
    throw new NotSupportedException();
  }

  void iTextSink.specialToken(uint sn, SpecialToken known, float prob, ushort raw)
  {
    throw new NotSupportedException();
  }

  TextCallbackFlags iTextSink.callbackFlags
    => TextCallbackFlags.AnySegment | TextCallbackFlags.AnyWord;

  void iTextSink.onAudioInfo(iAudioTrack audioTrack, iFileProgress fileProgress)
  {
    progress.fileProgress.setSource(fileProgress);
  }

  int iTextSink.selectAudioTrack(iAudioTrack[] tracks)
  {
    return selectAudioTrack(tracks);
  }

  void iTextSink.onFileBegin(TimeSpan duration)
  {
    // Both progress counters restart for each file.
    audio = TimeSpan.Zero;
    language = TimeSpan.Zero;
    onFileBegin(duration);
  }

  void iTextSink.progressAudio(TimeSpan completed)
  {
    audio = completed;
    // Each update reports both stages, so either counter advancing refreshes the window progress.
    onWindowBegin(language, audio);
  }

  void iTextSink.progressLanguage(TimeSpan completed)
  {
    language = completed;
    onWindowBegin(language, audio);
  }

  TimeSpan iTextSegment.start => timestampStart!.Value;
  TimeSpan iTextSegment.end => timestampEnd!.Value;
  string iTextSegment.segmentText
  {
    get
    {
      // Leading and trailing whitespace bytes are trimmed before UTF-8 decoding.
      var trimmed = segmentBytes.span().Trim(whitespaceUtf8);
      return Encoding.UTF8.GetString(trimmed);
    }
  }
  /// <summary>
  /// True when the buffer is empty or holds only whitespace bytes.
  /// </summary>
  bool iTextSegment.isTextEmpty => !segmentBytes.span().ContainsAnyExcept(whitespaceUtf8);

  #endregion iTextSink

  readonly List<byte> segmentBytes;
  readonly iTextSinkInterop2 comSink;
  TimeSpan? timestampStart;
  TimeSpan? timestampEnd;
  TimeSpan audio;
  TimeSpan language;
}
