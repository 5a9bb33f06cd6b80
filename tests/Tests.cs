/*
 * Unit tests that write three segments through each supported output format and compare the files
 * line by line, and that drive a recording sink through the interop adapter to check that every
 * engine call reaches it in order, with ticks turned back into time spans and UTF-8 bytes into
 * text.
 */
namespace Tests;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using EngineCommon;
using EngineCommon.Audio;
using EngineCommon.Progress;
using Voxtral;
using Whisper.ViewModels;
using Xunit;

public class OutputTests
{
  [Fact]
  public void formatsWriteTheSameSegmentsAndSkipEmptyOnes()
  {
    // The second segment is only white space, so no format should write it, and the leading spaces
    // of the others are expected trimmed; the last index 2 matches a 61 second start divided by a
    // 30 second window.
    TranscribedSegment[] segments =
    [
      new(TimeSpan.FromSeconds(1.5), TimeSpan.FromSeconds(3), " Hello there.", 0),
      new(TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(4), "  ", 0),
      new(TimeSpan.FromSeconds(61), TimeSpan.FromSeconds(62.25), " Bye.", 2),
    ];
    // The using block closes the writer before the file is read back, and the random name keeps
    // each format's file apart.
    string[] write(TextDestinationItem format)
    {
      string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "." + format.extension);
      using (var writer = format.open(path))
        foreach (var segment in segments)
          writer.addSegment(segment);
      string[] lines = File.ReadAllLines(path);
      File.Delete(path);
      return lines;
    }

    var formats = TextDestinationItem.supportedFormats;
    // The asserts below pick formats by position, so this order must hold.
    Assert.Equal(["txt", "srt", "vtt"], Array.ConvertAll(formats, f => f.extension));
    Assert.Equal(["Hello there.", "Bye."], write(formats[0]));
    // Cue numbers run 1 then 2 with no gap for the skipped empty segment; SRT uses a comma before
    // milliseconds, while VTT uses a dot and starts with a WEBVTT header.
    Assert.Equal(["1", "00:00:01,500 --> 00:00:03,000", "Hello there.", "",
      "2", "00:01:01,000 --> 00:01:02,250", "Bye.", ""], write(formats[1]));
    Assert.Equal(["WEBVTT", "", "00:00:01.500 --> 00:00:03.000", "Hello there.", "",
      "00:01:01.000 --> 00:01:02.250", "Bye.", ""], write(formats[2]));
  }
}

public class TextSinkAdapterTests
{
  /// <summary>
  /// One object serves as sink, track and file progress, so it can be passed wherever the adapter
  /// wants any of them; its fixed fraction shows up as "audio 0.5".
  /// </summary>
  sealed class RecordingSink : iTextSink, iAudioTrack, iFileProgress
  {
    public readonly List<string> calls = new();
    public bool isDefault => true;
    public double fraction => 0.5;
    public bool shouldCancel { get; set; }
    public TextCallbackFlags callbackFlags => TextCallbackFlags.AnyWord;
    public void onFileBegin(TimeSpan duration) => calls.Add($"begin {duration}");
    public int selectAudioTrack(iAudioTrack[] tracks) => tracks.Length;
    public void onAudioInfo(iAudioTrack audioTrack, iFileProgress fileProgress) => calls.Add($"audio {fileProgress.fraction}");
    public void segmentEdge(bool begin, TimeSpan timestamp) => calls.Add($"edge {begin} {timestamp}");
    public void word(uint sn, ReadOnlySpan<byte> utf8, in WordMetadata meta) => calls.Add($"word {sn} {Encoding.UTF8.GetString(utf8)}");
    public void textToken(uint sn, ReadOnlySpan<byte> utf8, float prob, bool validUtf8) => throw new NotSupportedException();
    public void specialToken(uint sn, SpecialToken known, float prob, ushort raw) => throw new NotSupportedException();
    public void progressAudio(TimeSpan completed) => calls.Add($"progressAudio {completed}");
    public void progressLanguage(TimeSpan completed) => calls.Add($"progressLanguage {completed}");
  }

  [Fact]
  public unsafe void engineCallsReachTheSink()
  {
    var sink = new RecordingSink();
    var engine = TextSinkAdapter.interopSink(sink);
    engine.onFileBegin(TimeSpan.FromSeconds(90).Ticks);
    // The recorder returns the track count, so 2 here shows the array reached it whole.
    Assert.Equal(2, engine.selectAudioTrack([sink, sink]));
    engine.onAudioInfo(sink, sink);
    engine.segmentEdge(true, TimeSpan.FromSeconds(1).Ticks);
    byte[] utf8 = Encoding.UTF8.GetBytes(" Grüße");
    fixed (byte* p = utf8)
      engine.word(7, p, utf8.Length, default);
    engine.segmentEdge(false, TimeSpan.FromSeconds(2).Ticks);
    engine.progressAudio(TimeSpan.FromSeconds(30).Ticks);
    engine.progressLanguage(TimeSpan.FromSeconds(2).Ticks);

    // The word keeps its leading space, hence two spaces after "7", and the umlauts check that the
    // bytes decode as UTF-8.
    Assert.Equal(["begin 00:01:30", "audio 0.5", "edge True 00:00:01", "word 7  Grüße", "edge False 00:00:02",
      "progressAudio 00:00:30", "progressLanguage 00:00:02"], sink.calls);
    Assert.Equal(TextCallbackFlags.AnyWord, engine.callbackFlags);
    Assert.False(engine.shouldCancel);
    // Changing the sink after the first check shows the adapter reads shouldCancel from the sink
    // each time.
    sink.shouldCancel = true;
    Assert.True(engine.shouldCancel);
  }
}
