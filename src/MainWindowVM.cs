/*
 * Drives the wizard: the model screen loads an engine, then test and batch screens follow until
 * the user goes back or cancels. load builds the engine on a thread-pool thread and only then
 * stores the model path and engine choice in the registry. runWizard awaits each screen's task and
 * switches screens by setting the screen property. BackgroundJobVM gives those screens Cancel and
 * Back actions that first stop the running job. InputFilesVM holds the batch list, while
 * ProgressVM and FileProgressVM can be updated from any thread because they queue their changes on
 * the window's dispatcher.
 */
namespace TranscribeFile.ViewModels;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Caliburn.Micro;
using EngineCommon;
using EngineCommon.Progress;
using Microsoft.Win32;
using Whisper.ViewModels;

/// <summary>The model screen, and the wizard that follows it.</summary>
public sealed class MainWindowVM : PropertyChangedBase
{
  public MainWindowVM(Window window)
  {
    this.window = window;
    // Opens the key, creating it if it is absent.
    registryKey = Registry.CurrentUser.CreateSubKey(RegistryExt.keyPath);
    modelPath = registryKey.getString(nameof(modelPath)) ?? string.Empty;
    // With no saved value the engine defaults to Whisper.
    engineIndex = registryKey.getDword(nameof(engineIndex)) ?? 0;
    screen = this;
  }

  public Window window { get; }
  public RegistryKey registryKey { get; }

  /// <summary>View model of the screen shown.</summary>
  public object screen { get; private set; }

  public string modelPath { get; set; }

  /// <summary>0 for Whisper, 1 for Voxtral.</summary>
  public int engineIndex { get; set; }

  public void showError(string message, Exception ex)
  {
    MessageBox.Show(window, message + "\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
  }

  public void showInfo(string message, string title)
  {
    MessageBox.Show(window, message, title, MessageBoxButton.OK, MessageBoxImage.Information);
  }

  public void browseModel()
  {
    var dialog = new OpenFileDialog { Filter = "Model files|*.bin;*.gguf|All files|*.*" };
    if (dialog.ShowDialog(window) != true) return;
    modelPath = dialog.FileName;
    NotifyOfPropertyChange(nameof(modelPath));
  }

  /// <summary>
  /// async void, so an exception outside the two handlers here reaches the dispatcher; the settings
  /// are saved only after the model has loaded.
  /// </summary>
  public async void load()
  {
    string path = modelPath.Trim();
    bool voxtral = engineIndex == 1;
    TranscribeEngine engine;
    try
    {
      // Loading runs off the UI thread so the window stays responsive.
      engine = await Task.Run(() => new TranscribeEngine(path, voxtral));
    }
    catch (Exception ex)
    {
      showError("Unable to load the model", ex);
      return;
    }
    registryKey.setPath(nameof(modelPath), path);
    registryKey.setDword(nameof(engineIndex), engineIndex);

    try
    {
      // Back from the wizard returns here and shows the model screen; Cancel throws
      // OperationCanceledException and closes the window.
      await runWizard(engine);
      show(this);
    }
    catch (OperationCanceledException)
    {
      window.Close();
    }
  }

  /// <summary>Returns on Back to the model screen; Cancel throws.</summary>
  async Task runWizard(TranscribeEngine engine)
  {
    // Lets the test screen skip itself only the first time after loading, so Back from the batch
    // screen always shows it.
    bool justLoaded = true;
    while (true)
    {
      EngineFileOptions options;
      if (engine.isVoxtral)
        options = new VoxtralOptions();
      else
      {
        // Declared inside the else block, so the test screen is disposed before the batch screen
        // is created.
        using var test = new TranscribeTestVM(this, engine);
        show(test);
        if (justLoaded && test.skipThisStep)
          ((iTranscribeVM)test).actNext();
        justLoaded = false;
        // Null means Back on the test screen, which returns to the model screen.
        EngineFileOptions? result = await test.task;
        if (result == null) return;
        options = result;
      }

      var batch = new TranscribeVM(this, engine, options);
      show(batch);
      await batch.task;
      // Voxtral has no test screen, so after its batch screen the wizard returns to the model
      // screen; Whisper loops back to the test screen.
      if (engine.isVoxtral) return;
    }
  }

  void show(object screen)
  {
    this.screen = screen;
    NotifyOfPropertyChange(nameof(screen));
  }
}

/// <summary>Base of the wizard's screens that run a job in the background.</summary>
public abstract class BackgroundJobVM : PropertyChangedBase
{
  protected BackgroundJobVM(MainWindowVM owner)
  {
    this.owner = owner;
  }

  public MainWindowVM owner { get; }
  protected Window window => owner.window;
  protected CancellationTokenSource? cancelJob;
  protected Task? transcribeTask;

  /// <summary>Raise the change after the current input is handled, so that the view takes the new value.</summary>
  protected void delayNotification(string name) => window.Dispatcher.InvokeAsync(() => NotifyOfPropertyChange(name));

  protected abstract void setCancelledResult();
  protected abstract void setBackResult();

  /// <summary>
  /// The result is set only after the background job has ended, with its failures ignored.
  /// </summary>
  public async void actCancel()
  {
    await stopJob();
    setCancelledResult();
  }

  public async void actBack()
  {
    await stopJob();
    setBackResult();
  }

  Task stopJob()
  {
    cancelJob?.Cancel();
    // With no job the task is null, and the wait completes at once.
    return transcribeTask.ignoreFails();
  }
}

/// <summary>The batch's input files.</summary>
public sealed class InputFilesVM
{
  public InputFilesVM(MainWindowVM owner)
  {
    this.owner = owner;
  }

  public ObservableCollection<string> files { get; } = new();
  public bool empty => files.Count == 0;

  /// <summary>
  /// Duplicates are matched as exact strings: adding three paths of which one is already listed
  /// adds two and reports one skipped.
  /// </summary>
  public void addAudioFiles(IEnumerable<string> paths, string title)
  {
    int skipped = 0;
    foreach (string path in paths)
    {
      if (files.Contains(path))
        skipped++;
      else
        files.Add(path);
    }
    if (skipped > 0)
      owner.showInfo($"{skipped} file(s) already in the list were skipped.", title);
  }

  public void addFolder(string path)
  {
    const string title = "Add Folder";
    // Only the folder itself is searched, not its subfolders.
    string[] found = Directory.GetFiles(path, AudioFilePicker.pattern);
    if (found.Length == 0)
      owner.showInfo("The folder has no audio files.", title);
    else
      addAudioFiles(found, title);
  }

  readonly MainWindowVM owner;
}

/// <summary>Progress of the batch; may be set from any thread.</summary>
public sealed class ProgressVM : PropertyChangedBase
{
  public ProgressVM(Dispatcher dispatcher)
  {
    this.dispatcher = dispatcher;
    fileProgress = new FileProgressVM(dispatcher);
  }

  public string status { get; private set; } = string.Empty;

  /// <summary>Fraction of the batch done.</summary>
  public double value { get; private set; }

  /// <summary>The current file's progress.</summary>
  public FileProgressVM fileProgress { get; }

  /// <summary>
  /// Queued rather than run, so background callers never block; Refresh announces every property at
  /// once.
  /// </summary>
  public void setState(string status, double value)
  {
    dispatcher.InvokeAsync(() =>
    {
      this.status = status;
      this.value = value;
      Refresh();
    });
  }

  /// <summary>
  /// Also detaches the file bar, which then shows 0.
  /// </summary>
  public void setIdleState()
  {
    setState(string.Empty, 0);
    fileProgress.setSource(null);
  }

  readonly Dispatcher dispatcher;
}

public sealed class FileProgressVM : PropertyChangedBase
{
  public FileProgressVM(Dispatcher dispatcher)
  {
    this.dispatcher = dispatcher;
  }

  /// <summary>
  /// Read on the UI thread each time the change is announced, so the source's fraction is sampled
  /// at that moment.
  /// </summary>
  public double value => source?.fraction ?? 0;

  public void setSource(iFileProgress? source)
  {
    this.source = source;
    update();
  }

  /// <summary>Show the source's new value.</summary>
  public void update() => dispatcher.InvokeAsync(() => NotifyOfPropertyChange(nameof(value)));

  readonly Dispatcher dispatcher;
  iFileProgress? source;
}
