/*
 * Tunneling choices, with None as the zero default value.
 */
namespace GalreRo.RemoteCoreSDK.Viewer.Constants {
  public enum TunnelingTypes {
    None = 0,
    Sicr1 = 1,
    Sicr2 = 2
  }
}
