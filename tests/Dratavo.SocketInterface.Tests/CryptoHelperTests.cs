/*
 * Checks that a secret made from an RSA public key lets a server-side AES instance decrypt what
 * the client-side instance encrypted.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Dratavo.SocketInterface.Tests
{
    public class CryptoHelperTests
    {
        [Fact]
        public void SecretFromPublicKeyLetsBothSidesTalk()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            try
            {
                using (var rsa = CryptoHelper.NewRsaProvider(path))
                using (var clientAlgo = Aes.Create())
                using (var serverAlgo = Aes.Create())
                {
                    // The new key pair is expected to be saved as XML at the given path.
                    Assert.Contains("<Modulus>", File.ReadAllText(path));
                    var secret = CryptoHelper.CreateSecret(clientAlgo, rsa.ExportPublicKey());
                    CryptoHelper.SetSecret(serverAlgo, rsa, secret);

                    var one = clientAlgo.Encrypt(Encoding.UTF8.GetBytes("first message"));
                    var two = clientAlgo.Encrypt(Encoding.UTF8.GetBytes("second message"));
                    Assert.Equal("first message", Encoding.UTF8.GetString(serverAlgo.Decrypt(one)));
                    Assert.Equal("second message", Encoding.UTF8.GetString(serverAlgo.Decrypt(two)));

                    // CreateSecret is expected to reject this byte array with ArgumentException.
                    Assert.Throws<ArgumentException>(() => CryptoHelper.CreateSecret(clientAlgo, new byte[32]));
                }
            }
            finally
            {
                // The key file is removed even when an assertion fails.
                File.Delete(path);
            }
        }
    }
}
