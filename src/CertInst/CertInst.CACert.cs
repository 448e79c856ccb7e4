using System;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace CertInst
{
    /// <summary>
    /// Provides installation methods of the embedded certificate
    /// </summary>
    public sealed class CACert
    {
        CACert()
        {
        }

        /// <summary>
        /// Obtains a list of certificates embeedded in this application.
        /// </summary>
        /// <returns>An array of <see cref="X509Certificate2"/> objects</returns>
        public static X509Certificate2[] Get()
        {
            // The resource is split on CR and LF with empty entries removed, so files with either
            // line ending parse the same.
            var texts = System.Text.Encoding.ASCII.GetString(Properties.Resources.cacert).Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            return Cave.Security.Cryptography.PEM.ReadCerts(texts);
        }

        /// <summary>
        /// Obtains a value indicating whether the embedded certificate is installed
        /// </summary>
        /// <param name="storeLocation">Location to look at</param>
        /// <returns>Returns true if the certificate is installed; false otherwise</returns>
        public static bool IsInstalled(StoreLocation storeLocation)
        {
            X509Store store = new X509Store(StoreName.Root, storeLocation);
            store.Open(OpenFlags.ReadOnly);
            // Starting from the count keeps an empty resource from counting as installed.
            var result = Get().Length > 0;
            foreach (X509Certificate2 cert in Get())
            {
                if (!store.Certificates.Contains(cert))
                {
                    result = false;
                }
            }

            store.Close();
            return result;
        }

        /// <summary>
        /// Installs the embedded certificate
        /// </summary>
        /// <param name="storeLocation">Location to work on</param>
        /// <exception cref="Exception">Thrown if any exception is encountered</exception>
        public static void Install(StoreLocation storeLocation)
        {
            X509Store store = new X509Store(StoreName.Root, storeLocation);
            store.Open(OpenFlags.ReadWrite);
            foreach (X509Certificate2 cert in Get())
            {
                if (!store.Certificates.Contains(cert))
                {
                    store.Add(cert);
                    Program.Message("Successfully installed the following certificate:\n\n" + cert, "Certificate installed", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    Program.Message("The following certificate is already installed:\n\n" + cert, "Certificate present", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }

            store.Close();
        }

        /// <summary>
        /// Removes the embedded certificate
        /// </summary>
        /// <param name="storeLocation">Location to work on</param>
        /// <exception cref="Exception">Thrown if any exception is encountered</exception>
        public static void Remove(StoreLocation storeLocation)
        {
            X509Store store = new X509Store(StoreName.Root, storeLocation);
            store.Open(OpenFlags.ReadWrite);
            foreach (X509Certificate2 cert in Get())
            {
                if (store.Certificates.Contains(cert))
                {
                    store.Remove(cert);
                    Program.Message("Successfully removed the following certificate:\n\n" + cert, "Certificate removed", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    Program.Message("The following certificate is not present:\n\n" + cert, "Certificate not present", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                }
            }

            store.Close();
        }

        /// <summary>
        /// Tries to install the embedded certificate
        /// </summary>
        public static bool TryInstall()
        {
            try
            {
                Install(StoreLocation.LocalMachine);
                return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Tries to remove the embedded certificate
        /// </summary>
        public static bool TryRemove()
        {
            try
            {
                Remove(StoreLocation.LocalMachine);
                return true;
            }
            catch
            {
            }

            return false;
        }
    }
}
