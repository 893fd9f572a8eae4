/*
 * Event argument types that a viewer core uses to report authentication errors, framebuffer
 * capture, update and resize, and server cursor moves. Other types ask a handler for a password,
 * dispatcher data or a Tight auth capability through settable properties that the handler fills
 * in. FrameBufferUpdatedEventArgs merges the updated rectangles into one bounding rectangle. It
 * hands that rectangle to a FramebufferProvider, whose Reserve passes the region and a callback on
 * to the core.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using GalreRo.RemoteCoreSDK.Viewer.Constants;
using GalreRo.RemoteCoreSDK.Viewer.Data;
using GalreRo.RemoteCoreSDK.Viewer.Drawing;

namespace GalreRo.RemoteCoreSDK.Viewer
{
    /// <summary>
    /// Authorization error event arguments
    /// </summary>
    public class AuthErrorEventArgs : EventArgs
    {
        public AuthErrorEventArgs(string message, AuthErrorType type)
        {
            Type = type;
            Message = message;
        }

        /// <summary>
        /// Error message
        /// </summary>
        public string Message { get; }

        /// <summary>
        /// Authorization type
        /// </summary>
        public AuthErrorType Type { get; }
    }

    public class FrameBufferCapturedEventArgs : EventArgs
    {
        public FrameBufferCapturedEventArgs(FrameBuffer remoteFrameBuffer)
        {
            RemoteFrameBuffer = remoteFrameBuffer;
        }

        public FrameBuffer RemoteFrameBuffer { get; }
    }

    public class FramebufferProvider
    {
        private readonly IViewerCore _core;
        private readonly Rectangle _update;

        /// <summary>
        /// Only code inside the assembly can build a provider, and the rectangle is fixed here, so
        /// every Reserve call on one instance targets the same region.
        /// </summary>
        internal FramebufferProvider(Rectangle update, ViewerCore core)
        {
            _core = core;
            _update = update;
        }
        /// <summary>
        /// Lock the remote framebuffer until <paramref name="callback"/> returns
        /// </summary>
        /// <param name="callback">What to do with the framebuffer. Thread safe</param>
        public void Reserve(Action<FrameBuffer> callback)
        {
            // The provider holds no state beyond the two fields, so each call simply delegates
            // with the stored rectangle.
            _core.ReserveFramebuffer(_update, callback);
        }
    }

    public class FrameBufferUpdatedEventArgs : EventArgs
    {
        internal FrameBufferUpdatedEventArgs(ViewerCore core, ICollection<Rectangle> rectangles)
        {
            // The loop builds the bounding box of all rectangles: for example, (0,0,10,10) and
            // (20,5,5,5) give (0,0,25,10).
            foreach (var rect in rectangles)
            {
                // Rectangle.Union with Rectangle.Empty would stretch the result to reach the
                // origin, so the first rectangle is taken as it is.
                if (UpdatedRectangle.IsEmpty)
                {
                    UpdatedRectangle = rect;
                }
                else
                {
                    UpdatedRectangle = Rectangle.Union(UpdatedRectangle, rect);
                }
            }
            // If the collection is empty, UpdatedRectangle stays Rectangle.Empty and the provider
            // is built with that empty region.
            FramebufferProvider = new FramebufferProvider(UpdatedRectangle, core);
        }

        public Rectangle UpdatedRectangle { get; }
        public FramebufferProvider FramebufferProvider { get; }
    }

    public class FrameBufferSizeChangedEventArgs : EventArgs
    {
        public FrameBufferSizeChangedEventArgs(Size size)
        {
            NewSize = size;
        }

        public FrameBufferSizeChangedEventArgs(int width, int height)
        {
            NewSize = new Size(width, height);
        }

        /// <summary>
        /// With this overload or the two above it, BitsPerPixel is 0, and FrameBufferPixelFormat
        /// keeps its default unless set later.
        /// </summary>
        public FrameBufferSizeChangedEventArgs(int width, int height, int bitsPerPixel)
        {
            BitsPerPixel = bitsPerPixel;
            NewSize = new Size(width, height);
        }

        public FrameBufferSizeChangedEventArgs(int width, int height, FrameBufferPixelFormat frameBufferPixelFormat)
        {
            FrameBufferPixelFormat = frameBufferPixelFormat;
            // BitsPerPixel is copied once here, so assigning FrameBufferPixelFormat later through
            // its public setter leaves BitsPerPixel unchanged.
            BitsPerPixel = frameBufferPixelFormat.BitsPerPixel;
            NewSize = new Size(width, height);
        }

        public Size NewSize { get; }

        /// <summary>
        /// Width and Height are read from NewSize each time rather than stored separately.
        /// </summary>
        public int Width => NewSize.Width;

        public int Height => NewSize.Height;

        public int BitsPerPixel { get; private set; }

        public FrameBufferPixelFormat FrameBufferPixelFormat { get; set; }
    }

    /// <summary>
    /// Adds a Cancel flag on top of the password request, so a handler can either supply Password
    /// or abort.
    /// </summary>
    public class PasswordRequestedEventArgs : RequestPasswordEventArgs
    {
        public PasswordRequestedEventArgs(bool isPasswordPredefined = false) : base(isPasswordPredefined)
        {

        }

        /// <summary>
        /// Cancel authentication, close the connection and dispose core
        /// </summary>
        public bool Cancel { get; set; }
    }

    /// <summary>
    /// Request dispatcher credentials event arguments
    /// </summary>
    [Obsolete("All Dispatcher related functionality will be removed in a future major release")]
    public class RequestDispatcherDataEventArgs : EventArgs
    {
        public RequestDispatcherDataEventArgs(bool isHostIdPredefined = false)
        {
            IsHostIdPredefined = isHostIdPredefined;
        }

        /// <summary>
        /// Host id
        /// </summary>
        public uint? HostId { get; set; }

        /// <summary>
        /// Keyword
        /// </summary>
        public string Keyword { get; set; }

        public string DispatcherName { get; set; }

        public bool IsHostIdPredefined { get; }
    }

    public class RequestPasswordEventArgs : EventArgs
    {
        public RequestPasswordEventArgs(bool isPasswordPredefined = false)
        {
            IsPasswordPredefined = isPasswordPredefined;
        }

        /// <summary>
        /// Server's password
        /// </summary>
        /// <returns>Always or null</returns>
        public string Password { get; set; }

        public bool IsPasswordPredefined { get; }
    }

    public class RequestTightAuthCapabilityEventArgs : EventArgs
    {
        /// <summary>
        /// The caller's list reference is stored without copying, so changes a handler makes to it
        /// are visible to whoever raised the event.
        /// </summary>
        public RequestTightAuthCapabilityEventArgs(List<TightSecurityTypes> supportedTightAuthCapabilities)
        {
            SupportedTightAuthCapabilities = supportedTightAuthCapabilities;
        }

        /// <summary>
        /// Tight auth capability selected for authentication
        /// </summary>
        public TightSecurityTypes? SelectedCapability { get; set; }

        /// <summary>
        /// List of auth capabilities supported by server
        /// </summary>
        /// <returns>Always</returns>
        public List<TightSecurityTypes> SupportedTightAuthCapabilities { get; }
    }

    public class ServerCursorPositionChangedEventArgs : EventArgs
    {
        public ServerCursorPositionChangedEventArgs(int x, int y)
        {
            X = x;
            Y = y;
        }
        public int X { get; }
        public int Y { get; }
    }
}
