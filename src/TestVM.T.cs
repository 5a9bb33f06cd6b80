/*
 * Runs a single test transcription of one audio file before batch processing. TestBaseVM holds the
 * audio path and the enabled state of the transcribe/cancel button, file picker and Next button,
 * and it stores the skip-step flag in the owner's registry key. TranscribeTestVM adds language,
 * translate and split options. It runs one transcription on a background thread into a SinkVM,
 * whose cancellation token follows whichever CancellationTokenSource is current. Its task
 * completes with file options on Next, null on Back, or as cancelled on Cancel, and preferences
 * are saved before each test run and again on Next.
 */
namespace TranscribeFile.ViewModels;

using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System.Windows;
using Microsoft.Win32;
using System.Runtime.CompilerServices;
using System.IO;
using EngineCommon;
using EngineCommon.ViewModels;
using Whisper;
using Whisper.ViewModels;
using Whisper.Views;

/// <summary>
/// View model for everything in the test TestWindow.
/// </summary>
public abstract class TestBaseVM : BackgroundJobVM
{
  ///<summary>Ctor.</summary>
  /// <param name="owner">The main view model.</param>
  internal TestBaseVM(MainWindowVM owner) : base(owner)
  {
    RegistryKey reg = owner.registryKey;
    // A stored test-audio preference takes precedence, and the shared default is consulted only
    // when none is stored; both may yield null, leaving the path empty and transcription disabled.
    string? path = Preferences.testAudioPath(reg) ?? SharedUtils.testAudioPath();

    if (path != null)
    {
      m_audioPath = path;
      // Transcription is enabled as soon as a path is known; the file's existence is checked
      // later, by canTranscribe when the path changes and by transcribeFile before a run.
      transcribeEnabled = true;
    }

    skipThisStep = reg.getBool(valSkipThisStep);
  }

  ///<summary>Audio file to be transcribed.</summary>
  public string audioPath
  {
    get { return m_audioPath; }

    set
    {
      if (value != null)
      {
        // Surrounding whitespace is stripped, so " a.wav " is stored as "a.wav", and only then is
        // delayNotification called so the bound box picks up the trimmed text.
        var trimmed = value.AsSpan().Trim();
        if (trimmed.Length != value.Length)
        {
          m_audioPath = trimmed.ToString();
          delayNotification(nameof(audioPath));
        }
        else
          m_audioPath = value;
      }
      else
        m_audioPath = string.Empty;

      // Runs on every assignment, so typing a path to a file that exists enables the transcribe
      // button.
      updateWithAudio();
    }
  }
  ///<summary>Select input audio file.</summary>
  internal bool browseForAudio()
  {
    string? directory = null;
    // The picker starts in the current file's folder only if that file exists; otherwise a null
    // directory is passed.
    if (canTranscribe())
      directory = Path.GetDirectoryName(m_audioPath);

    string? path = AudioFilePicker.pickSingle(window, directory);
    if (path == null) return false;

    // The field is assigned directly, bypassing the setter's trimming, so the change notification
    // is raised by hand on the next line.
    m_audioPath = path;
    NotifyOfPropertyChange(nameof(audioPath));
    updateWithAudio();
    return true;
  }

  /// <summary>
  /// Recomputes whether a run is possible and notifies only on a real change;
  /// transcribeOrCancelEnabled is announced too because it derives from transcribeEnabled.
  /// </summary>
  void updateWithAudio()
  {
    bool prev = transcribeEnabled;
    bool now = canTranscribe();
    if (now == prev) return;

    transcribeEnabled = now;
    NotifyOfPropertyChange(nameof(transcribeEnabled));
    NotifyOfPropertyChange(nameof(transcribeOrCancelEnabled));
  }

  ///<summary>True if we have everything needed to start transcribing.</summary>
  protected bool canTranscribe()
  {
    // Hits the file system on every call, so a file deleted after selection disables the button on
    // the next path update.
    return !string.IsNullOrWhiteSpace(m_audioPath) && File.Exists(m_audioPath);
  }

  /// <summary>True when the transcribe button is enabled.</summary>
  public bool transcribeEnabled { get; private set; }
  /// <summary>
  /// The same button means Transcribe while idle and Cancel during a run, so it is enabled when
  /// either action applies.
  /// </summary>
  public bool transcribeOrCancelEnabled => transcribeEnabled || cancelEnabled;

  public string transcribeButtonText { get; private set; } = "Transcribe";
  public string transcribeButtonTooltip { get; private set; } = tooltipTranscribe;

  /// <summary>
  /// False switches to the running state and true back to idle. The Next button is only re-enabled
  /// here and is disabled by actNext. The auto-properties raise no notifications of their own, so
  /// Refresh is called once after all of them change.
  /// </summary>
  protected void enableGui(bool nowEnabled)
  {
    transcribeEnabled = nowEnabled;
    filePickerEnabled = nowEnabled;
    if (nowEnabled)
      nextButtonEnabled = true;

    transcribeButtonText = nowEnabled ? "Transcribe" : "Cancel";
    transcribeButtonTooltip = nowEnabled ? tooltipTranscribe : tooltipCancel;
    Refresh();
  }

  private const string tooltipTranscribe = "Transcribe audio in the selected file";
  private const string tooltipCancel = "Stop transcribing";

  public bool filePickerEnabled { get; private set; } = true;

  public bool nextButtonEnabled { get; protected set; } = true;

  /// <summary>
  /// Set by the derived class when a run starts and cleared once cancellation is requested, which
  /// greys out the Cancel button until the run ends.
  /// </summary>
  protected bool cancelEnabled;

  public bool skipThisStep { get; set; }


  /// <summary>
  /// Registry value name under which skipThisStep is stored.
  /// </summary>
  protected const string valSkipThisStep = "skipTestScreen";

  protected void showInfo(string message, string title)
  {
    MessageBox.Show(window,
      message, title, MessageBoxButton.OK, MessageBoxImage.Information);
  }

  /// <summary>
  /// A cancellation is shown as information under a fixed title, and any other exception as a
  /// warning under the caller's title; both show the exception message.
  /// </summary>
  protected void reportTranscribeException(Exception ex, string errorTitle)
  {
    var message = ex.Message;
    MessageBoxImage image;
    string title;

    if (ex is OperationCanceledException)
    {
      title = "Operation cancelled";
      image = MessageBoxImage.Asterisk;
    }
    else
    {
      title = errorTitle;
      image = MessageBoxImage.Warning;
    }

    MessageBox.Show(window, message, title, MessageBoxButton.OK, image);
  }

  protected virtual void savePreferences()
  {
    // Only the skip flag is written here; the derived override adds the language and checkbox
    // values.
    owner.registryKey.setBool(valSkipThisStep, skipThisStep);
  }

  string m_audioPath = string.Empty;
}

/// <summary>
/// View model for TestWindow.
/// </summary>
public sealed class TranscribeTestVM : TestBaseVM, iTranscribeVM, IDisposable, iOptionsOwner
{
  #region Subclasses

  /// <summary>
  /// Sink that receives the test run's segments and progress and reports cancellation from the
  /// parent's current job.
  /// </summary>
  sealed class SinkVM : TranscribeSinkVM
  {
    readonly TranscribeTestVM parent;

    public SinkVM(MainWindowVM mainWindow, TranscribeTestVM parent) : base(mainWindow.window)
    {
      this.parent = parent;
    }

    /// <summary>
    /// Read on each access, so the token tracks the job now running; with no job it is
    /// CancellationToken.None, which is never cancelled.
    /// </summary>
    protected override CancellationToken cancelToken => parent.cancelJob?.Token ?? CancellationToken.None;
  }
  #endregion // Subclasses

  /// <summary>
  /// Ctor.
  /// </summary>
  /// <param name="owner">The main VM instance.</param>
  /// <param name="engine">The transcription engine.</param>
  internal TranscribeTestVM(MainWindowVM owner,
                            TranscribeEngine engine)
    : base(owner)
  {
    // transcribeFile checks this for null before any run.
    transcribe = engine.whisper;

    languageItems = LanguageItem.supportedLanguages(transcribe);
    transcribeSink = new SinkVM(owner, this);
    performanceStats = new PerformanceStatsVM(window.Dispatcher);
    performanceStats.subscribe(engine);

    // English is the default; it is replaced by the stored language only when that id is still in
    // the list, and stays null if "en" is missing.
    m_selectedLanguage = languageItems.FirstOrDefault(i => i.id == "en");

    RegistryKey reg = owner.registryKey;

    string? langId = reg.getLanguage();
    if (langId != null)
    {
      LanguageItem? item = languageItems.FirstOrDefault(i => i.id == langId);
      if (item != null)
        m_selectedLanguage = item;
    }
    // Called explicitly because the field was set without the setter; translateEnabled starts
    // false, so a non-English choice raises its notification here.
    updatedLanguage(m_selectedLanguage);

    translateChecked = reg.getBool(valTranslate);
    splitLongSegments = reg.getBool(nameof(splitLongSegments));
  }

  ///<summary>Wait for continue/back.</summary>
  internal Task<EngineFileOptions?> task => tcsResult.Task;

  protected override void setCancelledResult()
  {
    // TrySet variants make repeated Cancel or Back calls after completion harmless.
    tcsResult.TrySetCanceled();
  }

  protected override void setBackResult()
  {
    tcsResult.TrySetResult(null);
  }

  #region Properties

  /// <summary>Language selection.</summary>
  public LanguageItem[] languageItems { get; }

  /// <summary>Selected language.</summary>
  public LanguageItem? selectedLanguage
  {
    get { return m_selectedLanguage; }
    set
    {
      m_selectedLanguage = value;
      updatedLanguage(value);
    }
  }
  void updatedLanguage(LanguageItem? item)
  {
    bool prev = translateEnabled;
    // Translation into English is offered only for a non-English source; for example "de" gives
    // true and "en" gives false, and a null selection also counts as non-English.
    bool now = item?.id != "en";
    if (prev == now) return;

    translateEnabled = now;
    NotifyOfPropertyChange(nameof(translateEnabled));
  }

  ///<summary>Translate into English</summary>
  public bool translateChecked { get; set; }

  ///<summary>True if translation enabled.</summary>
  public bool translateEnabled { get; private set; }

  ///<summary>Split long segments into shorter ones.</summary>
  public bool splitLongSegments { get; set; }

  public TranscribeSinkVM transcribeSink { get; }
  #endregion // Properties

  #region GUI Actions

  /// <summary>Action to choose input audio file.</summary>
  void iTranscribeVM.browseForAudio() { browseForAudio(); }

  /// <summary>
  /// Acts as a toggle: while a run is pending, invoking it again requests cancellation instead of
  /// starting a second run.
  /// </summary>
  async void iTranscribeVM.transcribeFile()
  {
    if (transcribeTask != null)
    {
      this.cancelJob?.Cancel();
      // With transcribeEnabled already false during the run, clearing this turns the combined
      // button off until the run ends and enableGui(true) is called.
      cancelEnabled = false;
      NotifyOfPropertyChange(nameof(transcribeOrCancelEnabled));
      return;
    }

    // This is only a safeguard.
    if (transcribe == null)
    {
      MessageBox.Show(window, "Please load a model first", "Unable to transcribe",
        MessageBoxButton.OK, MessageBoxImage.Information);
      return;
    }

    OptionsModel options;
    try
    {
      // Unsaved values from an open options window win over the registry; a load failure aborts
      // before any state changes.
      options = optionsWindow?.currentOptions ?? OptionsModel.load(owner.registryKey);
    }
    catch (Exception ex)
    {
      var message = "Unable to update advanced options\n" + ex.Message.Trim();
      MessageBox.Show(window, message, "Unable to transcribe",
        MessageBoxButton.OK, MessageBoxImage.Warning);

      optionsWindow?.bringToFront();

      return;
    }

    var fileOptions = makeFileOptions(options.fileOptions, true);
    var path = audioPath;

    if (!File.Exists(path))
    {
      MessageBox.Show(window, "The input audio file is missing", "Unable to transcribe",
              MessageBoxButton.OK, MessageBoxImage.Information);
      return;
    }

    // The path and screen choices are saved before the run, so they persist even if it fails.
    Preferences.saveTestAudio(owner.registryKey, path);
    savePreferences();

    // Set before enableGui(false) so transcribeOrCancelEnabled stays true when Refresh runs,
    // keeping the button usable as Cancel.
    cancelEnabled = true;
    enableGui(false);

    var tcsJob = new TaskCompletionSource<bool>();
    var cancelJob = new CancellationTokenSource();
    // The field lets SinkVM and the cancel branch reach this run's source; the local copy is still
    // checked in the catch after cleanupTask clears the field.
    this.cancelJob = cancelJob;

    // A non-null transcribeTask marks a run in progress; actNext awaits it after cancelling.
    transcribeTask = tcsJob.Task;

    try
    {
      transcribeSink.segments.Clear();
      transcribeSink.resetProgress(TranscribeProgress.empty);
      var tOptions = options.transcribe;
      // Word timestamps are forced on for the test run regardless of the saved options.
      tOptions.wordTimestamps = true;
      RegistryExt.applyRegistryLoggingFlags(ref tOptions.debugLoggingFlags);
      // Runs on the thread pool so the window stays responsive; the sink receives segments while
      // the run is in progress.
      await Task.Run(() => transcribe.transcribeFile(ref fileOptions, path, transcribeSink, tOptions));
      transcribeSink.resetProgress(TranscribeProgress.done);
      // tcsJob is completed with true or false and never faulted, so awaiters of transcribeTask
      // resume without an exception.
      tcsJob.SetResult(true);
      cleanupTask();
      enableGui(true);
    }
    catch (Exception ex)
    {
      tcsJob.SetResult(false);
      cleanupTask();
      enableGui(true);

      // Progress keeps what was reached but drops pending state, so a failed or cancelled run does
      // not show work still pending.
      transcribeSink.resetProgress(transcribeSink.progress.clearPending());

      // A failure after a cancel request is silent; only other failures are reported.
      if (cancelJob.IsCancellationRequested)
        return;

      reportTranscribeException(ex, "Unable to transcribe");
    }

    // Clears the shared fields so the next click starts a new run rather than cancelling.
    void cleanupTask()
    {
      this.cancelJob = null;
      transcribeTask = null;
    }
  }

  /// <summary>Performance counters.</summary>
  public PerformanceStatsVM performanceStats { get; }

  void iTranscribeVM.actCancel() { actCancel(); }
  void iTranscribeVM.actBack() { actBack(); }

  protected override void savePreferences()
  {
    base.savePreferences();

    RegistryKey reg = owner.registryKey;
    // actNext returns before this call when no language is selected.
    reg.setLanguage(selectedLanguage!.id);
    reg.setBool(valTranslate, translateChecked);
    reg.setBool(nameof(splitLongSegments), splitLongSegments);
  }

  /// <summary>
  /// Resolves unsaved advanced options, cancels and waits for any running test, requires a
  /// language, saves preferences, then completes the task with options read back from the registry.
  /// </summary>
  async void iTranscribeVM.actNext()
  {
    if (optionsWindow != null)
    {
      if (optionsWindow.changedMade)
      {
        switch (MessageBox.Show(window,
                      "You have made some changes to the advanced options.\n" +
                      "Would you like to save them now?",
                      "Unsaved changes",
                      MessageBoxButton.YesNoCancel,
                      MessageBoxImage.Question))
        {
          case MessageBoxResult.Yes:
            optionsWindow.saveCurrent();
            break;

          // The changes are left unsaved, so they do not reach the options built below from the
          // registry.
          case MessageBoxResult.No:
            break;

          // Cancel keeps the user on this screen and returns focus to the options window.
          case MessageBoxResult.Cancel:
            optionsWindow.bringToFront();
            return;
        }
      }
    }

    {
      var job = cancelJob;
      if (job != null)
      {
        // The run's cleanup clears transcribeTask when it finishes, so the reference is captured
        // before cancelling.
        var myTask = transcribeTask; // Store the task, it gets set to null asynchronously.
        job.Cancel();
        nextButtonEnabled = false;
        NotifyOfPropertyChange(nameof(nextButtonEnabled));
        // Waiting lets the run end and call enableGui(true), which re-enables Next, before the
        // result is set.
        await myTask.ignoreFails();
      }
    }

    if (null == selectedLanguage)
    {
      showInfo("Please select language of the audio.", "Transcribe Setup");
      return;
    }

    savePreferences();

    // File options come from the registry rather than the open window, so only options saved above
    // take effect.
    EngineFileOptions options = makeFileOptions(FileOptionsModel.load(owner.registryKey), false);
    // TrySetResult means a second Next after completion changes nothing.
    tcsResult.TrySetResult(options);
  }

  /// <summary>Free resources.</summary>
  public void Dispose()
  {
    optionsWindow?.Dispose();
    performanceStats.Dispose();
  }
  #endregion // GUI Actions

  ///<summary>Show dialog to change advanced options.</summary>
  public void advancedOptions()
  {
    // At most one options window exists; optionsClosed clears the field when it closes.
    if (optionsWindow != null)
      optionsWindow.bringToFront();
    else
      optionsWindow = TranscribeOptionsPopup.showDialog(window, owner.registryKey, this);
  }

  /// <summary>
  /// Builds plain text for the clipboard and returns false when nothing was produced, so the caller
  /// can show "Nothing to copy".
  /// </summary>
  bool copyPlain(eCopySource what, TranscribedSegment? segment)
  {
    StringBuilder? sb = null;

    // Segments with blank text are skipped and the rest are trimmed, one per line; if every
    // segment is blank the builder stays null and the copy reports nothing.
    void copyAll()
    {
      foreach (var item in transcribeSink.segments)
      {
        var s = item.ToString();
        if (!string.IsNullOrWhiteSpace(s))
        {
          if (sb == null)
            sb = new StringBuilder();
          else if (sb.Length > 0)
            sb.AppendLine();
          sb.Append(s.Trim());
        }
      }
    }

    // Copies only the segments in the given window, each under its tooltip with CRLF replaced by
    // "; ". The trailing AppendLine plus the separator leave a blank line between entries, for
    // example "tip1\ntext1\n\ntip2\ntext2\n".
    void copyWindow(int index)
    {
      foreach (var item in transcribeSink.segments)
      {
        if (item.windowIndex == index)
        {
          var s = item.ToString();
          if (!string.IsNullOrWhiteSpace(s))
          {
            if (sb == null)
              sb = new StringBuilder();
            else if (sb.Length > 0)
              sb.AppendLine();
            sb.AppendLine(item.tooltip.Replace("\r\n", "; "));
            sb.AppendLine(s.Trim());
          }
        }
      }
    }

    // The builder is always created here, so a Segment copy succeeds even when the segment's text
    // is empty.
    void copySegment()
    {
      if (sb == null)
        sb = new StringBuilder();
      sb.AppendLine(segment!.tooltip);
      sb.AppendLine();
      var text = segment?.ToString();
      if (!string.IsNullOrEmpty(text))
        sb.AppendLine(text.Trim());
    }

    switch (what)
    {
      case eCopySource.All: copyAll(); break;
      case eCopySource.Window: copyWindow(segment!.windowIndex); break;
      case eCopySource.Segment: copySegment(); break;
    }

    if (sb == null)
      return false;

    Clipboard.SetText(sb.ToString(), TextDataFormat.UnicodeText);
    return true;
  }

  /// <summary>
  /// Asks the sink for HTML covering all segments, one window or one segment; a blank result counts
  /// as nothing copied.
  /// </summary>
  bool copyFormatted(eCopySource what, TranscribedSegment? segment)
  {
    string? clip = null;
    switch (what)
    {
      case eCopySource.All: clip = transcribeSink.makeHtmlForClipboard(); break;
      case eCopySource.Window: clip = transcribeSink.makeHtmlForClipboard(segment!.windowIndex); break;
      case eCopySource.Segment: clip = transcribeSink.segmentHtmlForClipboard(segment!); break;
    }

    if (string.IsNullOrWhiteSpace(clip))
      return false;

    Clipboard.SetText(clip, TextDataFormat.Html);
    return true;
  }

  void iTranscribeVM.copyText(bool formatted, eCopySource what, TranscribedSegment? segment)
  {
    // Window and Segment copies need the segment the command came from.
    if (what != eCopySource.All && segment == null)
    {
      MessageBox.Show(window, "No segment there", "Copy text",
                      MessageBoxButton.OK, MessageBoxImage.Information);
      return;
    }

    bool didCopy = formatted ? copyFormatted(what, segment) : copyPlain(what, segment);

    if (didCopy == false)
    {
      MessageBox.Show(window, "Nothing to copy", "Copy text",
        MessageBoxButton.OK, MessageBoxImage.Information);
    }
  }

  /// <summary>Options of a file from this screen's choices.</summary>
  WhisperOptions makeFileOptions(FileOptionsModel model, bool test)
  {
    var options = new WhisperOptions();
    options.options.language = selectedLanguage?.id;
    // Translation needs both the enabled state and the checkbox, so a checked box is ignored while
    // the source language is English.
    options.options.translate = translateEnabled && translateChecked;
    options.options.splitLongSegments = splitLongSegments;
    options.options.prompt = model.prompt;
    return options;
  }

  const string valTranslate = "translateToEnglish";

  iOptionsWindow? optionsWindow;

  void iOptionsOwner.optionsClosed()
  {
    optionsWindow = null;
    // The task is still pending while the test window is open, so focus returns to it only then.
    if (task.IsCompleted == false) // If not completed, the main dialog is still active.
      window.Activate();
  }

  readonly iWhisperTranscribe transcribe;

  readonly TaskCompletionSource<EngineFileOptions?> tcsResult = new();
  LanguageItem? m_selectedLanguage;
}
