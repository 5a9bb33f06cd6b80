namespace EngineCommon;

using System;
using System.IO;

/// <summary>An output format for transcribed text.</summary>
public sealed class TextDestinationItem
{
  TextDestinationItem(string name, string extension)
  {
    this.name = name;
    this.extension = extension;
  }

  public string name { get; }
  public string extension { get; }

  public static readonly TextDestinationItem[] supportedFormats =
  [
    new("Text (.txt)", "txt"),
    new("SubRip subtitles (.srt)", "srt"),
    new("WebVTT subtitles (.vtt)", "vtt"),
  ];

  /// <summary>Create the output file.</summary>
  public TextDestinationWriter open(string path) => new(path, extension);
}

/// <summary>Writes segments into a file in one of the supported formats.</summary>
public sealed class TextDestinationWriter : IDisposable
{
  internal TextDestinationWriter(string path, string format)
  {
    writer = new StreamWriter(path);
    this.format = format;
    if (format == "vtt")
    {
      writer.WriteLine("WEBVTT");
      writer.WriteLine();
    }
  }

  public void addSegment(iTextSegment segment)
  {
    if (segment.isTextEmpty) return;

    if (format != "txt")
    {
      // SubRip numbers its cues and puts a comma before the milliseconds; WebVTT uses a dot.
      if (format == "srt")
        writer.WriteLine(++count);
      string time = format == "srt" ? @"hh\:mm\:ss\,fff" : @"hh\:mm\:ss\.fff";
      writer.WriteLine(segment.start.ToString(time) + " --> " + segment.end.ToString(time));
    }
    writer.WriteLine(segment.segmentText);
    if (format != "txt")
      writer.WriteLine();
  }

  public void Dispose() => writer.Dispose();

  readonly StreamWriter writer;
  readonly string format;
  int count;
}
