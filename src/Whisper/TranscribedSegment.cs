namespace Whisper.ViewModels;

using System;
using EngineCommon;

/// <summary>A segment of the test transcript.</summary>
public sealed class TranscribedSegment(TimeSpan start, TimeSpan end, string text, int windowIndex) : iTextSegment
{
  public TimeSpan start { get; } = start;
  public TimeSpan end { get; } = end;
  public string text { get; } = text;
  /// <summary>Which 30-second window of the audio the segment starts in.</summary>
  public int windowIndex { get; } = windowIndex;

  public string tooltip => $"{start:hh\\:mm\\:ss\\.fff} - {end:hh\\:mm\\:ss\\.fff}\r\nWindow {windowIndex}";

  public override string ToString() => text;

  string iTextSegment.segmentText => text.Trim();
  bool iTextSegment.isTextEmpty => string.IsNullOrWhiteSpace(text);
}

/// <summary>Fractions of the file transcribed, and being transcribed now.</summary>
public readonly record struct TranscribeProgress(double completed, double pending)
{
  public static TranscribeProgress empty => default;
  public static TranscribeProgress done => new(1, 0);

  public double completedAndPending => completed + pending;

  public TranscribeProgress clearPending() => this with { pending = 0 };
}
