/*
 * Decrypts byte ranges with Blowfish, using one BouncyCastle engine that is keyed in decrypt mode
 * at construction and reused for every call.
 */
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace Authd.util
{
    public class Blowfish
    {
        private BlowfishEngine engine = new BlowfishEngine();

        public Blowfish(byte[] key)
        {
            engine.Init(false, new KeyParameter(key));
        }

        public void Decrypt(byte[] src, byte[] dst, int srcIndex, int dstIndex, int length)
        {
            // Each 8-byte block is decrypted on its own, with no chaining between blocks.
            for (int i = 0; i < length; i += 8)
            {
                engine.ProcessBlock(src, srcIndex + i, dst, dstIndex + i);
            }
        }
    }
}
