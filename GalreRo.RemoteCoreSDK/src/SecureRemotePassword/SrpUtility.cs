/*
 * Checks hex strings used as SRP values: a string passes only if it has exactly the required
 * length and SrpInteger parses it without throwing.
 */
namespace SecureRemotePassword
{
    public static class SrpUtility
    {
        public static bool IsValidInteger(string hexString, int requiredLength)
        {
            if (string.IsNullOrEmpty(hexString) || hexString.Length != requiredLength)
                return false;

            try {
                new SrpInteger(hexString);
                return true;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Salts need twice the hash size in bytes, so a 32-byte hash needs 64 characters.
        /// </summary>
        public static bool IsValidSalt(this SrpParameters parameters, string salt)
            => IsValidInteger(salt, parameters.HashSizeBytes * 2);
        public static bool IsValidVerifier(this SrpParameters parameters, string verifier)
            => IsValidInteger(verifier, parameters.PaddedLength);
    }
}
