namespace Whisper;

using System.Collections.Generic;
using System.Linq;
using System.Threading;
using EngineCommon;
using Whisper.ViewModels;

/// <summary>The Whisper engine.</summary>
public interface iWhisperTranscribe
{
  /// <summary>Codes of the languages the model knows.</summary>
  string[] languageCodes { get; }

  void transcribeFile(ref WhisperOptions options, string path, iTranscribeSink sink, TranscribeOptions transcribeOptions);
}

/// <summary>Receives what the Whisper engine produces from one file.</summary>
public interface iTranscribeSink
{
  CancellationToken cancelToken { get; }
  void onSegment(TranscribedSegment segment);
  void onProgress(TranscribeProgress progress);
}

/// <summary>How the engine runs, whatever the file.</summary>
public struct TranscribeOptions
{
  /// <summary>0 for the engine's default.</summary>
  public int threads;
  public bool wordTimestamps;
  public uint debugLoggingFlags;
}

/// <summary>What to make of the audio.</summary>
public struct TranscribeFileOptions
{
  /// <summary>Null to detect the language.</summary>
  public string? language;
  public bool translate;
  public bool splitLongSegments;
  public string prompt;

  public readonly string formatSummary(iWhisperTranscribe engine)
  {
    string? id = language;
    var parts = new List<string> { "Language: " + (LanguageItem.supportedLanguages(engine).FirstOrDefault(i => i.id == id)?.name ?? id) };
    if (translate)
      parts.Add("translated into English");
    if (splitLongSegments)
      parts.Add("long segments split");
    if (!string.IsNullOrWhiteSpace(prompt))
      parts.Add("prompt: " + prompt.Trim());
    return string.Join(", ", parts);
  }
}
