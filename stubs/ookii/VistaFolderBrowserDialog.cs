// STAND-IN for Ookii.Dialogs.Wpf, which the package registry does not serve: the one class
// IxvoLix uses, with the members it calls, handing on to WPF's own OpenFolderDialog.
using System.Windows;
using Microsoft.Win32;

namespace Ookii.Dialogs.Wpf;

public class VistaFolderBrowserDialog
{
    public string Description { get; set; } = "";
    public bool UseDescriptionForTitle { get; set; }
    public string SelectedPath { get; set; } = "";

    public bool? ShowDialog(Window owner)
    {
        var dialog = new OpenFolderDialog
        {
            Title = UseDescriptionForTitle ? Description : "",
            InitialDirectory = SelectedPath,
        };
        var result = dialog.ShowDialog(owner);
        if (result == true) SelectedPath = dialog.FolderName;
        return result;
    }
}
