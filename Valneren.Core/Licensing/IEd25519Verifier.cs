/*
 * Checks an Ed25519 signature of a message against a public key.
 */
namespace Valneren.Core.Licensing;

public interface IEd25519Verifier
{
    bool Verify(byte[] publicKey, byte[] message, byte[] signature);
}
