/*
 * Shows modal folder, file, save and yes/no dialogs for async callers. Each method creates a
 * TaskCompletionSource, runs its dialog on the application dispatcher with Invoke, and sets the
 * result inside that delegate. The returned task is therefore already complete when the method
 * returns. Calls share no state, but Application.Current must exist.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Zenrelix.App.Services;

// Native WPF pickers and confirmations, marshalled onto the UI thread; a cancelled dialog
// is reported as null.
public sealed class WpfDialogService
{
    public Task<string?> PickFolderAsync(string title)
    {
        var tcs = new TaskCompletionSource<string?>();
        // Invoke blocks the caller until the dialog closes. An exception from the dialog is thrown
        // here, directly by this method, rather than faulting the task.
        Application.Current.Dispatcher.Invoke(() =>
        {
            var dlg = new OpenFolderDialog { Title = title };
            // ShowDialog returns bool?, so both false and null count as cancelled and give null.
            tcs.SetResult(dlg.ShowDialog() == true ? dlg.FolderName : null);
        });
        return tcs.Task;
    }

    public Task<string?> PickFileAsync(string title, string filter)
    {
        var tcs = new TaskCompletionSource<string?>();
        Application.Current.Dispatcher.Invoke(() =>
        {
            var dlg = new OpenFileDialog { Title = title, Filter = filter };
            tcs.SetResult(dlg.ShowDialog() == true ? dlg.FileName : null);
        });
        return tcs.Task;
    }

    public Task<string[]?> PickFilesAsync(string title, string filter)
    {
        var tcs = new TaskCompletionSource<string[]?>();
        Application.Current.Dispatcher.Invoke(() =>
        {
            var dlg = new OpenFileDialog { Title = title, Filter = filter, Multiselect = true };
            // Multiselect lets FileNames hold every chosen path; a cancelled dialog gives null,
            // not an empty array.
            tcs.SetResult(dlg.ShowDialog() == true ? dlg.FileNames : null);
        });
        return tcs.Task;
    }

    public Task<string?> PickSaveFileAsync(string title, string filter, string defaultName)
    {
        var tcs = new TaskCompletionSource<string?>();
        Application.Current.Dispatcher.Invoke(() =>
        {
            // defaultName fills in the file name, and FileName is then read back as the chosen
            // path.
            var dlg = new SaveFileDialog { Title = title, Filter = filter, FileName = defaultName };
            tcs.SetResult(dlg.ShowDialog() == true ? dlg.FileName : null);
        });
        return tcs.Task;
    }

    public Task<bool> ConfirmAsync(string title, string message)
    {
        var tcs = new TaskCompletionSource<bool>();
        Application.Current.Dispatcher.Invoke(() =>
        {
            // No is the default button, so accepting the default gives false.
            var r = MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            tcs.SetResult(r == MessageBoxResult.Yes);
        });
        return tcs.Task;
    }
}
