/*
 * Wraps the WPF open-file and open-folder dialogs; the audio picker limits choices to WAV files,
 * and the folder picker can turn dialog errors into a null result.
 */
namespace EngineCommon;

using System;
using System.Windows;
using Microsoft.Win32;

public static class AudioFilePicker
{
  /// <summary>The audio files the engines read.</summary>
  public const string pattern = "*.wav";
  const string filter = "WAV audio (*.wav)|*.wav";

  public static string? pickSingle(Window owner, string? directory)
  {
    var dialog = new OpenFileDialog { Filter = filter, InitialDirectory = directory ?? string.Empty };
    // Null when the user cancels.
    return dialog.ShowDialog(owner) == true ? dialog.FileName : null;
  }

  public static string[]? pickMultiple(Window owner)
  {
    var dialog = new OpenFileDialog { Filter = filter, Multiselect = true };
    return dialog.ShowDialog(owner) == true ? dialog.FileNames : null;
  }
}

public sealed class FolderPicker
{
  public string? Title { get; set; }
  public string? ResultPath { get; private set; }

  public bool? ShowDialog(Window owner, bool throwOnError)
  {
    try
    {
      var dialog = new OpenFolderDialog { Title = Title };
      bool? result = dialog.ShowDialog(owner);
      // Set whatever the result, so after a cancel it holds the dialog's folder name rather than a
      // choice.
      ResultPath = dialog.FolderName;
      return result;
    }
    catch when (!throwOnError)
    {
      return null;
    }
  }
}
