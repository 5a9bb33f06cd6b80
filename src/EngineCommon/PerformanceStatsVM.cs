/*
 * Shows how fast the engine ran on its last file: it handles the engine's fileTranscribed event,
 * which arrives on the engine's thread, queues the text update on the UI dispatcher, and
 * unsubscribes on Dispose.
 */
namespace EngineCommon.ViewModels;

using System;
using System.Windows.Threading;
using Caliburn.Micro;

/// <summary>Speed of the last file transcribed.</summary>
public sealed class PerformanceStatsVM : PropertyChangedBase, IDisposable
{
  public PerformanceStatsVM(Dispatcher dispatcher)
  {
    this.dispatcher = dispatcher;
  }

  public string text { get; private set; } = string.Empty;

  public void subscribe(TranscribeEngine engine)
  {
    this.engine = engine;
    engine.fileTranscribed += onFileTranscribed;
  }

  void onFileTranscribed(TimeSpan audio, TimeSpan elapsed)
  {
    dispatcher.InvokeAsync(() =>
    {
      // Ten minutes of audio done in two minutes reads as 5.0x real time.
      text = $"Audio {audio:h\\:mm\\:ss} in {elapsed:h\\:mm\\:ss}, {audio / elapsed:F1}x real time";
      NotifyOfPropertyChange(nameof(text));
    });
  }

  public void Dispose()
  {
    if (engine != null)
      engine.fileTranscribed -= onFileTranscribed;
  }

  readonly Dispatcher dispatcher;
  TranscribeEngine? engine;
}
