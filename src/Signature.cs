using System.Security.Cryptography;

namespace BrareRix;

internal static class Signature
{
    /// <summary>
    /// ECDSA P-256/SHA-256 sobre os bytes do manifesto; assinatura DER em base64 (o texto do .sig).
    /// Chave ou assinatura malformada -> false.
    /// </summary>
    public static bool Verify(byte[] data, string signature, string publicKey)
    {
        try
        {
            using var ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            return ec.KeySize == 256 && ec.VerifyData(data, Convert.FromBase64String(signature.Trim()), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (Exception e) when (e is FormatException or CryptographicException) { return false; }
    }
}
