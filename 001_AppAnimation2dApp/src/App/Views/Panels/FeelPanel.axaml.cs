/*
 * Code-behind that forwards input from this panel to the FeelViewModel held in its DataContext.
 * Button handlers take the clicked item from the button's Tag and pass it to the matching
 * view-model call. Slider and curve-editor drags are wrapped in BeginDrag/EndDrag. If the
 * DataContext is not a FeelViewModel, every handler does nothing.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using AppAnimation2d.App.ViewModels;


namespace AppAnimation2d.App.Views.Panels;


/// <summary>
/// 키의 움직임 감각 설정 패널.
/// 프리셋 카드를 고르거나, 고급 편집기로 곡선을 직접 다듬을 수 있다.
/// 조작은 VM의 모션 명령으로 나가고, 표시는 VM 상태를 따른다.
/// </summary>
public sealed partial class FeelPanel : UserControl
{


    public FeelPanel()
    {
        InitializeComponent();

        // 슬라이더를 놓을 때까지인 조작은 한 단계로 묶어 되돌리기가 한 번에 풀리게 한다.
        WeightSlider.AddHandler(
            InputElement.PointerPressedEvent,
            (_, _) => Vm?.BeginDrag(),
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
        // handledEventsToo lets the release reach EndDrag even after the slider has already
        // handled it.
        WeightSlider.AddHandler(
            InputElement.PointerReleasedEvent,
            (_, _) => Vm?.EndDrag(),
            RoutingStrategies.Bubble,
            handledEventsToo: true);
        // A drag that ends by losing capture, with no release, also reaches EndDrag.
        WeightSlider.PointerCaptureLost += (_, _) => Vm?.EndDrag();

        Editor.CurveEdited += curve => Vm?.EditCurve(curve);
        Editor.DragStarted += () => Vm?.BeginDrag();
        Editor.DragCompleted += () => Vm?.EndDrag();
    }

    /// <summary>
    /// This is read again on each event, so a new DataContext takes effect without subscribing
    /// again.
    /// </summary>
    private FeelViewModel? Vm => DataContext as FeelViewModel;

    private void OnChannelClick(object? sender, RoutedEventArgs e)
    {
        // If the Tag is not a ChannelItem, or the sender is not a Button, the click is ignored.
        if ((sender as Button)?.Tag is FeelViewModel.ChannelItem ch)
            Vm?.SelectChannel(ch);
    }

    private void OnSavedClick(object? sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is FeelViewModel.SavedItem item)
            Vm?.PickSaved(item);
    }

    private void OnDeleteSavedClick(object? sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is FeelViewModel.SavedItem item)
            Vm?.DeleteSaved(item);
    }

    private void OnSaveClick(object? sender, RoutedEventArgs e) => Vm?.SaveCurrent();

    private void OnCopyClick(object? sender, RoutedEventArgs e) => Vm?.Copy();

    private void OnPasteClick(object? sender, RoutedEventArgs e) => Vm?.Paste();

    /// <summary>
    /// The editor button toggles the popup, so a second click closes it.
    /// </summary>
    private void OnEditorClick(object? sender, RoutedEventArgs e)
        => EditorPopup.IsOpen = !EditorPopup.IsOpen;

    private void OnCardClick(object? sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is FeelViewModel.CardItem item)
            Vm?.Pick(item);
    }
}
