using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Viewer.Constants;
using GalreRo.RemoteCoreSDK.Viewer.Data;
using GalreRo.RemoteCoreSDK.Viewer.Drawing;
using GalreRo.RemoteCoreSDK.Viewer.Input;
using GalreRo.RemoteCoreSDK.Viewer.Network;
using GalreRo.RemoteCoreSDK.Viewer.RFB;

namespace GalreRo.RemoteCoreSDK.Viewer {
  /// <summary>
  /// Responsibility: RemoteCoreSDK.Viewer library related events handling.
  /// Synergy: CoreEventsProvider, ViewerCore and/or ViewerCoreEx.
  /// </summary>
  public interface ICoreConsumer {
    /// <summary>
    /// Settings
    /// </summary>
    CoreSettings Settings { get; }

    bool IsStarted { get; }

    /// <summary>
    /// Should contain the call of ICoreEventsConsumer.Start method 
    /// </summary>
    /// <param name="core">RemoteCore.Viewer instance to be validated and started</param>
    Task StartCore(IViewerCore core);

    /// <summary>
    /// This method should return current password to complete standard or tight authorization
    /// </summary>
    /// <returns>Current password</returns>
    /// <example>
    /// If isPredefined is true, path to predefined password may be returned; if isPredefined is false, user interface should request user current password
    /// </example>
    string RequestPassword(bool isPredefined);

    /// <summary>
    /// In case of tight security mode is started, then this method will be called with a list of supported tight security capabilities
    /// </summary>
    /// <param name="supportedCapabilities"></param>
    /// <returns>Selected capability, if non-nullable; null, if we not support any</returns>
    /// <remarks>It is recommended to ensure, that at least one security mode is supported and selected</remarks>
    TightSecurityTypes? RequestTightAuthCapability(List<TightSecurityTypes> supportedCapabilities);

    /// <summary>
    /// Uses by Dispatcher for server identifier requesting. Server id may defined as predefined value.
    /// If the server id was specified by user; isPredefined flag has to be set as false.
    /// </summary>
    /// <param name="isPredefined">If isPredefined is true, method should return the path to predefined server id; if isPredefined is false, user interface should request user current server id</param>
    /// <returns>Dispatcher host id</returns>
    uint? RequestDispatcherId(bool isPredefined);

    /// <summary>
    /// Receives both the new core and the one it replaces, so observers attached to oldCore can be
    /// moved to newCore.
    /// </summary>
    void OnCoreChanged(IViewerCore newCore, IViewerCore oldCore);
    /// <summary>
    /// Authentication failures come here apart from OnError and carry a category in type besides
    /// the text.
    /// </summary>
    void OnAuthError(IViewerCore core, string msg, AuthErrorType type);
    /// <summary>
    /// General errors carry only a text reason, with no category.
    /// </summary>
    void OnError(IViewerCore core, string reason);
    void OnDisconnect(IViewerCore core);

    /// <summary>
    /// Detaches all observers from all RFB connections and dispose all core instances.
    /// It may be called in case of vital system error, please use it carefully
    /// </summary>
    void Stop();
  }

  /// <summary>
  /// Responsibility: observe frame buffer changes for every RFB connection. One of the most important interface.
  /// Synergy: CoreEventsProvider, ViewerCore and/or ViewerCoreEx.
  /// </summary>
  public interface ICoreObserver {
    /// <summary>
    /// This method regularly call every frame update request until FrameBufferUpdated triggered.
    /// It is recommended to reinitialize particular drawer implementation.
    /// </summary>
    /// <param name="sender">Class-sender</param>
    /// <param name="args">Event arguments</param>
    void FrameBufferChanged(object sender, FrameBufferSizeChangedEventArgs args);
        
    /// <summary>
    /// Trigger of the current frame buffer readiness. The implementation of the Draw method should copy buffer contents in a local image or another surface
    /// </summary>
    /// <param name="sender">Class-sender </param>
    /// <param name="args"> Event arguments</param>
    void FrameBufferUpdated(object sender, FrameBufferUpdatedEventArgs args);

    /// <summary>
    /// Let we know that capture operation was finished
    /// </summary>
    /// <param name="sender">Class-sender</param>
    /// <param name="args">Event arguments</param>
    void OnScreenCaptured(object sender, FrameBufferCapturedEventArgs args);

    /// <summary>
    /// Every kind of beep is redirected to common event
    /// </summary>
    /// <param name="sender">Class-sender</param>
    /// <param name="args">Event arguments</param>
    void OnBellReceived(object sender, System.EventArgs args);

    /// <summary>
    /// Connection checker emits the event when connection is not valid
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="args"></param>
    void OnPingTimeoutExpired(object sender, System.EventArgs args);

    /// <summary>
    /// This method will be called if PseudoEncodingType.CursorPos is supported
    /// </summary>
    /// <param name="sender">Class-sender</param>
    /// <param name="args">Event arguments</param>
    void OnServerCursorMoved(object sender, ServerCursorPositionChangedEventArgs args);

    /// <summary>
    /// This method will be called on clipboard content change
    /// </summary>
    /// <param name="sender">Class-sender</param>
    /// <param name="args">Event arguments</param>
    void OnCutText(object sender, CutTextEventArgs args);

    /// <summary>
    /// This method will be called if PseudoEncodingType.DesktopConfiguration is supported
    /// </summary>
    /// <param name="sender">Class-sender</param>
    /// <param name="args">Event arguments</param>
    void DesktopConfigurationChanged(object sender, DesktopConfigurationChangedEventArgs args);
  }

  /// <summary>
  /// Responsibility: RemoteCore.Viewer instance provider.
  /// Synergy: primarily, IClientSDK or IClientLibrary
  /// </summary>
  public interface IViewerCore
      : IRFBKeyEventsSender, IRFBPointerEventsSender, IDisposable, ILoggable
  {
    /// <summary>
    /// Back-Compatibility method
    /// </summary>
    [System.Obsolete("Use ViewerCoreEx method IsStarted instead")]
    bool WasStarted { get; }

    /// <summary>
    /// Events reach ICoreObserver instances attached through AttachCoreEvents.
    /// </summary>
    CoreEventsProvider EventsProvider { get; }

    /// <summary>
    /// Port is an int here but a ushort in the obsolete overload; TCP ports range from 0 to 65535.
    /// </summary>
    Task StartAsync(string host, int port);
    [System.Obsolete("Use StartAsync instead")]
    void Start(string host, ushort port, bool sharedFlag);
    /// <summary>
    /// Runs over a stream that is already open. In RFB, sharedFlag asks the server to leave other
    /// viewers connected.
    /// </summary>
    void Start(Stream stream, bool sharedFlag);
    void Start(Socket socket, bool sharedFlag);
    Task StartAsync(ConnectionDetails connectionDetails);
    /// <summary>
    /// Stop asks the session to end. WaitTermination blocks the calling thread.
    /// </summary>
    void Stop();
    void WaitTermination();

    string GetProtocolString();
    string GetRemoteDesktopName();

    [System.Obsolete("Should be replaced by RequestUpdates")]
    void StopUpdating();
    [System.Obsolete("Should be replaced by RequestUpdates")]
    void ResumeUpdating();
    [System.Obsolete("It's recommended to use RefreshFrameBufferAsync instead")]
    void RefreshFrameBuffer();
    /// <summary>
    /// Prefer this and the other Task-returning methods over their obsolete synchronous
    /// counterparts.
    /// </summary>
    Task RefreshFrameBufferAsync();
    [System.Obsolete("It is recommended to use SendCutTextEventAsync")]
    void SendCutTextEvent(string cutText);
    Task SendCutTextEventAsync(string cutText);

    /// <summary>
    /// In RFB the preferred encoding is a request, and the server may answer with any encoding the
    /// client listed.
    /// </summary>
    void SetPreferredEncoding(GalreRo.RemoteCoreSDK.Constants.EncodingTypes encodingType);
    void AllowCopyRect(bool allow);
    /// <summary>
    /// Level enums turn into these codes through DataExtensions.GetCode, which throws on an
    /// undefined level.
    /// </summary>
    void SetJpegQuality(JpegQualityCode newJpegQualityCode);
    void SetCompression(CompressionCode newCompressionCode);
    [System.Obsolete("Should be replaced by CursorMode")]
    void EnableCursorShapeUpdates(bool enabled);
    [System.Obsolete("Should be replaced by CursorMode")]
    void IgnoreCursorShapeUpdates(bool ignored);
    /// <summary>
    /// Delay is given in milliseconds.
    /// </summary>
    void DeferUpdateRequests(int milliseconds);
    void ForceFullUpdateRequests(bool forceUpdate);
    [System.Obsolete("Use SetPixelFormatAsync instead")]
    void SetPixelFormat(BppType newFormat);
    Task SetPixelFormatAsync(BppType newFormat);
    void SetTightSecurityEnabled(bool enabled);
    /// <summary>
    /// Completion is reported through ICoreObserver.OnScreenCaptured.
    /// </summary>
    void FrameBufferCapture();

    /// <summary>
    /// Extensions get their capability call during the handshake, so register them before the
    /// session starts.
    /// </summary>
    void RegisterExtension(IViewerCoreExtension extension);
    /// <summary>
    /// Read-only view; add entries only through RegisterExtension.
    /// </summary>
    IReadOnlyCollection<IViewerCoreExtension> RegisteredExtensions { get; }

    /// <summary>
    /// Encoding used for cut text exchanged with the server.
    /// </summary>
    void SetClipboardEncoding(Encoding encoding);

    /// <summary>
    /// Replaces the obsolete StopUpdating and ResumeUpdating pair.
    /// </summary>
    public bool RequestUpdates { get; set; }
        
    [System.Obsolete("All Dispatcher related functionality will be removed in a future major release")]
    /// <summary>
    /// The id of dispatcher host. The dispatcher id uses during session initialization.
    /// May be null if session id not used.
    /// </summary>
    /// <seealso cref="RFB.SessionInitializationEvents"/>
    uint? DispatcherHostId { get; set; }

    /// <summary>
    /// Password is used during standard and tight security types
    /// </summary>
    public string Password { get; set; }

    /// <summary>
    /// Frame buffer size
    /// </summary>
    Size FrameBufferSize { get; }

    /// <summary>
    /// Remote desktop configuration
    /// </summary>
    DesktopConfiguration DesktopConfiguration { get; }

    /// <summary>
    /// Return the current core state
    /// </summary>
    ViewerState State { get; }

    /// <summary>
    /// Updates processing features
    /// </summary>
    bool UseUpdatesCollecting { get; set; }
    /// <summary>
    /// Goes with UseUpdatesCollecting.
    /// </summary>
    int UpdatesFlushingTimeout { get; set; }

    /// <summary>
    /// True if connection is shared, false otherwise
    /// </summary>
    bool IsSessionShared { get; set; }

    /// <summary>
    /// Defines how to track cursor position. 
    /// It is recommended to set CursorTrackingMode.Dinamic value 
    /// to monitor for aggressive capture software
    /// </summary>
    public CursorTrackingMode CursorTrackingMode { get; set; }

    /// <summary>
    /// Core events observation methods
    /// </summary>
    /// <param name="coreObserver">An instance of observer callbacks container</param>
    void AttachCoreEvents(ICoreObserver coreObserver);
    /// <summary>
    /// Pass the same instance that was given to AttachCoreEvents.
    /// </summary>
    void DetachCoreEvents(ICoreObserver coreObserver);

    /// <summary>
    /// Apply new settings to many of options in one call. This method also respects IViewerCoreEncodings interface
    /// </summary>
    /// <param name="settings">Instance containing new settings</param>
    Task ApplySettings(CoreSettings settings);

    /// <summary>
    /// Every [interval] milliseconds the device will check connection status. If there is any problem then OnPingTimeoutExpired will be called
    /// </summary>
    int ConnectionCheckInterval { get; set; }
    /// <summary>
    /// Error timeout
    /// </summary>
    int AllowedPingTimeout { get; set; }
    void ResetConnectionChecker();

    void ReserveFramebuffer(Rectangle update, System.Action<FrameBuffer> callback);

    /// <summary>
    /// Tied to the DesktopConfiguration pseudo-encoding, which DesktopConfigurationChanged depends
    /// on.
    /// </summary>
    bool DesktopConfigurationEnabled { get; set; }
  }

  /// <summary>
  /// Reponsibility: Syntetic RfbOutputStream extension. Takes access to core output stream.
  /// Synergy: ViewerCore.
  /// </summary>
  public interface IViewerCoreExtension {
    /// <summary>
    /// Called after ViewerCore Send output stream is set.
    /// </summary>
    /// <param name="writer"></param>
    void SetOutput(IViewerCoreBinaryWriter writer);

    /// <summary>
    /// Called at capability phase of handshaking. Capabilities should be send during this call.
    /// </summary>
    /// <param name="capabilitiesManager"></param>
    void RegisterCapabilities(ICapabilitiesManager capabilitiesManager);

    /// <summary>
    /// Called after message exchange process to ensure extension readiness
    /// </summary>
    /// <param name="tester"></param>
    void CheckStatus(ICapabilityTester tester);
  }
}
