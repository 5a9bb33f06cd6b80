/*
 * Configures and runs batch transcription of many files. The constructor summarises the
 * engine-specific file options and loads saved output preferences from the registry. actTranscribe
 * builds the BatchJob that matches the engine, validates inputs and outputs, saves preferences,
 * runs the job with a cancellation source held in the shared field, then restores the GUI and
 * shows the result. The task completes with false on Back or as cancelled on Cancel.
 */
namespace TranscribeFile.ViewModels;

using System;
using System.Windows;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Whisper;
using System.IO;
using EngineCommon;
using Whisper.ViewModels;

///<summary>State object for <see cref="MainWindowVM"/>.</summary>
/// <param name="owner">Top-level model object.</param>
/// <param name="transcribe">API wrapper.</param>
/// <param name="fileOptions">Options utilised when opening the file.</param>
public sealed class TranscribeVM : BackgroundJobVM
{
  internal readonly TranscribeEngine transcribe;
  internal readonly EngineFileOptions fileOptions;

  ///<summary>Wait for continue/back.</summary>
  internal Task<bool> task => tcsResult.Task;

  ///<summary>
  /// Text box above the folder picker button body of the window for
  /// user to click on for convenience.
  /// Returned from folder picker with the button at the end.
  /// Empty if current directory is the best choice.
  /// </summary>
  public string outputFolder { get; set; } = string.Empty;

  ///<summary>False when running state of actions is busy.</summary>
  public bool guiEnabled { get; private set; } = true;

  ///<summary>Ctor.</summary>
  internal TranscribeVM(MainWindowVM owner, TranscribeEngine transcribe, EngineFileOptions fileOptions)
  : base(owner)
  {
    this.transcribe = transcribe;
    this.fileOptions = fileOptions;

    if (transcribe.isVoxtral)
    {
      // The file options must be of the type matching the engine; a mismatch makes the cast throw
      // InvalidCastException.
      var options = (VoxtralOptions)fileOptions;
      optionsSummary = options.formatSummary();
    }
    else if (transcribe.isWhisper)
    {
      var options = (WhisperOptions)fileOptions;
      optionsSummary = options.options.formatSummary(transcribe.whisper!);
    }
    else
    {
      optionsSummary = string.Empty;
    }
    inputFiles = new InputFilesVM(owner);
    outputFormats = TextDestinationItem.supportedFormats;
    progress = new ProgressVM(owner.window.Dispatcher);
    RegistryKey reg = owner.registryKey;

    m_specifiedOutput = reg.getBool(nameof(specifiedOutput));

    string? path = reg.getString(nameof(outputFolder));
    if (path != null)
      outputFolder = path;

    int? selIndex = reg.getDword(nameof(selectedFormatIndex));
    // A stored index outside the current format list is ignored, leaving the default of 0; for
    // example, 5 with four formats is dropped.
    if (selIndex is int index)
    {
      if (index >= 0 && index < outputFormats.Length)
        selectedFormatIndex = index;
    }
  }

  ///<summary>Small label above input files.</summary>
  public string optionsSummary { get; }

  /// <summary>Called for Cancel.</summary>
  protected override void setCancelledResult() => tcsResult.TrySetCanceled();

  /// <summary>Called for Back.</summary>
  protected override void setBackResult() => tcsResult.TrySetResult(false);

  ///<summary>List of input files.</summary>
  public InputFilesVM inputFiles { get; }

  ///<summary>Output formats supported.</summary>
  public TextDestinationItem[] outputFormats { get; }

  ///<summary>Index of desired output format.</summary>
  public int selectedFormatIndex { get; set; }

  ///<summary>Currently selected output format.</summary>
  internal TextDestinationItem selectedOutputFormat => outputFormats[selectedFormatIndex];

  /// <summary>Output to specified output folder.</summary>
  public bool specifiedOutput
  {
    // specifiedOutput and useInputFolders behave as a radio pair: each setter ignores false from
    // the button being unchecked and lets the checked one write the shared field and notify its
    // partner.
    get => m_specifiedOutput;
    set
    {
      if (value == false)
        return;

      m_specifiedOutput = value;
      NotifyOfPropertyChange(nameof(useInputFolders));
    }
  }

  ///<summary>Opposite of <see cref="specifiedOutput"/>.</summary>
  public bool useInputFolders
  {
    get => !m_specifiedOutput;
    set
    {
      if (value == false)
        return;

      m_specifiedOutput = !value;
      NotifyOfPropertyChange(nameof(specifiedOutput));
    }
  }

  ///<summary>Current progress.</summary>
  public ProgressVM progress { get; }

  internal void browseAudioFile()
  {
    // Null means the dialog was cancelled.
    string[]? paths = AudioFilePicker.pickMultiple(window);
    if (paths == null) return;

    inputFiles.addAudioFiles(paths, "Add Audio Files");
  }

  internal void browseAudioFolder()
  {
    string path;
    try
    {
      var picker = new FolderPicker();
      picker.Title = "Select folder with input audio files";
      if (picker.ShowDialog(window, true) != true)
        return;

      string? selected = picker.ResultPath;
      // A folder that no longer exists is ignored without a message.
      if (selected == null || !Directory.Exists(selected))
        return;

      path = selected;
    }
    catch (Exception ex)
    {
      owner.showError("Unable to initialise folder picker", ex);
      return;
    }

    inputFiles.addFolder(path);
  }

  ///<summary>Update with output folder.</summary>
  internal void browseOutputFolder()
  {
    string path;
    try
    {
      var picker = new FolderPicker();
      picker.Title = "Select output folder";
      if (picker.ShowDialog(window, true) != true)
        return;
      string? selected = picker.ResultPath;

      if (selected == null)
        return;

      path = selected;
    }
    catch (Exception ex)
    {
      owner.showError("Unable to initialise folder picker", ex);
      return;
    }

    // Existence is not checked here; validateOutputs checks the folder before a run.
    outputFolder = path;
    NotifyOfPropertyChange(nameof(outputFolder));

    // Choosing a folder also switches to the specified-output mode if it was not already active.
    if (m_specifiedOutput)
      return;

    m_specifiedOutput = true;
    NotifyOfPropertyChange(nameof(specifiedOutput));
    NotifyOfPropertyChange(nameof(useInputFolders));
  }

  BatchJob createBatchJob()
  {
    // Whisper is checked before Voxtral; an engine reporting neither throws NotSupportedException.
    if (transcribe.isWhisper)
      return new WhisperBatchJob(this);

    if (transcribe.isVoxtral)
      return new VoxtralBatchJob(this);

    throw new NotSupportedException();
  }

  internal async void actTranscribe()
    {
    if (inputFiles.empty)
    {
      owner.showInfo(
        "The input file list is empty.\n" +
        "There is nothing to transcribe.",
        "Transcribe Files");

      return;
    }

    BatchJob job = createBatchJob();
    try
    {
      // Check input file paths.
      {
        var error = job.validateInputs();
        if (error != null)
        {
          MessageBox.Show(window, error, "Transcribe Files",
            MessageBoxButton.OK, MessageBoxImage.Warning);
          return;
        }
      }

      // Check output folders.
      {
        // A fatal problem stops the run; any other message becomes a Yes/No question that defaults
        // to No.
        var outputValidation = job.validateOutputs();
        string? errors = outputValidation.message;
        if (errors != null)
        {
          if (outputValidation.fatal)
          {
            MessageBox.Show(window, errors, "Transcribe Files",
              MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
          }

          var rv = MessageBox.Show(window, errors, "Transcribe Files",
            MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
          if (rv != MessageBoxResult.Yes)
            return;
        }
      }

      try
      {
        // Preferences are saved only after validation passes and the user agreed.
        saveOutputPrefs();

        cancelJob = new CancellationTokenSource();
        guiEnabled = false;
        NotifyOfPropertyChange(nameof(guiEnabled));

        Task<JobResult> myTask = job.runJob(cancelJob.Token);
        transcribeTask = myTask;

        JobResult result = await myTask;

        enableGui();
        MessageBox.Show(window, result.ToString(), "Transcribe Files",
          MessageBoxButton.OK, result.messageImage);
      }
      catch (OperationCanceledException)
      {
        enableGui();
      }
      catch (Exception ex)
      {
        enableGui();

        // The comparison with a nullable bool is true only when a source exists and was not
        // cancelled, so errors following a cancel request are not shown.
        if (false == cancelJob?.IsCancellationRequested)
          owner.showError("Unable to transcribe", ex);
      }
      finally
      {
        // Runs after every outcome, so a new run always starts with fresh fields.
        cancelJob = null;
        transcribeTask = null;
      }
    }
    finally
    {
      // The job is disposed on every exit, including the early validation returns.
      job?.Dispose();
    }
  }

  private void enableGui()
  {
    guiEnabled = true;
    NotifyOfPropertyChange(nameof(guiEnabled));
    progress.setIdleState();
  }

  private void saveOutputPrefs()
  {
    RegistryKey reg = owner.registryKey;
    reg.setDword(nameof(selectedFormatIndex), selectedFormatIndex);
    reg.setBool(nameof(specifiedOutput), specifiedOutput);
    // The folder is written only in specified-output mode; otherwise the previously stored folder
    // is kept.
    if (specifiedOutput)
      reg.setPath(nameof(outputFolder), outputFolder);
  }

  bool m_specifiedOutput;
  readonly TaskCompletionSource<bool> tcsResult = new();
}
