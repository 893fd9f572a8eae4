/*
 * Tracks the RFB pointer button mask and last pointer position, turning local mouse events into
 * pointer events on the current sender. Each handler does nothing while no sender is set or
 * IsBlocked is true. SetSender must be called before anything is sent, and ResetSender stops
 * sending without clearing the mask.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using GalreRo.RemoteCoreSDK.Viewer.Input;

namespace GalreRo.Viewer.WinForms.Input
{
    internal class MouseController
    {
        /// <summary>
        /// RFB button bits are 1 left, 2 middle, 4 right, 8 wheel up and 16 wheel down. Pressed
        /// buttons stay set between events, so drags carry them.
        /// </summary>
        private byte _buttonMask;
        /// <summary>
        /// Last position sent by MouseMoveHandler, reused by wheel events, which do not read the
        /// location from their MouseEventArgs.
        /// </summary>
        private int _x;
        private int _y;
        private IRFBPointerEventsSender _sender;

        public bool IsBlocked { get; set; }

        private bool IsReadyForSend => (_sender != null) && !IsBlocked;

        public async void MouseDownHandler(MouseButtons buttons, Point location)
        {
            if (!IsReadyForSend)
            {
                return;
            }

            if (buttons == MouseButtons.Left)
            {
                _buttonMask |= 1;
            }
            if (buttons == MouseButtons.Middle)
            {
                _buttonMask |= 2;
            }
            if (buttons == MouseButtons.Right)
            {
                _buttonMask |= 4;
            }

            await _sender.SendPointerEventAsync(_buttonMask, location.X, location.Y);
        }

        internal async void MouseUpHandler(MouseButtons button, Point location)
        {
            if (!IsReadyForSend)
            {
                return;
            }

            if (button == MouseButtons.Left)
            {
                // 254, 253 and 251 are the complements of 1, 2 and 4, so only the released
                // button's bit is cleared; with left and right held (mask 5), releasing left
                // leaves 4.
                _buttonMask &= 254;
            }
            if (button == MouseButtons.Middle)
            {
                _buttonMask &= 253;
            }
            if (button == MouseButtons.Right)
            {
                _buttonMask &= 251;
            }

            await _sender.SendPointerEventAsync(_buttonMask, location.X, location.Y);
        }

        internal async void MouseWheelHandler(object sender, MouseEventArgs e)
        {
            if (!IsReadyForSend)
            {
                return;
            }

            // A wheel notch is sent as a press and then a release of bit 8 (up) or 16 (down), so
            // mask 0 goes to 8 and back to 0, and any held buttons are kept.
            if (e.Delta > 0)
            {
                _buttonMask |= 8;
                await _sender.SendPointerEventAsync(_buttonMask, _x, _y);

                _buttonMask &= 247;
                await _sender.SendPointerEventAsync(_buttonMask, _x, _y);
            }
            else if (e.Delta < 0)
            {
                _buttonMask |= 16;
                await _sender.SendPointerEventAsync(_buttonMask, _x, _y);

                _buttonMask &= 239;
                await _sender.SendPointerEventAsync(_buttonMask, _x, _y);
            }
            else
            {
                await _sender.SendPointerEventAsync(_buttonMask, _x, _y);
            }
        }

        internal async void MouseMoveHandler(MouseButtons button, Point location)
        {
            if (!IsReadyForSend)
            {
                return;
            }

            // Repeated moves to the same point are dropped, and the position is stored only after
            // the send completes.
            if (location.X != _x || location.Y != _y)
            {
                await _sender.SendPointerEventAsync(_buttonMask, location.X, location.Y);
                _x = location.X;
                _y = location.Y;
            }
        }

        internal void Clear()
        {
            _buttonMask = 0;
        }

        internal void SetSender(IRFBPointerEventsSender sender)
        {
            _buttonMask = 0;
            _sender = sender ?? throw new ArgumentNullException(nameof(sender));
        }

        public void ResetSender()
        {
            _sender = null;
        }
    }
}
