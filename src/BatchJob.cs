/*
 * Runs the batch screen's transcription on a thread-pool task and writes one output file per
 * input. The constructor copies what it needs from the screen's view model, so later edits there
 * do not reach a running batch. The screen can check validateInputs and validateOutputs before
 * calling runJob. runJob opens each output file into destination, hands the input to the
 * subclass's transcribeFile, and tallies successes and failure messages into a JobResult.
 * WhisperBatchJob is both the engine's sink, appending each segment to destination, and the source
 * of the current file's progress fraction.
 */
namespace TranscribeFile.ViewModels;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using EngineCommon;
using EngineCommon.Audio;
using EngineCommon.Progress;
using Microsoft.Win32;
using Whisper;
using Whisper.ViewModels;

/// <summary>Transcribes the batch screen's input files, each into its own output file.</summary>
internal abstract class BatchJob : IDisposable
{
  protected BatchJob(TranscribeVM vm)
  {
    transcribe = vm.transcribe;
    fileOptions = vm.fileOptions;
    progress = vm.progress;
    registryKey = vm.owner.registryKey;
    // ToArray takes a copy, so adding or removing files on the screen while the batch runs changes
    // nothing here.
    inputs = vm.inputFiles.files.ToArray();
    format = vm.selectedOutputFormat;
    // Null sends each output beside its input; see outputPath.
    outputFolder = vm.specifiedOutput ? vm.outputFolder : null;
  }

  protected readonly TranscribeEngine transcribe;
  protected readonly EngineFileOptions fileOptions;
  protected readonly ProgressVM progress;
  protected CancellationToken cancelJob { get; private set; }

  /// <summary>Output of the current file.</summary>
  protected TextDestinationWriter? destination { get; private set; }

  protected static ReadOnlySpan<byte> whitespaceUtf8 => " \t\r\n"u8;

  /// <summary>Transcribe one file into <see cref="destination"/>.</summary>
  protected abstract void transcribeFile(string path, iEngineOptions? options);

  /// <summary>Null when every input file exists.</summary>
  public string? validateInputs()
  {
    string[] missing = inputs.Where(p => !File.Exists(p)).ToArray();
    return missing.Length == 0 ? null : "These input files are missing:\n" + string.Join("\n", missing);
  }

  public (string? message, bool fatal) validateOutputs()
  {
    // Only a missing folder is fatal; existing outputs just need the user's consent to be
    // overwritten.
    if (outputFolder != null && !Directory.Exists(outputFolder))
      return ("The output folder does not exist.", true);

    // Checks the same paths that runJob will write to.
    string[] existing = inputs.Select(outputPath).Where(File.Exists).ToArray();
    if (existing.Length == 0)
      return (null, false);
    return ("These output files already exist:\n" + string.Join("\n", existing) + "\n\nOverwrite them?", false);
  }

  public Task<JobResult> runJob(CancellationToken token)
  {
    cancelJob = token;
    // Options are read from the registry once per batch, before the task starts; for a non-Whisper
    // engine they stay null.
    iEngineOptions? options = transcribe.isWhisper ? OptionsModel.load(registryKey) : null;
    return Task.Run(() =>
    {
      var result = new JobResult();
      for (int i = 0; i < inputs.Length; i++)
      {
        // Cancellation is checked between files; throwing here ends the task with the exception
        // instead of a JobResult.
        token.ThrowIfCancellationRequested();
        string path = inputs[i];
        fileStatus = $"File {i + 1} of {inputs.Length}: {Path.GetFileName(path)}";
        // The batch bar counts finished files: the third of four files starts at 2/4 = 0.5.
        progress.setState(fileStatus, (double)i / inputs.Length);
        try
        {
          // Opening the writer inside the try makes an output that cannot be created count as that
          // file's failure; the using closes each output before the next file starts.
          using (destination = format.open(outputPath(path)))
            transcribeFile(path, options);
          result.succeeded++;
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
          // Once the batch is cancelled the filter is false, so the exception escapes and stops
          // the loop instead of being counted as a failure.
          result.failed.Add($"{Path.GetFileName(path)}: {ex.Message}");
        }
      }
      return result;
    });
  }

  /// <summary>
  /// For C:\a\talk.wav in srt format with no output folder, this gives C:\a\talk.srt.
  /// </summary>
  string outputPath(string input) =>
    Path.Combine(outputFolder ?? Path.GetDirectoryName(input)!, Path.GetFileNameWithoutExtension(input) + "." + format.extension);

  /// <summary>The first default track, else the first.</summary>
  protected int selectAudioTrack(iAudioTrack[] tracks) => Math.Max(0, Array.FindIndex(tracks, t => t.isDefault));

  protected void onFileBegin(TimeSpan duration)
  {
    this.duration = duration;
  }

  /// <summary>Show how far the engine has read the audio, and how far it has written text.</summary>
  protected void onWindowBegin(TimeSpan language, TimeSpan audio)
  {
    // Keeps the batch fraction and only rewrites the text, e.g. "File 2 of 5: a.wav, audio 0:01:30
    // of 0:10:00, text 0:01:20"; the total comes from onFileBegin.
    progress.setState($"{fileStatus}, audio {audio:h\\:mm\\:ss} of {duration:h\\:mm\\:ss}, text {language:h\\:mm\\:ss}", progress.value);
    progress.fileProgress.update();
  }

  public void Dispose()
  {
    destination?.Dispose();
  }

  readonly RegistryKey registryKey;
  readonly string[] inputs;
  readonly TextDestinationItem format;
  readonly string? outputFolder;
  string fileStatus = string.Empty;
  TimeSpan duration;
}

internal sealed class WhisperBatchJob : BatchJob, iTranscribeSink, iFileProgress
{
  public WhisperBatchJob(TranscribeVM vm) : base(vm) { }

  protected override void transcribeFile(string path, iEngineOptions? options)
  {
    // Throws InvalidCastException unless the screen chose WhisperOptions; the engine gets a
    // reference to this local, so it cannot replace the field.
    var fileOptions = (WhisperOptions)this.fileOptions;
    // Non-null because runJob loads an OptionsModel when the engine is Whisper.
    var tOptions = ((OptionsModel)options!).transcribe;
    // The registry is read again for every file, so a change to the debugLogging value applies
    // from the next file.
    RegistryExt.applyRegistryLoggingFlags(ref tOptions.debugLoggingFlags);
    // Reset before the file bar is pointed at this job, so it does not show the previous file's
    // fraction.
    fraction = 0;
    progress.fileProgress.setSource(this);
    transcribe.whisper!.transcribeFile(ref fileOptions, path, this, tOptions);
  }

  public double fraction { get; private set; }

  CancellationToken iTranscribeSink.cancelToken => cancelJob;

  void iTranscribeSink.onSegment(TranscribedSegment segment) => destination!.addSegment(segment);

  void iTranscribeSink.onProgress(TranscribeProgress progress)
  {
    // Only the completed part is shown; the pending part is dropped.
    fraction = progress.completed;
    this.progress.fileProgress.update();
  }
}

/// <summary>What the batch did.</summary>
internal sealed class JobResult
{
  public int succeeded;
  public readonly List<string> failed = new();

  /// <summary>
  /// Any failure turns the summary box into a warning.
  /// </summary>
  public MessageBoxImage messageImage => failed.Count == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning;

  public override string ToString()
  {
    string done = $"{succeeded} file(s) transcribed.";
    // With three successes and one failure this gives "3 file(s) transcribed.", then "1 failed:"
    // and one line naming the failed file and its error.
    return failed.Count == 0 ? done : done + $"\n{failed.Count} failed:\n" + string.Join("\n", failed);
  }
}
