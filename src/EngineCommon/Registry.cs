namespace EngineCommon;

using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Win32;

/// <summary>Values of the program's registry key.</summary>
public static class RegistryExt
{
  /// <summary>The program's key, under HKEY_CURRENT_USER.</summary>
  public const string keyPath = @"Software\TranscribeFile";

  public static bool getBool(this RegistryKey key, string name) => key.GetValue(name) is int i && i != 0;

  public static void setBool(this RegistryKey key, string name, bool value) => key.SetValue(name, value ? 1 : 0, RegistryValueKind.DWord);

  public static string? getString(this RegistryKey key, string name) => key.GetValue(name) as string;

  public static void setPath(this RegistryKey key, string name, string path) => key.SetValue(name, path, RegistryValueKind.String);

  public static int? getDword(this RegistryKey key, string name) => key.GetValue(name) as int?;

  public static void setDword(this RegistryKey key, string name, int value) => key.SetValue(name, value, RegistryValueKind.DWord);

  public static string? getLanguage(this RegistryKey key) => key.getString(valLanguage);

  public static void setLanguage(this RegistryKey key, string id) => key.SetValue(valLanguage, id, RegistryValueKind.String);

  /// <summary>Add the flags of the "debugLogging" DWORD value, when there is one.</summary>
  public static void applyRegistryLoggingFlags(ref uint flags)
  {
    using var key = Registry.CurrentUser.OpenSubKey(keyPath);
    if (key?.getDword("debugLogging") is int value)
      flags |= (uint)value;
  }

  const string valLanguage = "language";
}

public static class Preferences
{
  /// <summary>The saved test audio file; forgotten once the file is gone.</summary>
  public static string? testAudioPath(RegistryKey reg)
  {
    string? path = reg.getString(valTestAudio);
    if (path == null || File.Exists(path))
      return path;
    reg.DeleteValue(valTestAudio, false);
    return null;
  }

  public static void saveTestAudio(RegistryKey reg, string path) => reg.setPath(valTestAudio, path);

  const string valTestAudio = "testAudio";
}

public static class SharedUtils
{
  /// <summary>sample.wav beside the program, if there is one.</summary>
  public static string? testAudioPath()
  {
    string path = Path.Combine(AppContext.BaseDirectory, "sample.wav");
    return File.Exists(path) ? path : null;
  }

  public static Span<T> span<T>(this List<T> list) => CollectionsMarshal.AsSpan(list);

  /// <summary>Wait for the task, ignoring its failures; null is a finished task.</summary>
  public static async Task ignoreFails(this Task? task)
  {
    if (task == null) return;
    try
    {
      await task;
    }
    catch { }
  }
}
