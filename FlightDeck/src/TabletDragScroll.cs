/*
 * Adds drag-to-pan to WPF pages and, through a script string, to web content. Attach keeps one set
 * of closure variables per page and wires them to preview mouse handlers. A left or right press
 * over a scrollable ScrollViewer records a candidate drag. Movement past 6 pixels captures the
 * mouse and scrolls, and release or loss of capture resets the state through Release. FindScroll
 * decides which presses are eligible, and the script applies matching rules in the page.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace FlightDeck;

/// <summary>
/// Brings the desktop drag-to-pan gesture to 8-inch tablet touches and passive mouse drags.
/// Chromium consumes ordinary primary-button drags for text selection, so the WebView uses a
/// small policy script for the same gesture.
/// </summary>
static class TabletDragScroll
{
    /// <summary>
    /// Listens in the capture phase on window, so it sees events before page handlers. It blocks
    /// the context menu everywhere and ignores left presses on buttons and links. A press starts a
    /// drag only when the nearest overflowing ancestor, or the document, can scroll by more than
    /// one pixel. After a drag, the next click is swallowed so the release does not activate
    /// anything. Blur drops the drag.
    /// </summary>
    public const string WebPagePolicy = """
(() => {
  let drag;
  let suppressClick = false;
  const nativeInteraction = 'input,textarea,select,[contenteditable],[role="slider"],.leaflet-container,canvas,video,[data-no-drag-scroll]';
  const leftActivation = 'button,a,summary,[role="button"]';
  window.addEventListener('contextmenu', event => event.preventDefault(), true);
  window.addEventListener('mousedown', event => {
    suppressClick = false;
    if ((event.button !== 0 && event.button !== 2) || event.target.closest?.(nativeInteraction) ||
        (event.button === 0 && event.target.closest?.(leftActivation))) return;
    let scroller = event.target;
    while (scroller instanceof Element) {
      const style = getComputedStyle(scroller);
      if ((/auto|scroll/.test(style.overflowY) && scroller.scrollHeight > scroller.clientHeight + 1) ||
          (/auto|scroll/.test(style.overflowX) && scroller.scrollWidth > scroller.clientWidth + 1)) break;
      scroller = scroller.parentElement;
    }
    scroller ||= document.scrollingElement;
    if (!scroller || (scroller.scrollHeight <= scroller.clientHeight + 1 && scroller.scrollWidth <= scroller.clientWidth + 1)) return;
    drag = { scroller, button: event.button, x: event.clientX, y: event.clientY,
             top: scroller.scrollTop, left: scroller.scrollLeft, moving: false };
  }, true);
  window.addEventListener('mousemove', event => {
    if (!drag) return;
    if (!(event.buttons & (drag.button === 0 ? 1 : 2))) { drag = null; return; }
    const dx = event.clientX - drag.x;
    const dy = event.clientY - drag.y;
    if (!drag.moving && Math.hypot(dx, dy) < 6) return;
    drag.moving = true;
    drag.scroller.scrollTop = drag.top - dy;
    drag.scroller.scrollLeft = drag.left - dx;
    event.preventDefault();
  }, true);
  window.addEventListener('mouseup', event => {
    if (drag && event.button === drag.button) { suppressClick = drag.moving; drag = null; }
  }, true);
  window.addEventListener('click', event => {
    if (suppressClick) { event.preventDefault(); event.stopImmediatePropagation(); suppressClick = false; }
  }, true);
  window.addEventListener('blur', () => { drag = null; });
})();
""";

    public static void Attach(FrameworkElement page)
    {
        ScrollViewer? scroll = null;
        MouseButton button = MouseButton.Left;
        Point start = default;
        double vertical = 0, horizontal = 0;
        bool dragging = false;

        // Marks every context menu as handled, even when already handled, so a right-button pan
        // never ends in a menu.
        page.AddHandler(FrameworkElement.ContextMenuOpeningEvent,
            new ContextMenuEventHandler((_, e) => e.Handled = true), handledEventsToo: true);
        page.PreviewMouseDown += (_, e) =>
        {
            // A second press during an active pan is ignored, so it does not replace the recorded
            // state.
            if (dragging || e.ChangedButton is not (MouseButton.Left or MouseButton.Right)) return;
            // A non-null scroll only marks a candidate. Nothing is captured and no event is
            // handled until the pointer moves past the threshold.
            scroll = FindScroll(page, e.OriginalSource as DependencyObject, e.ChangedButton);
            if (scroll is null) return;
            button = e.ChangedButton;
            start = e.GetPosition(page);
            vertical = scroll.VerticalOffset;
            horizontal = scroll.HorizontalOffset;
        };
        page.PreviewMouseMove += (_, e) =>
        {
            if (scroll is null) return;
            // Cancels if the recorded button is no longer held, for instance when it was released
            // without a matching up event.
            if (button == MouseButton.Left ? e.LeftButton != MouseButtonState.Pressed : e.RightButton != MouseButtonState.Pressed)
            { Release(); return; }
            var delta = e.GetPosition(page) - start;
            if (!dragging)
            {
                // A move of (3, 4) has length 5 and still counts as a click. A move of (6, 0)
                // starts panning.
                if (delta.Length < 6) return;
                // Chromium and child controls may already own pointer capture; in that case a pan would steal
                // their drag, so cancel this passive drag rather than fighting the page for the pointer.
                if (Mouse.Captured is not null || !scroll.CaptureMouse()) { Release(); return; }
                dragging = true;
            }
            // Offsets are set from the starting values, not added up. Dragging 40 pixels down sets
            // the vertical offset 40 below where it started, so the content follows the pointer.
            scroll.ScrollToVerticalOffset(vertical - delta.Y);
            scroll.ScrollToHorizontalOffset(horizontal - delta.X);
            e.Handled = true;
        };
        // Registered with handledEventsToo so the release is seen even if a child control handled
        // it.
        page.AddHandler(FrameworkElement.PreviewMouseUpEvent, new MouseButtonEventHandler((_, e) =>
        {
            if (scroll is null || e.ChangedButton != button) return;
            bool moved = dragging;
            Release();
            // The up event is handled only after a real pan, so a plain click still reaches its
            // target.
            if (moved) e.Handled = true;
        }), handledEventsToo: true);
        // Release clears scroll before releasing capture. The LostMouseCapture that release raises
        // then fails this comparison and does not re-enter.
        page.LostMouseCapture += (_, e) => { if (ReferenceEquals(e.OriginalSource, scroll)) Release(); };
        page.Unloaded += (_, _) => Release();

        void Release()
        {
            var captured = scroll;
            scroll = null;
            dragging = false;
            if (captured is not null && ReferenceEquals(Mouse.Captured, captured)) captured.ReleaseMouseCapture();
        }
    }

    /// <summary>
    /// Walks from the pressed element up to the page. Any editing or range control on the way
    /// vetoes the pan. Buttons veto only left drags. The first ScrollViewer able to scroll by more
    /// than one pixel is returned.
    /// </summary>
    static ScrollViewer? FindScroll(FrameworkElement page, DependencyObject? source, MouseButton button)
    {
        for (var node = source; node is not null && !ReferenceEquals(node, page); node = Parent(node))
        {
            if (node is TextBoxBase or PasswordBox or ScrollBar or Thumb or Slider or System.Windows.Controls.ComboBox)
                return null;
            if (button == MouseButton.Left && node is ButtonBase)
                return null;
            if (node is ScrollViewer viewer && (viewer.ScrollableHeight > 1 || viewer.ScrollableWidth > 1))
                return viewer;
        }
        return null;
    }

    /// <summary>
    /// Visuals follow the visual tree. Other nodes, such as content elements inside text, have no
    /// visual parent and use the logical tree instead.
    /// </summary>
    static DependencyObject? Parent(DependencyObject node)
        => node is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
            ? System.Windows.Media.VisualTreeHelper.GetParent(node)
            : LogicalTreeHelper.GetParent(node);
}
