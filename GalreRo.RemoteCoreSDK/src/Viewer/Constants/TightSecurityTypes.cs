/*
 * Tight security types a consumer can pick from during authentication.
 */
namespace GalreRo.RemoteCoreSDK.Viewer.Constants {
  public enum TightSecurityTypes {
    None = 1,
    VNCAuthentication = 2,
    SRPAuthentication = 0x84,
  }
}
