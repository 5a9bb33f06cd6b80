// Stand-in for the native Whisper and Voxtral engines, which cannot be had here. Both run on Whisper.net, so
// the model must be a whisper.cpp ggml file whatever the engine chosen, and the audio WAV, read as Whisper.net reads it.
namespace EngineCommon;

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using EngineCommon.Audio;
using EngineCommon.Progress;
using Voxtral;
using Whisper;
using Whisper.net;
using Whisper.net.Logger;
using Whisper.net.Wave;
using Whisper.ViewModels;

sealed unsafe class SpeechEngine : iWhisperTranscribe, iVoxtralTranscribe
{
  public SpeechEngine(string modelPath, Action<TimeSpan, TimeSpan> fileDone)
  {
    factory = WhisperFactory.FromPath(modelPath);
    // Whisper.net loads the model on first use: load it now, so that a bad model fails here.
    factory.CreateBuilder();
    this.fileDone = fileDone;
  }

  public string[] languageCodes => WhisperFactory.GetSupportedLanguages().ToArray();

  public void transcribeFile(ref WhisperOptions options, string path, iTranscribeSink sink, TranscribeOptions transcribeOptions)
  {
    run(path, options.options, transcribeOptions, sink.cancelToken, null,
      (done, duration) => sink.onProgress(new TranscribeProgress(done, Math.Min(1 - done, window / duration))),
      s => sink.onSegment(new TranscribedSegment(s.Start, s.End, s.Text, (int)(s.Start / window))));
  }

  public void transcribeFile(ref VoxtralFileOptions options, iTextSinkInterop2 sink, string path)
  {
    using var cancel = new CancellationTokenSource();
    var track = new Track();
    bool words = sink.callbackFlags.HasFlag(TextCallbackFlags.AnyWord);
    uint sn = 0;
    run(path, default, default, cancel.Token,
      duration =>
      {
        sink.onFileBegin(duration.Ticks);
        sink.selectAudioTrack([track]);
        sink.onAudioInfo(track, track);
      },
      (done, duration) =>
      {
        track.fraction = done;
        sink.progressAudio((duration * done).Ticks);
        if (sink.shouldCancel) cancel.Cancel();
      },
      s =>
      {
        sink.segmentEdge(true, s.Start.Ticks);
        // Each word keeps the white space before it, so the words make up the segment's text.
        foreach (Match m in Regex.Matches(words ? s.Text : string.Empty, @"\s*\S+"))
        {
          byte[] utf8 = Encoding.UTF8.GetBytes(m.Value);
          fixed (byte* p = utf8)
            sink.word(sn++, p, utf8.Length, default);
        }
        sink.segmentEdge(false, s.End.Ticks);
        sink.progressLanguage(s.End.Ticks);
        if (sink.shouldCancel) cancel.Cancel();
      });
  }

  void run(string path, TranscribeFileOptions o, TranscribeOptions t, CancellationToken token,
    Action<TimeSpan>? begin, Action<double, TimeSpan> progress, Action<SegmentData> segment)
  {
    var watch = Stopwatch.StartNew();
    using var stream = File.OpenRead(path);
    var wave = new WaveParser(stream);
    wave.Initialize();
    stream.Position = 0;
    var duration = TimeSpan.FromSeconds((double)wave.SamplesCount / wave.SampleRate);
    begin?.Invoke(duration);

    var builder = factory.CreateBuilder()
      .WithLanguage(o.language ?? "auto")
      .WithProgressHandler(percent => progress(percent / 100.0, duration));
    if (o.translate)
      builder.WithTranslate();
    if (!string.IsNullOrWhiteSpace(o.prompt))
      builder.WithPrompt(o.prompt);
    if (t.threads > 0)
      builder.WithThreads(t.threads);
    if (t.wordTimestamps || o.splitLongSegments)
      builder.WithTokenTimestamps();
    if (o.splitLongSegments)
      builder.SplitOnWord().WithMaxSegmentLength(maxSegmentLength);

    using var log = t.debugLoggingFlags != 0 ? LogProvider.AddLogger((level, message) => Trace.WriteLine(message, level.ToString())) : null;
    using var processor = builder.Build();
    foreach (var s in processor.ProcessAsync(stream, token).ToBlockingEnumerable(token))
      segment(s);
    token.ThrowIfCancellationRequested();
    fileDone(duration, watch.Elapsed);
  }

  /// <summary>The input file's one track, and how much of it has been read.</summary>
  sealed class Track : iAudioTrack, iFileProgress
  {
    public bool isDefault => true;
    public double fraction { get; set; }
  }

  static readonly TimeSpan window = TimeSpan.FromSeconds(30);
  const int maxSegmentLength = 60;
  readonly WhisperFactory factory;
  readonly Action<TimeSpan, TimeSpan> fileDone;
}
