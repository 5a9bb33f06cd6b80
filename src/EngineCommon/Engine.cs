namespace EngineCommon;

using System;
using Voxtral;
using Whisper;

/// <summary>The loaded speech model, as one of the two engines.</summary>
public sealed class TranscribeEngine
{
  public TranscribeEngine(string modelPath, bool voxtral)
  {
    var engine = new SpeechEngine(modelPath, (audio, elapsed) => fileTranscribed?.Invoke(audio, elapsed));
    if (voxtral)
      this.voxtral = engine;
    else
      whisper = engine;
  }

  public iWhisperTranscribe? whisper { get; }
  public iVoxtralTranscribe? voxtral { get; }
  public bool isWhisper => whisper != null;
  public bool isVoxtral => voxtral != null;

  /// <summary>Raised on the engine's thread after each file, with the audio's length and the time it took.</summary>
  public event Action<TimeSpan, TimeSpan>? fileTranscribed;
}

/// <summary>Options of one engine's batch, chosen before it starts.</summary>
public abstract class EngineFileOptions { }

public sealed class WhisperOptions : EngineFileOptions
{
  public TranscribeFileOptions options;
}

public sealed class VoxtralOptions : EngineFileOptions
{
  public VoxtralFileOptions options;

  public string formatSummary() => "Voxtral with default options";
}

/// <summary>Marker for an engine's transcribe options.</summary>
public interface iEngineOptions { }
