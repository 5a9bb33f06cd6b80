/*
 * Holds the Whisper screens' shared parts. TranscribeSinkVM receives the engine's segments and
 * progress, adding them to observable properties through a blocking call onto the UI thread. It
 * turns all segments, those of one window, or a single segment into CF_HTML clipboard text.
 * LanguageItem pairs the engine's language codes with English names. The interfaces describe the
 * test screen's actions and the advanced options window, and OptionsModel with FileOptionsModel
 * store the prompt and thread count in the program's registry key.
 */
namespace Whisper.ViewModels;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Caliburn.Micro;
using EngineCommon;
using Microsoft.Win32;

/// <summary>Collects the test transcript for the view.</summary>
public abstract class TranscribeSinkVM : PropertyChangedBase, iTranscribeSink
{
  protected TranscribeSinkVM(Window window)
  {
    dispatcher = window.Dispatcher;
  }

  protected abstract CancellationToken cancelToken { get; }
  CancellationToken iTranscribeSink.cancelToken => cancelToken;

  public ObservableCollection<TranscribedSegment> segments { get; } = new();

  public TranscribeProgress progress { get; private set; }

  public void resetProgress(TranscribeProgress progress)
  {
    this.progress = progress;
    NotifyOfPropertyChange(nameof(progress));
  }

  // Synchronous, so that everything the engine reported is shown before its call returns.
  void iTranscribeSink.onSegment(TranscribedSegment segment) => dispatcher.Invoke(() => segments.Add(segment));
  void iTranscribeSink.onProgress(TranscribeProgress progress) => dispatcher.Invoke(() => resetProgress(progress));

  public string makeHtmlForClipboard() => htmlForClipboard(segments);

  /// <summary>
  /// Copies only segments whose windowIndex matches, in list order.
  /// </summary>
  public string makeHtmlForClipboard(int windowIndex) => htmlForClipboard(segments.Where(s => s.windowIndex == windowIndex));

  public string segmentHtmlForClipboard(TranscribedSegment segment) => htmlForClipboard([segment]);

  /// <summary>CF_HTML: a header with the UTF-8 byte offsets of the document and the fragment, then the HTML.</summary>
  static string htmlForClipboard(IEnumerable<TranscribedSegment> list)
  {
    var body = new StringBuilder();
    foreach (var segment in list)
    {
      // Blank segments are skipped and the text is HTML-encoded, so characters such as < stay
      // literal.
      string text = segment.text.Trim();
      if (text.Length > 0)
        body.Append("<p>").Append(WebUtility.HtmlEncode(text)).Append("</p>");
    }
    // No text yields an empty string rather than a header with an empty fragment.
    if (body.Length == 0)
      return string.Empty;

    const string header = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
    const string prefix = "<html><body><!--StartFragment-->";
    const string suffix = "<!--EndFragment--></body></html>";
    // D10 pads each offset to ten digits, so the header has the same length, 105 characters,
    // whatever the numbers; it is ASCII, so its characters equal its bytes.
    int startHtml = string.Format(header, 0, 0, 0, 0).Length;
    int startFragment = startHtml + prefix.Length;
    // Only the body can hold non-ASCII text, so it alone is measured in UTF-8 bytes; a 10-byte
    // body gives StartHTML 105, StartFragment 137, EndFragment 147 and EndHTML 179.
    int endFragment = startFragment + Encoding.UTF8.GetByteCount(body.ToString());
    int endHtml = endFragment + suffix.Length;
    return string.Format(header, startHtml, endHtml, startFragment, endFragment) + prefix + body + suffix;
  }

  readonly Dispatcher dispatcher;
}

public enum eCopySource
{
  All,
  Window,
  Segment,
}

/// <summary>A language the model knows.</summary>
public sealed class LanguageItem
{
  LanguageItem(string id)
  {
    this.id = id;
    try
    {
      // Only predefined cultures are accepted; an unknown code throws, and the code itself becomes
      // the name.
      name = CultureInfo.GetCultureInfo(id, true).EnglishName;
    }
    catch (CultureNotFoundException)
    {
      name = id;
    }
  }

  public string id { get; }
  public string name { get; }

  public static LanguageItem[] supportedLanguages(iWhisperTranscribe engine) =>
    engine.languageCodes.Select(id => new LanguageItem(id)).ToArray();
}

/// <summary>The actions of the test screen.</summary>
public interface iTranscribeVM
{
  void browseForAudio();
  void transcribeFile();
  void actCancel();
  void actBack();
  void actNext();
  void copyText(bool formatted, eCopySource what, TranscribedSegment? segment);
  void advancedOptions();
}

public interface iOptionsOwner
{
  void optionsClosed();
}

/// <summary>The open advanced options window.</summary>
public interface iOptionsWindow : IDisposable
{
  /// <summary>The options as entered; throws when an entry is not valid.</summary>
  OptionsModel currentOptions { get; }
  bool changedMade { get; }
  void saveCurrent();
  void bringToFront();
}

/// <summary>The advanced options of the Whisper engine.</summary>
public sealed class OptionsModel : iEngineOptions
{
  public FileOptionsModel fileOptions = new();
  public TranscribeOptions transcribe;

  /// <summary>
  /// Missing registry values give an empty prompt and 0 threads.
  /// </summary>
  public static OptionsModel load(RegistryKey reg) => new()
  {
    fileOptions = FileOptionsModel.load(reg),
    transcribe = new TranscribeOptions { threads = reg.getDword(valThreads) ?? 0 },
  };

  public void save(RegistryKey reg)
  {
    fileOptions.save(reg);
    // Stored as a DWORD named threads, which load reads back.
    reg.setDword(valThreads, transcribe.threads);
  }

  const string valThreads = "threads";
}

public sealed class FileOptionsModel
{
  public string prompt = string.Empty;

  public static FileOptionsModel load(RegistryKey reg) => new() { prompt = reg.getString(nameof(prompt)) ?? string.Empty };

  public void save(RegistryKey reg) => reg.SetValue(nameof(prompt), prompt, RegistryValueKind.String);
}
