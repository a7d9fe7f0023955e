/*
 * Checks an RSA signature over a manifest payload against a caller-supplied public key, using
 * SHA-256 with PKCS#1 v1.5 padding.
 */
using System.Security.Cryptography;

namespace GALREDOR.Core;

public static class ManifestSignature
{
    /* Signature verification is independent from download, therefore always explicit. */
    public static bool Verify(byte[] payload, byte[] signature, RSA trustedPublicKey)
    {
        if (payload is null) throw new ArgumentNullException(nameof(payload));
        if (signature is null) throw new ArgumentNullException(nameof(signature));
        if (trustedPublicKey is null) throw new ArgumentNullException(nameof(trustedPublicKey));

        try
        {
            return trustedPublicKey.VerifyData(
                payload,
                signature,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);
        }
        catch (CryptographicException)
        {
            // A malformed signature or an unusable key counts as not verified, while the null
            // arguments above still throw.
            return false;
        }
    }
}
