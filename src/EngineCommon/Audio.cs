namespace EngineCommon.Audio;

/// <summary>One audio track of an input file.</summary>
public interface iAudioTrack
{
  bool isDefault { get; }
}
