using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Cave.Security.Cryptography;
using Xunit;

namespace CertInst.Tests
{
    /// <summary>
    /// Tests of the PEM reader.
    /// </summary>
    public class PEMTests
    {
        /// <summary>
        /// Every certificate of a file is read, and blocks of other kinds are skipped.
        /// </summary>
        [Fact]
        public void ReadCertsReadsEveryCertificateOfAFile()
        {
            string fileName = Path.GetTempFileName();
            try
            {
                File.WriteAllText(fileName, File.ReadAllText("cacert.pem") + File.ReadAllText("testkey.pem"));
                X509Certificate2[] certs = PEM.ReadCerts(fileName);
                Assert.Equal(2, certs.Length);
                Assert.Equal(CACertTests.Expected.Thumbprint, certs[0].Thumbprint);
                Assert.Equal(new X509Certificate2("testkey.pem").Thumbprint, certs[1].Thumbprint);
            }
            finally
            {
                File.Delete(fileName);
            }
        }

        /// <summary>
        /// Text without a certificate throws.
        /// </summary>
        [Fact]
        public void ReadCertWithoutCertificateThrows()
        {
            var ex = Assert.Throws<Exception>(() => PEM.ReadCert(new[] { "-----BEGIN RSA PRIVATE KEY-----", "AAAA", "-----END RSA PRIVATE KEY-----" }));
            Assert.Equal("No certificate found!", ex.Message);
        }

        /// <summary>
        /// A decoded key signs data that its certificate's public key verifies.
        /// </summary>
        [Fact]
        public void DecodeKeyGivesTheKeyOfItsCertificate()
        {
            string[] lines = File.ReadAllLines("testkey.pem");
            int begin = Array.IndexOf(lines, "-----BEGIN RSA PRIVATE KEY-----") + 1;
            int end = Array.IndexOf(lines, "-----END RSA PRIVATE KEY-----");
            byte[] der = Convert.FromBase64String(string.Join("", lines, begin, end - begin));
            byte[] data = { 1, 2, 3, 4 };

            byte[] signature = PEM.DecodeKey(der).SignData(data, "SHA256");

            var publicKey = (RSACryptoServiceProvider)PEM.ReadCert("testkey.pem").PublicKey.Key;
            Assert.True(publicKey.VerifyData(data, "SHA256", signature));
        }

        /// <summary>
        /// Malformed key data throws with the reason.
        /// </summary>
        [Theory]
        [InlineData(new byte[] { 0x02, 0x01, 0x00 }, "SEQUENCE startmark missing!")]
        [InlineData(new byte[] { 0x30, 0x05, 0x02, 0x01, 0x00 }, "Encoded size does not match content length!")]
        [InlineData(new byte[] { 0x30, 0x03, 0x02, 0x01, 0x01 }, "Unknown version!")]
        [InlineData(new byte[] { 0x30, 0x05, 0x02, 0x01, 0x00, 0x04, 0x00 }, "Not an INTEGER!")]
        public void DecodeKeyRejectsMalformedData(byte[] data, string message)
        {
            var ex = Assert.ThrowsAny<Exception>(() => PEM.DecodeKey(data));
            Assert.Equal(message, ex.Message);
        }
    }
}
