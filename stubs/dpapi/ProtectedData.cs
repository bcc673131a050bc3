// Stand-in for Windows DPAPI (ProtectedData), which Linux lacks: the calls Account makes. The blob
// is the data behind a hash of the entropy, so only the same entropy reads it back; nothing here
// is secret, as the tests need no secrecy.
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope) =>
        [.. SHA256.HashData(optionalEntropy ?? []), .. userData];

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var tag = SHA256.HashData(optionalEntropy ?? []);
        if (encryptedData.Length < tag.Length || !encryptedData.AsSpan(0, tag.Length).SequenceEqual(tag))
            throw new CryptographicException("The data is invalid.");
        return encryptedData[tag.Length..];
    }
}
