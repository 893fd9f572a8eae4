/*
 * Holds the context key for the remote server's name and the interface that receives context
 * updates as string pairs.
 */
using System.Collections.Generic;

namespace GalreRo.RemoteCoreSDK.Viewer.Extensions;

static class ExtensionsContext {
  public const string RemoteNameProperty = "RemoteServerName";
}

interface IExtensionsContextObserver {
  void UpdateContext(IReadOnlyDictionary<string, string> contextUpdate);
}
