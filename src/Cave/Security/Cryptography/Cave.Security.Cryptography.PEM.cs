using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Cave.Security.Cryptography
{
    /// <summary>
    /// Provides PEM file decoding methods
    /// </summary>
    public class PEM
    {
        /// <summary>
        /// Reads one DER INTEGER (tag 0x02) and returns its content bytes; the stream must sit on
        /// the tag byte, and any other tag throws.
        /// </summary>
        static byte[] ReadData(BinaryReader reader, bool trim)
        {
            byte tag = reader.ReadByte();
            if (tag != 0x02)
            {
                throw new Exception("Not an INTEGER!");
            }

            int count = ReadIntSize(reader);
            if (trim)
            {
                // Leading zero bytes are dropped so big-endian values like a modulus with a 0x00
                // sign pad reach RSAParameters without the extra byte; an all-zero value would run
                // past its own content.
                while (reader.ReadByte() == 0)
                {
                    count--;
                }

                // The loop consumed the first non-zero byte, so step back one to leave it in the
                // stream.
                reader.BaseStream.Seek(-1, SeekOrigin.Current);
            }

            return reader.ReadBytes(count);
        }

        /// <summary>
        /// Decodes a DER length: below 0x80 the byte is the length itself; otherwise its low 7 bits
        /// give how many big-endian length bytes follow, e.g. 0x82 0x01 0x0A gives 266.
        /// </summary>
        static int ReadIntSize(BinaryReader reader)
        {
            int result = 0;
            int temp = reader.ReadByte();
            if (temp >= 0x80)
            {
                //multibyte
                temp &= 0x7f;
                // Counts above 3 can shift bits out of the int, so very long length fields come
                // out wrong.
                for (int i = 0; i < temp; i++)
                {
                    result <<= 8;
                    result |= reader.ReadByte();
                }
            }
            else
            {
                result = temp;
            }

            return result;
        }

        /// <summary>
        /// Reads a private key from its PEM encoded binary data
        /// </summary>
        /// <param name="data">Data to decode</param>
        /// <returns>A <see cref="RSACryptoServiceProvider"/> instance</returns>
        public static RSACryptoServiceProvider DecodeKey(byte[] data)
        {
            var reader = new BinaryReader(new MemoryStream(data));
            if (reader.ReadByte() != 0x30)
            {
                throw new NotImplementedException("SEQUENCE startmark missing!");
            }

            int listLength = ReadIntSize(reader);
            if ((reader.BaseStream.Length - reader.BaseStream.Position) != listLength)
            {
                throw new Exception("Encoded size does not match content length!");
            }

            bool versionOK = false;
            byte[] versionData = ReadData(reader, false);
            // The version must be zero, encoded in one or two bytes; a longer or non-zero version
            // throws.
            if (versionData.Length == 1)
            {
                versionOK = versionData[0] == 0x00;
            }
            else if (versionData.Length == 2)
            {
                versionOK = BitConverter.ToInt16(versionData, 0) == 0x00;
            }

            if (!versionOK)
            {
                throw new Exception("Unknown version!");
            }

            var parms = new RSAParameters();
            // Fields are read in the fixed DER order of the key sequence; reordering these lines
            // would assign the wrong values.
            parms.Modulus = ReadData(reader, true);
            parms.Exponent = ReadData(reader, true);
            parms.D = ReadData(reader, true);
            parms.P = ReadData(reader, true);
            parms.Q = ReadData(reader, true);
            parms.DP = ReadData(reader, true);
            parms.DQ = ReadData(reader, true);
            parms.InverseQ = ReadData(reader, true);

            // A named container is used but PersistKeyInCsp is false, so the imported key is not
            // left in the store after the provider is disposed.
            var csp = new RSACryptoServiceProvider(new CspParameters() { KeyContainerName = "Temp" });
            csp.PersistKeyInCsp = false;
            csp.ImportParameters(parms);

            return csp;
        }

        /// <summary>
        /// Reads a list of <see cref="X509Certificate2"/> from a PEM file
        /// </summary>
        /// <param name="fileName">Path to the file to decode</param>
        /// <returns>An array of <see cref="X509Certificate2"/> objects</returns>
        public static X509Certificate2[] ReadCerts(string fileName)
        {
            return ReadCerts(File.ReadAllLines(fileName));
        }

        /// <summary>
        /// Reads a list of <see cref="X509Certificate2"/> from encoded text strings
        /// </summary>
        /// <param name="texts">PEM encoded text to decode</param>
        /// <returns>An array of <see cref="X509Certificate2"/> objects</returns>
        public static X509Certificate2[] ReadCerts(string[] texts)
        {
            var result = new System.Collections.Generic.List<X509Certificate2>();
            System.Text.StringBuilder builder = null;
            foreach (string line in texts)
            {
                if (line.Trim() == "-----BEGIN CERTIFICATE-----")
                {
                    builder = new System.Text.StringBuilder();
                }
                else if (line.Trim() == "-----END CERTIFICATE-----")
                {
                    // The joined base64 text is decoded to DER bytes, which X509Certificate2
                    // accepts on every runtime.
                    result.Add(new X509Certificate2(Convert.FromBase64String(builder.ToString())));
                    builder = null;
                }
                else
                {
                    if (builder != null)
                    {
                        builder.Append(line);
                    }
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Reads a single <see cref="X509Certificate2"/> from a PEM file
        /// </summary>
        /// <param name="fileName">Path to the file to decode</param>
        /// <returns>An <see cref="X509Certificate2"/> objects</returns>
        public static X509Certificate2 ReadCert(string fileName)
        {
            X509Certificate2[] certs = ReadCerts(fileName);
            if (certs.Length > 0)
            {
                return certs[0];
            }

            throw new Exception("No certificate found!");
        }

        /// <summary>
        /// Reads a single <see cref="X509Certificate2"/> from encoded text strings
        /// </summary>
        /// <param name="texts">PEM encoded text to decode</param>
        /// <returns>An <see cref="X509Certificate2"/> object</returns>
        public static X509Certificate2 ReadCert(string[] texts)
        {
            X509Certificate2[] certs = ReadCerts(texts);
            if (certs.Length > 0)
            {
                return certs[0];
            }

            throw new Exception("No certificate found!");
        }

        PEM()
        {
        }
    }
}
