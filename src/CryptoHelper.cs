/*
 * Gives RSA key handling and a symmetric cipher for the socket layer. NewRsaProvider loads or
 * creates a private key and caches its XML in a static field. ExportPublicKey and ImportPublicKey
 * convert RSA public parameters to and from an "ssh-rsa" style blob of length-prefixed fields.
 * CreateSecret makes a fresh symmetric key and encrypts it with a peer's public key, and SetSecret
 * decrypts it on the other side. Encrypt and Decrypt prefix each message with its IV and lock the
 * algorithm object while they use it.
 */
using System;
using System.IO;
using System.Security.Cryptography;

using Dratavo.Logging;

namespace Dratavo.SocketInterface
{
    public static class CryptoHelper
    {
        /// <summary>
        /// A 4-byte big-endian length of 7 followed by the ASCII tag "ssh-rsa". Every exported key
        /// starts with it, and ImportPublicKey requires it.
        /// </summary>
        private static readonly byte[] SshRsaPrefix = { 0, 0, 0, 7, (byte)'s', (byte)'s', (byte)'h', (byte)'-', (byte)'r', (byte)'s', (byte)'a' };



        /// <summary>
        /// Static, so every caller of NewRsaProvider in the process gets the same key once it is
        /// set.
        /// </summary>
        private static string _xmlPrivateKey = null;
        /// <summary>
        /// Tries three sources in order: the cached XML, then the key file, then a newly generated
        /// key that is cached and written to the file when a path is given. File write errors are
        /// logged, and the new key is still returned.
        /// </summary>
        public static RSACryptoServiceProvider NewRsaProvider(string privateKeyPath = null)
        {
            var rsa = new RSACryptoServiceProvider();
            if (_xmlPrivateKey != null)
            {
                try
                {
                    rsa.FromXmlString(_xmlPrivateKey);
                    return rsa;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    // A cached key that fails to load is dropped, so the file or a new key is
                    // tried with this same provider.
                    _xmlPrivateKey = null;
                }
            }

            if (privateKeyPath != null && File.Exists(privateKeyPath))
            {
                try
                {
                    var xml = File.ReadAllText(privateKeyPath);
                    rsa.FromXmlString(xml);
                    _xmlPrivateKey = xml;
                    return rsa;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }

            // No key was loaded, so exporting with true takes the provider's own generated key
            // pair, private parts included.
            _xmlPrivateKey = rsa.ToXmlString(true);
            if (privateKeyPath != null)
            {
                try
                {
                    File.WriteAllText(privateKeyPath, _xmlPrivateKey);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }
            
            return rsa;
        }




        /// <summary>
        /// Replaces the algorithm's key and IV with new random ones, then returns the key encrypted
        /// under the peer's public key. The IV is not included; Encrypt sends it in front of each
        /// message.
        /// </summary>
        public static byte[] CreateSecret(SymmetricAlgorithm algo, byte[] publicKey)
        {
            algo.GenerateKey();
            algo.GenerateIV();
            var secret = algo.Key;
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                ImportPublicKey(rsa, publicKey);
                // false selects PKCS#1 v1.5 padding, which SetSecret must use to decrypt.
                return rsa.Encrypt(secret, false);
            }
        }



        public static void SetSecret(SymmetricAlgorithm algo, RSACryptoServiceProvider rsa, byte[] data)
        {
            // Only the key is set; Decrypt takes the IV from each message's prefix.
            algo.Key = rsa.Decrypt(data, false);
        }



        public static byte[] Encrypt(this SymmetricAlgorithm algo, byte[] message)
        {
            // synchronized to prevents issues related to the
            // combination of GenerateIV & IV, and to ensure the
            // encoder is the sole consumer of the SymmetricAlgorithm.
            lock (algo)
            {
                var iv = algo.IV;
                // Initial capacity is one IV plus the padded ciphertext, rounded to whole blocks.
                // For a 20-byte message and 16-byte blocks it is (20 + 32) / 16 * 16 = 48, which
                // is 16 bytes of IV plus 32 bytes of ciphertext.
                using (var strm = new MemoryStream((message.Length + iv.Length * 2) / iv.Length * iv.Length))
                {
                    strm.Write(iv, 0, iv.Length);
                    using (var enc = algo.CreateEncryptor())
                    {
                        using (var crypt = new CryptoStream(strm, enc, CryptoStreamMode.Write))
                        {
                            crypt.Write(message, 0, message.Length);
                            crypt.FlushFinalBlock();
                            // GetBuffer returns the stream's whole backing array, which can be
                            // longer than what was written, so it is trimmed to Length.
                            var messageBytes = strm.GetBuffer();
                            if (messageBytes.Length != strm.Length)
                                Array.Resize(ref messageBytes, (int)strm.Length);
                            // use the last encrypted block as the next iv
                            Array.Copy(messageBytes, messageBytes.Length - iv.Length, iv, 0, iv.Length);
                            // Storing the new IV on the algorithm means the next Encrypt call on
                            // it starts from this message's final block.
                            algo.IV = iv;
                            return messageBytes;
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Decrypts data encrypted with Encrypt().
        /// </summary>
        /// <returns>byte[] decoded data</returns>
        public static byte[] Decrypt(this SymmetricAlgorithm algo, byte[] message)
        {
            // synchronized to ensure the decoder
            // is the sole consumer of the SymmetricAlgorithm.
            lock (algo)
            {
                using (var strm = new MemoryStream(message))
                {
                    // Read the iv out of the encrypted data
                    var iv = new byte[algo.BlockSize / 8];
                    // The first BlockSize / 8 bytes are the IV that Encrypt wrote; the
                    // CryptoStream then reads the rest of the same stream as ciphertext.
                    strm.Read(iv, 0, iv.Length);
                    algo.IV = iv;
                    using (var dec = algo.CreateDecryptor())
                    {
                        using (var crypt = new CryptoStream(strm, dec, CryptoStreamMode.Read))
                        {
                            // The plaintext is never longer than the whole message, so
                            // message.Length is enough for the first buffer.
                            return ReadToEnd(crypt, message.Length);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads an entire input stream by continually doubling the buffer when necessary.
        /// </summary>
        private static byte[] ReadToEnd(Stream stream, int bufferSize)
        {
            // A bufferSize of 0 asks Read for 0 bytes, which returns 0, so an empty array comes
            // back.
            var bytes = new byte[bufferSize];
            var offset = 0;
            int readCount;
            while ((readCount = stream.Read(bytes, offset, bytes.Length - offset)) != 0)
            {
                offset += readCount;
                // A full buffer is doubled before the next Read. For example, 16 gets full and
                // grows to 32, and the last step cuts it to the real count.
                if (offset >= bytes.Length)
                    Array.Resize(ref bytes, bytes.Length * 2);
            }
            if (offset < bytes.Length)
                Array.Resize(ref bytes, offset);
            return bytes;
        }

        /// <summary>
        /// Builds the blob as prefix, then length and exponent, then length and modulus. A 3-byte
        /// exponent with a 256-byte modulus gives 11 + 4 + 3 + 4 + 256 = 278 bytes.
        /// </summary>
        public static byte[] ExportPublicKey(this RSACryptoServiceProvider rsa)
        {
            RSAParameters fields = rsa.ExportParameters(false);

            byte[] result = new byte[SshRsaPrefix.Length + 4 + fields.Exponent.Length + 4 + fields.Modulus.Length];
            Array.Copy(SshRsaPrefix, result, SshRsaPrefix.Length);
            int offset = SshRsaPrefix.Length;
            WriteWithPrefix(fields.Exponent, result, ref offset);
            WriteWithPrefix(fields.Modulus, result, ref offset);
            return result;
        }

        private static void WriteWithPrefix(byte[] source, byte[] destination, ref int offset)
        {
            // The 4-byte length goes first, then the field, and offset moves past both for the
            // next field.
            WriteBigEndian(source.Length, destination, offset);
            Array.Copy(source, 0, destination, offset + 4, source.Length);
            offset += 4 + source.Length;
        }

        private static void WriteBigEndian(int value, byte[] destination, int offset)
        {
            // Writes the most significant byte first; for example, 256 is written as 00 00 01 00.
            destination[offset] = (byte)((value >> 24) & 0xFF);
            destination[offset + 1] = (byte)((value >> 16) & 0xFF);
            destination[offset + 2] = (byte)((value >> 8) & 0xFF);
            destination[offset + 3] = (byte)((value) & 0xFF);
        }

        private static void ImportPublicKey(this RSACryptoServiceProvider rsa, byte[] publicKey)
        {
            // Reads the same layout ExportPublicKey writes, so only a key exported from this class
            // or an identical layout loads.
            if (!CheckHeader(publicKey))
                throw new ArgumentException("missing 'ssh-rsa' header", "publicKey");

            int offset = SshRsaPrefix.Length;
            byte[] exponent = ReadWithPrefix(publicKey, ref offset);
            byte[] modulus = ReadWithPrefix(publicKey, ref offset);
            if (exponent == null || modulus == null)
                throw new ArgumentException("invalid key format", "publicKey");

            rsa.ImportParameters(new RSAParameters { Exponent = exponent, Modulus = modulus });
        }

        private static bool CheckHeader(byte[] publicKey)
        {
            if (publicKey == null || publicKey.Length < SshRsaPrefix.Length)
                return false;

            for (int i = 0; i < SshRsaPrefix.Length; ++i)
            {
                if (publicKey[i] != SshRsaPrefix[i])
                    return false;
            }
            return true;
        }

        private static byte[] ReadWithPrefix(byte[] source, ref int offset)
        {
            if (offset + 4 > source.Length)
                return null;

            // A length whose first byte is 0x80 or above becomes negative here and is rejected by
            // the check below.
            int length = ReadBigEndian(source, offset);
            offset += 4;
            // Offset has already moved past the length field when this check fails; callers then
            // throw, so that offset is never used.
            if (length < 0 || offset + length > source.Length)
                return null;

            byte[] result = new byte[length];
            Array.Copy(source, offset, result, 0, length);
            offset += length;
            return result;
        }

        private static int ReadBigEndian(byte[] source, int offset)
        {
            return (source[offset] << 24) | (source[offset + 1] << 16) | (source[offset + 2] << 8) | source[offset + 3];
        }
    }
}
