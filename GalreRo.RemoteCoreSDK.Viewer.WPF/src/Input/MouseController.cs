/*
 * Converts WPF mouse events on a Border into RFB pointer events: a button mask plus a position
 * scaled from view coordinates onto the desktop rectangle given by SetSize. Nothing is sent until
 * SetSender supplies a sender, or while IsBlocked is true. Move events record the position and the
 * Border used for scaling. Button, enter and wheel events reuse the last recorded position. Each
 * button event rebuilds the mask from the event's button states, and the wheel sets a wheel bit
 * for one event and then clears it.
 */
using System;
using System.Drawing;
using System.Windows.Controls;
using System.Windows.Input;
using GalreRo.RemoteCoreSDK.Viewer.Input;
using Border = System.Windows.Controls.Border;

namespace GalreRo.RemoteCoreSDK.Viewer.WPF.Input
{
  internal class MouseController
  {
    public bool IsBlocked { get; set; }

    bool IsReadyForSend => _sender != null && !IsBlocked;

    /// <summary>
    /// MouseButtons bits sent with every pointer event.
    /// </summary>
    private byte _buttonMask;
    private double _x;
    private double _y;
    private Rectangle _desktopRect;
    private Border _view;
    private IRFBPointerEventsSender _sender;

    public void SetSize(Rectangle rect)
    {
      _desktopRect = rect;
    }

    internal void SetSender(IRFBPointerEventsSender sender)
    {
      _sender = sender ?? throw new ArgumentNullException(nameof(sender));
      // A new sender starts with no buttons held.
      _buttonMask = 0;
    }

    internal void ResetSender()
    {
      _sender = null;
    }

    internal void MouseDownHandler(object sender, MouseEventArgs e)
    {
      UpDownHandler(e);
    }

    internal void MouseUpHandler(object sender, MouseButtonEventArgs e)
    {
      UpDownHandler(e);
    }

    internal async void MouseWheelHandler(object sender, MouseWheelEventArgs e)
    {
      if (!IsReadyForSend)
      {
        return;
      }

      int x = xScaled();
      int y = yScaled();
      // A wheel notch is sent as a press and release of a wheel bit, two events; the sign of Delta
      // picks the bit, and a zero Delta just resends the current state.
      if (e.Delta > 0)
      {
        _buttonMask |= (byte)MouseButtons.ButtonWheelUp;
        await _sender.SendPointerEventAsync(_buttonMask, x, y);

        _buttonMask &= (byte)~MouseButtons.ButtonWheelUp;
        await _sender.SendPointerEventAsync(_buttonMask, x, y);
      }
      else if (e.Delta < 0)
      {
        _buttonMask |= (byte)MouseButtons.ButtonWheelDown;
        await _sender.SendPointerEventAsync(_buttonMask, x, y);

        _buttonMask &= (byte)~MouseButtons.ButtonWheelDown;
        await _sender.SendPointerEventAsync(_buttonMask, x, y);
      }
      else
      {
        await _sender.SendPointerEventAsync(_buttonMask, x, y);
      }

      e.Handled = true;
    }

    /// <summary>
    /// Maps the view position onto the desktop rectangle, e.g. width 1920, view width 960, _x 100,
    /// X 0 gives 200. Until a move has set _view, the scale is 1.
    /// </summary>
    internal int xScaled()
    {
      double xScale = 1;
      if (_desktopRect.Width > 1 && _view?.ActualWidth > 0)
      {
        xScale = _desktopRect.Width / _view.ActualWidth;
      }

      return (int)(_x * xScale + _desktopRect.X);
    }

    /// <summary>
    /// Vertical counterpart of xScaled; e.g. with desktop 1920x1080 and view height 540, _y 50 and
    /// Y 0 give 100.
    /// </summary>
    internal int yScaled()
    {
      double yScale = 1;
      if (_desktopRect.Width > 1 && _view?.ActualHeight > 0)
      {
        yScale = _desktopRect.Height / _view.ActualHeight;
      }

      return (int)(_y * yScale + _desktopRect.Y);
    }

    internal async void MouseMoveHandler(object sender, MouseEventArgs e)
    {
      if (!IsReadyForSend)
      {
        return;
      }

      // Only a Border sender is tracked; it becomes the view whose actual size drives scaling.
      if (!(sender is Border control)) return;
      _view = control;

      System.Windows.Point point = e.GetPosition(control);
      // Moves under half a unit on both axes send nothing, which filters out sub-pixel jitter.
      if (Math.Abs(point.X - _x) > 0.5 || Math.Abs(point.Y - _y) > 0.5)
      {
        _x = point.X;
        _y = point.Y;

        await _sender.SendPointerEventAsync(_buttonMask, xScaled(), yScaled());
      }
    }

    internal void MouseEnterEventHandler(object sender, MouseEventArgs args)
    {
      // Resends the current button state at the last recorded position, since the entry position
      // is not read.
      UpDownHandler(args);
    }

    internal void MouseLeaveEventHandler(object sender, MouseEventArgs args)
    {
    }

    internal void Clear()
    {
      _buttonMask = 0;
    }

    private void UpdateButtonMask(MouseEventArgs e)
    {
      // Rebuilt from scratch, so wheel bits and buttons released outside the view do not linger.
      _buttonMask = 0;

      if (e.LeftButton == MouseButtonState.Pressed)
        _buttonMask |= (byte)MouseButtons.ButtonLeft;
      if (e.MiddleButton == MouseButtonState.Pressed)
        _buttonMask |= (byte)MouseButtons.ButtonMiddle;
      if (e.RightButton == MouseButtonState.Pressed)
        _buttonMask |= (byte)MouseButtons.ButtonRight;
    }

    private async void UpDownHandler(MouseEventArgs e)
    {
      if (!IsReadyForSend)
      {
        return;
      }

      UpdateButtonMask(e);
      await _sender.SendPointerEventAsync(_buttonMask, xScaled(), yScaled());
    }
  }
}
