/*
 * Builds a small modeless options window in code, with a prompt box and a thread count box filled
 * from the saved registry options. showDialog shows it without blocking and tells the owner
 * through optionsClosed when it closes, by any means including Dispose. changedMade tracks edits
 * since opening or the last successful save. currentOptions validates the thread count, and
 * saveCurrent writes to the registry or shows the validation message.
 */
namespace Whisper.Views;

using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Whisper.ViewModels;

/// <summary>Modeless window editing the advanced options.</summary>
public sealed class TranscribeOptionsPopup : Window, iOptionsWindow
{
  public static iOptionsWindow showDialog(Window owner, RegistryKey registryKey, iOptionsOwner optionsOwner)
  {
    var popup = new TranscribeOptionsPopup(registryKey) { Owner = owner };
    popup.Closed += (s, e) => optionsOwner.optionsClosed();
    popup.Show();
    return popup;
  }

  TranscribeOptionsPopup(RegistryKey registryKey)
  {
    this.registryKey = registryKey;
    Title = "Advanced options";
    Width = 400;
    SizeToContent = SizeToContent.Height;

    var saved = OptionsModel.load(registryKey);
    prompt.Text = saved.fileOptions.prompt;
    threads.Text = saved.transcribe.threads.ToString();
    // Attached after the boxes are filled, so loading the saved values does not count as a change.
    prompt.TextChanged += (s, e) => changedMade = true;
    threads.TextChanged += (s, e) => changedMade = true;

    var save = new Button { Content = "Save", HorizontalAlignment = HorizontalAlignment.Right };
    save.Click += (s, e) => saveCurrent();
    var panel = new StackPanel { Margin = new Thickness(8) };
    panel.Children.Add(new Label { Content = "Prompt" });
    panel.Children.Add(prompt);
    panel.Children.Add(new Label { Content = "Threads (0 for the default)" });
    panel.Children.Add(threads);
    panel.Children.Add(save);
    Content = panel;
  }

  public OptionsModel currentOptions
  {
    get
    {
      // For example "abc" or "-1" throws, while "0" is accepted.
      if (!int.TryParse(threads.Text, out int count) || count < 0)
        throw new FormatException("Threads must be a whole number, 0 or more.");
      // Only the prompt and thread count are set; other options keep their defaults.
      var options = new OptionsModel();
      options.fileOptions.prompt = prompt.Text;
      options.transcribe.threads = count;
      return options;
    }
  }

  public bool changedMade { get; private set; }

  public void saveCurrent()
  {
    try
    {
      currentOptions.save(registryKey);
      // Cleared only when the save succeeded.
      changedMade = false;
    }
    catch (FormatException ex)
    {
      MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }
  }

  public void bringToFront() => Activate();

  public void Dispose() => Close();

  readonly RegistryKey registryKey;
  readonly TextBox prompt = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 60 };
  readonly TextBox threads = new();
}
