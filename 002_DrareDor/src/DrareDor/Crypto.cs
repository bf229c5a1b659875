using System;
using System.Security.Cryptography;
using System.IO;
using System.Text;

namespace DrareDor {
    class Crypto {

        /// <summary>
        /// Salt for the key derivation in Decrypt. The encrypting peer must derive its key and IV
        /// with the same salt bytes.
        /// </summary>
        public const string SESSION_KEY = "sessionkey123";

        /// <summary>
        /// Salt for Encrypt. It must be set before Encrypt is called, because
        /// Encoding.UTF8.GetBytes throws on null.
        /// </summary>
        public string SessionKey;

        private ECDiffieHellmanCng cng { get; set; }
        /// <summary>
        /// Public Key
        /// </summary>
        private byte[] PublicKey { get; set; }

        /// <summary>
        /// 8 Byte Chuck of Public key where byte of value 4 is found
        /// </summary>
        private byte[] prefix { get; set; }

        /// <summary>
        /// Generated shared key
        /// </summary>
        private byte[] sharedKey { get; set; }

        public Crypto() {
            // P-256 gives 32-byte coordinates, so the exported blob is an 8-byte header plus X and
            // Y: 8 + 64 = 72 bytes.
            this.cng = new ECDiffieHellmanCng(256);

            // With the Hash function and SHA-256, DeriveKeyMaterial returns the 32-byte SHA-256 of
            // the raw shared secret.
            this.cng.KeyDerivationFunction = ECDiffieHellmanKeyDerivationFunction.Hash;

            this.cng.HashAlgorithm = CngAlgorithm.Sha256;

            // complete public key
            byte[] cngArr = this.cng.PublicKey.ToByteArray();

            // split public key
            // the first 32 bytes are x values
            byte[] pubKey = new byte[cngArr.Length - 7];

            //skipping the first 8
            Array.Copy(cngArr, 8, pubKey, 1, cngArr.Length - 8);
            // first byte is prefix, since sharing with browser we set 32 bytes (starting with byte with value 4)
            pubKey[0] = 4;

            // The 8-byte blob header is kept so that SetOtherKey can wrap the peer's raw point
            // back into a blob of the same layout.
            byte[] prefix = new byte[8];
            Array.Copy(cngArr, prefix, 8);
            this.prefix = prefix;
            this.PublicKey = pubKey;
        }

        /// <summary>
        /// Set the browser public key and generate a shared key from the public keys
        /// </summary>
        protected internal void SetOtherKey(string clientKey) {
            //get value of public key from browser
            byte[] clientkeyArr = Convert.FromBase64String(clientKey);
            //add prefix
            byte[] full = new byte[clientkeyArr.Length + 7];
            // Expects a 65-byte uncompressed point (0x04, X, Y). The leading byte is dropped and X
            // lands after the header, giving 72 bytes.
            Array.Copy(clientkeyArr, 1, full, 8, clientkeyArr.Length - 1);
            // This key's header only fits a peer key on the same curve with the same coordinate
            // length.
            Array.Copy(this.prefix, full, this.prefix.Length);

            // on the .NET 4.0 platform, the prefix txt contained an
            //8 byte unique ID for the key, which was not
            //accepted by ECDiffieHellmanCng.Create().We worked
            //around it by creating a key first, from the Cng
            //blob, using CngKey.Import() and then used that to
            //create the ECDiffieHellmanCng object
            //https://stackoverflow.com/a/47590109
            CngKey otherKey = CngKey.Import(full, CngKeyBlobFormat.EccPublicBlob);

            // Encrypt and Decrypt both derive from this value, so SetOtherKey must run first.
            this.sharedKey = cng.DeriveKeyMaterial(otherKey);
        }

        /// <summary>
        /// Create a shared encrypted session key
        /// 
        ///  This requires creating a salt to add entropy to the key, as well as an initialization vector(in addition to the "salt" or
        //   "key"), when encrypted for transmission.This detail isn't difficult in .NET, but had to be dealt with
        /// </summary>
        protected internal byte[] Encrypt(byte[] b) {
            byte[] stringArr = Encoding.UTF8.GetBytes(this.SessionKey);
            using (AesManaged tdes = new AesManaged()) {
                // build encryption iv/key w/ the shared key + salt
                Rfc2898DeriveBytes rdb = new Rfc2898DeriveBytes(this.sharedKey, stringArr, 1);
                // The key must be read before the IV. Successive GetBytes calls continue one
                // output stream, and Decrypt reads them in the same order.
                byte[] key = rdb.GetBytes(32);
                byte[] iv = rdb.GetBytes(16);
                using (MemoryStream memoryStream = new MemoryStream()) {
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, tdes.CreateEncryptor(key, iv), CryptoStreamMode.Write)) {
                        cryptoStream.Write(b, 0, b.Length);
                        // Writes the PKCS7 padding, so 20 input bytes come out as 32 bytes.
                        cryptoStream.FlushFinalBlock();
                        cryptoStream.Close();
                        // ToArray still returns the data after Close has closed the memory stream.
                        return memoryStream.ToArray();
                    }
                }
            }
        }


        /// <summary>
        /// Symmetric Key Decryption
        /// </summary>
        protected internal byte[] Decrypt(byte[] bytestobedecrypt) {
            byte[] decryptedbyteArr = null;
            byte[] saltbyteArr = Encoding.UTF8.GetBytes(SESSION_KEY);
            using (MemoryStream memoryStream = new MemoryStream()) {
                using (AesManaged aesAlg = new AesManaged()) {
                    Rfc2898DeriveBytes rfc = new Rfc2898DeriveBytes(sharedKey, saltbyteArr, 1);
                    byte[] key = rfc.GetBytes(32);
                    byte[] iv = rfc.GetBytes(16);
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, aesAlg.CreateDecryptor(key, iv), CryptoStreamMode.Write)) {
                        cryptoStream.Write(bytestobedecrypt, 0, bytestobedecrypt.Length);
                        // A wrong key or truncated input normally fails here with a
                        // CryptographicException on the padding.
                        cryptoStream.FlushFinalBlock();
                        cryptoStream.Close();
                    }
                    decryptedbyteArr = memoryStream.ToArray();
                }
            }
            return decryptedbyteArr;
        }

        /// <summary>
        /// The .NET platform likes to prepend each serialization method with a length (or prefix, as Microsoft likes to call them), which is interpreted almost exactly the same as the 'x' and 'y' values, and would cause problems with cross-platform communication.We
        //need to strip out the first 8 bytes and replace them with the uncompressed EC indicator of 0x04, a compression scheme of sorts.
        /// </summary>
        public string OwnKey() {
            // The 65-byte point encodes to 88 Base64 characters.
            return Convert.ToBase64String(this.PublicKey);
        }

    }
}
