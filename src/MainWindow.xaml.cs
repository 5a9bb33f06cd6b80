/*
 * Starts the program and routes the window's button and menu clicks to view models. Each handler
 * reads the DataContext of the control that raised it, which is the view model of the screen
 * holding that control, and casts it to the type that screen uses. A handler attached on a screen
 * of another type fails with InvalidCastException.
 */
namespace TranscribeFile;

using System;
using System.Windows;
using System.Windows.Controls;
using TranscribeFile.ViewModels;
using Whisper.ViewModels;

/// <summary>The wizard's window; its handlers call the view model of the screen that holds the control.</summary>
public partial class MainWindow : Window
{
  /// <summary>
  /// WPF needs the UI thread to be a single-threaded apartment.
  /// </summary>
  [STAThread]
  static void Main() => new Application().Run(new MainWindow());

  public MainWindow()
  {
    InitializeComponent();
    // The main view model starts on the model screen and swaps screens itself.
    DataContext = new MainWindowVM(this);
  }

  static T screen<T>(object sender) => (T)((FrameworkElement)sender).DataContext;

  void browseModel_Click(object sender, RoutedEventArgs e) => screen<MainWindowVM>(sender).browseModel();
  void load_Click(object sender, RoutedEventArgs e) => screen<MainWindowVM>(sender).load();

  void testBrowse_Click(object sender, RoutedEventArgs e) => screen<iTranscribeVM>(sender).browseForAudio();
  void testTranscribe_Click(object sender, RoutedEventArgs e) => screen<iTranscribeVM>(sender).transcribeFile();
  void testOptions_Click(object sender, RoutedEventArgs e) => screen<iTranscribeVM>(sender).advancedOptions();
  void testBack_Click(object sender, RoutedEventArgs e) => screen<iTranscribeVM>(sender).actBack();
  void testNext_Click(object sender, RoutedEventArgs e) => screen<iTranscribeVM>(sender).actNext();
  void testCancel_Click(object sender, RoutedEventArgs e) => screen<iTranscribeVM>(sender).actCancel();
  void copyText_Click(object sender, RoutedEventArgs e) => copy(sender, false);
  void copyHtml_Click(object sender, RoutedEventArgs e) => copy(sender, true);

  /// <summary>The menu's items are the copy sources; the segment is the one selected in the list.</summary>
  static void copy(object sender, bool formatted)
  {
    var item = (MenuItem)sender;
    // The context menu belongs to the transcript list, so its placement target gives the selected
    // segment; with nothing selected the segment is null.
    var list = (ListBox)((ContextMenu)item.Parent).PlacementTarget;
    // Tag must hold the name of an eCopySource member, such as "Window"; otherwise Enum.Parse
    // throws.
    screen<iTranscribeVM>(sender).copyText(formatted, Enum.Parse<eCopySource>((string)item.Tag), list.SelectedItem as TranscribedSegment);
  }

  void addFiles_Click(object sender, RoutedEventArgs e) => screen<TranscribeVM>(sender).browseAudioFile();
  void addFolder_Click(object sender, RoutedEventArgs e) => screen<TranscribeVM>(sender).browseAudioFolder();
  void outputFolder_Click(object sender, RoutedEventArgs e) => screen<TranscribeVM>(sender).browseOutputFolder();
  void transcribe_Click(object sender, RoutedEventArgs e) => screen<TranscribeVM>(sender).actTranscribe();
  void back_Click(object sender, RoutedEventArgs e) => screen<BackgroundJobVM>(sender).actBack();
  void cancel_Click(object sender, RoutedEventArgs e) => screen<BackgroundJobVM>(sender).actCancel();
}
