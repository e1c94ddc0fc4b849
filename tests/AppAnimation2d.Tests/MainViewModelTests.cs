/*
 * Builds a MainViewModel as the App does and drives it through its commands and public members.
 * The tests check adding a layer and undoing it, the status note, the refusal on a locked layer,
 * and how the busy flag turns export off. Each test disposes the model at its end.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using AppAnimation2d.App.ViewModels;

namespace AppAnimation2d.Tests;

/// <summary>The editor's view model made as the App makes it (<c>new MainViewModel()</c>), driven
/// through its commands as the menus and shortcuts drive it.</summary>
public class MainViewModelTests
{
    [AvaloniaFact]
    public void AddLayer_adds_one_active_layer_and_Undo_takes_it_back()
    {
        var vm = new MainViewModel();
        int before = vm.Project.Layers.Count;

        vm.AddLayerCommand.Execute(null);

        Assert.Equal(before + 1, vm.Project.Layers.Count);
        Assert.Contains(vm.ActiveLayer, vm.Project.Layers);
        // The add is recorded, so undo becomes available.
        Assert.True(vm.UndoCommand.CanExecute(null));

        vm.UndoCommand.Execute(null);

        Assert.Equal(before, vm.Project.Layers.Count);
        vm.Dispose();
    }

    [AvaloniaFact]
    public void ShowNote_puts_the_note_in_the_status_line()
    {
        var vm = new MainViewModel();

        vm.ShowNote("Hecho");

        Assert.Equal("Hecho", vm.StatusNote);
        // One note fills both the status note and the tool hint.
        Assert.Equal("Hecho", vm.ToolHint);
        vm.Dispose();
    }

    [AvaloniaFact]
    public void A_locked_active_layer_refuses_the_edit_and_says_so()
    {
        var vm = new MainViewModel();
        Assert.False(vm.IsLayerLocked());

        vm.ActiveLayer.IsLocked = true;

        Assert.True(vm.IsLayerLocked());
        // The lock check itself leaves a note in the status line once the layer is locked.
        Assert.False(string.IsNullOrEmpty(vm.StatusNote));
        vm.Dispose();
    }

    [AvaloniaFact]
    public void ExportSequence_IsOffWhileAFileJobRuns_AndSaysSo()
    {
        var vm = new MainViewModel();
        bool told = false;
        vm.ExportSequenceCommand.CanExecuteChanged += (_, _) => told = true;
        // Setting IsBusy raises CanExecuteChanged on the export command, so bound menu items
        // refresh.
        vm.IsBusy = true;
        Assert.False(vm.ExportSequenceCommand.CanExecute(null));
        Assert.True(told);
        vm.IsBusy = false;
        Assert.True(vm.ExportSequenceCommand.CanExecute(null));
        vm.Dispose();
    }
}
