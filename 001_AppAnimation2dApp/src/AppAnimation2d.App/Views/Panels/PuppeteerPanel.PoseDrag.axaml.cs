using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using AppAnimation2d.App.Controls;
using AppAnimation2d.App.ViewModels;

namespace AppAnimation2d.App.Views.Panels;

/// <summary>The Puppeteer panel — a pose wheel, a pose pad and the result palette.</summary>
public sealed partial class PuppeteerPanel : UserControl
{
    /// <summary>The puppeteer behind the panel, if the data context is the main view model.</summary>
    private PuppeteerViewModel? Puppeteer => (DataContext as MainViewModel)?.Puppeteer;

    public PuppeteerPanel() => InitializeComponent();

    /// <summary>The wheel picked a direction — start dragging.</summary>
    private void OnWheelPicked()
    {
        // Wheel and pad feed one puppeteer through BeginDrag, Drag, then EndDrag; every handler
        // does nothing unless the data context is the main view model.
        Puppeteer?.BeginDrag();
    }

    /// <summary>The wheel asked to show a new value.</summary>
    private void OnWheelShow(Point value)
    {
        Puppeteer?.Drag(value);
    }

    /// <summary>The wheel let go — end the drag.</summary>
    private void OnWheelReleased()
    {
        Puppeteer?.EndDrag();
    }

    /// <summary>A result was picked out of the palette.</summary>
    private void OnCellPicked(int cell)
    {
        Puppeteer?.PickCell(cell);
    }

    /// <summary>The pose pad picked a coordinate — start dragging.</summary>
    private void OnPadPicked()
    {
        // Same drag sequence as the wheel, acting on the same puppeteer.
        Puppeteer?.BeginDrag();
    }

    /// <summary>The pose pad asked to show a new coordinate.</summary>
    private void OnPadShow(Point value)
    {
        Puppeteer?.Drag(value);
    }

    /// <summary>The pose pad let go — end the drag.</summary>
    private void OnPadReleased()
    {
        Puppeteer?.EndDrag();
    }

    /// <summary>A result was picked out of the palette.</summary>
    private void OnPalettePicked(int cell)
    {
        // Same call as OnCellPicked, so both palette events pick alike.
        Puppeteer?.PickCell(cell);
    }

    /// <summary>A pointer moved over the panel — let the puppeteer refresh its selection.</summary>
    private void OnPanelPointerMoved(object? sender, PointerEventArgs e)
    {
        // Runs on every pointer move over the panel, during a drag or not.
        Puppeteer?.NotifySelection();
    }
}
