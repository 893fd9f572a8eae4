/*
 * Mutable holder for an SRP session's key and proof strings.
 */
namespace SecureRemotePassword {
    public class SrpSession {
        public string Key { get; set; }
        public string Proof { get; set; }
    }
}
