/*
 * Checks an Ed25519 signature with BouncyCastle and returns false instead of throwing for a key
 * that is not 32 bytes, a signature that is not 64 bytes or any library error.
 */
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Valneren.Core.Licensing;

public sealed class Ed25519Verifier : IEd25519Verifier
{
    public bool Verify(byte[] publicKey, byte[] message, byte[] signature)
    {
        if (publicKey.Length != 32) return false;
        if (signature.Length != 64) return false;
        try
        {
            var signer = new Ed25519Signer();
            signer.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
            signer.BlockUpdate(message, 0, message.Length);
            return signer.VerifySignature(signature);
        }
        catch
        {
            return false;
        }
    }
}
