namespace EngineCommon.Progress;

/// <summary>How much of the current file has been read.</summary>
public interface iFileProgress
{
  /// <summary>From 0 to 1.</summary>
  double fraction { get; }
}
