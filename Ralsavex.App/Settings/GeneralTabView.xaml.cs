/*
 * The General settings tab. The host sets the DataContext to GeneralTabViewModel. The only code
 * here is the folder picker for moving the recordings: the chosen folder goes to
 * ChangeRecordingsFolderAsync, which reports its progress and result in RecordingsFolderStatus.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Ralsavex.App.Settings.ViewModels;

namespace Ralsavex.App.Settings;

public partial class GeneralTabView : UserControl
{
    public GeneralTabView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// async void is the event-handler form; ChangeRecordingsFolderAsync catches its own failures.
    /// </summary>
    private async void OnChooseRecordingsFolder(object sender, RoutedEventArgs e)
    {
        if (DataContext is not GeneralTabViewModel vm || !vm.CanChooseRecordingsFolder) return;
        var dialog = new OpenFolderDialog { Title = "Папка для записей Ralsavex" };
        if (Directory.Exists(vm.RecordingsFolder)) dialog.InitialDirectory = vm.RecordingsFolder;
        var owner = Window.GetWindow(this);
        if ((owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner)) != true) return;
        await vm.ChangeRecordingsFolderAsync(dialog.FolderName);
    }
}
