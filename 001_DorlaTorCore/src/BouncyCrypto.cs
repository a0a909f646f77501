/*
 * Encrypts and decrypts text with a block cipher and PKCS7 padding, defaulting to AES and UTF-8.
 * Encrypt turns text into bytes, runs them through the private cipher routine and returns Base64.
 * Decrypt undoes those steps in reverse order, so both sides need the same key, cipher and
 * encoding.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;
using System;
using System.Text;

namespace DorlaTor.Core
{
    public class BouncyCrypto
    {
        private readonly Encoding _encoding;
        private readonly IBlockCipher _blockCipher;
        private readonly IBlockCipherPadding _padding;
        /// <summary>
        /// Rebuilt and initialised again on every call, so no cipher state carries from one call to
        /// the next.
        /// </summary>
        private PaddedBufferedBlockCipher _cipher;

        public BouncyCrypto():this(new AesEngine(), Encoding.UTF8)
        {}

        public BouncyCrypto(IBlockCipher blockCipher, Encoding encoding)
        {
            _blockCipher = blockCipher;
            _encoding = encoding;
            _padding = new Pkcs7Padding();
        }

        public string Encrypt(string plain, byte[] key)
        {
            var plainData = _encoding.GetBytes(plain);

            var cipherData = BouncyCastleCrypto(true, plainData, key);

            return System.Convert.ToBase64String(cipherData);
        }

        public string Decrypt(string cipher, byte[] key)
        {
            var cipherData = BouncyCastleCrypto(false, System.Convert.FromBase64String(cipher), key);

            return _encoding.GetString(cipherData);
        }


        /// <summary>
        /// With AES's 16-byte blocks, PKCS7 pads a 5-byte input to 16 output bytes and a 16-byte
        /// input to 32, because a whole padding block is added.
        /// </summary>
        private byte[] BouncyCastleCrypto(bool forEncrypt, byte[] input, byte[] key)
        {
            try
            {
                _cipher = (_padding == null) ? new PaddedBufferedBlockCipher(_blockCipher) : new PaddedBufferedBlockCipher(_blockCipher, _padding);

                // AES takes only 16-, 24- or 32-byte keys, and other lengths are rejected.
                var cryptoKey = new KeyParameter(key);
                _cipher.Init(forEncrypt, cryptoKey);

                return _cipher.DoFinal(input);
            }
            catch (CryptoException e)
            {
                // Only the message of the caught exception goes into the new one.
                throw new CryptoException(e.Message);
            }
        }
    }
}
