using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace CertInst.Tests
{
    /// <summary>
    /// Tests of <see cref="CACert"/> in this process, where no message box can show.
    /// </summary>
    [Collection("Root stores")]
    public class CACertTests : IDisposable
    {
        /// <summary>
        /// The certificate that the program embeds, read apart from its own code.
        /// </summary>
        internal static readonly X509Certificate2 Expected = new X509Certificate2("cacert.pem");

        /// <summary>
        /// Tells whether the Root store at a location holds the embedded certificate.
        /// </summary>
        internal static bool InStore(StoreLocation location)
        {
            var store = new X509Store(StoreName.Root, location);
            store.Open(OpenFlags.ReadOnly);
            return store.Certificates.Contains(Expected);
        }

        /// <summary>
        /// Takes the embedded certificate out of both Root stores.
        /// </summary>
        internal static void Clean()
        {
            foreach (var location in new[] { StoreLocation.LocalMachine, StoreLocation.CurrentUser })
            {
                var store = new X509Store(StoreName.Root, location);
                store.Open(OpenFlags.ReadWrite);
                store.Remove(Expected);
                store.Close();
            }
        }

        readonly StringWriter output = new StringWriter();
        readonly TextWriter console = Console.Out;

        /// <summary>
        /// Unsets DISPLAY before any message box is tried, so that messages go to the console alone.
        /// </summary>
        public CACertTests()
        {
            Environment.SetEnvironmentVariable("DISPLAY", null);
            Console.SetOut(output);
            Clean();
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            Clean();
            Console.SetOut(console);
        }

        /// <summary>
        /// The embedded resource holds the one certificate.
        /// </summary>
        [Fact]
        public void GetReturnsTheEmbeddedCertificate()
        {
            X509Certificate2 cert = Assert.Single(CACert.Get());
            Assert.Equal(Expected.Thumbprint, cert.Thumbprint);
            Assert.Contains("CN=BribeVio Root Authority", cert.Subject);
        }

        /// <summary>
        /// Install and Remove work on the location given, and say when there is nothing to do.
        /// </summary>
        [Fact]
        public void InstallAndRemoveOnAStoreLocation()
        {
            Assert.False(CACert.IsInstalled(StoreLocation.CurrentUser));
            CACert.Install(StoreLocation.CurrentUser);
            Assert.True(CACert.IsInstalled(StoreLocation.CurrentUser));
            Assert.False(InStore(StoreLocation.LocalMachine));

            output.GetStringBuilder().Clear();
            CACert.Install(StoreLocation.CurrentUser);
            Assert.Contains("already installed", output.ToString());
            Assert.DoesNotContain("Successfully", output.ToString());

            CACert.Remove(StoreLocation.CurrentUser);
            Assert.False(CACert.IsInstalled(StoreLocation.CurrentUser));
            CACert.Remove(StoreLocation.CurrentUser);
            Assert.Contains("not present", output.ToString());
        }

        /// <summary>
        /// TryInstall and TryRemove work on the LocalMachine store.
        /// </summary>
        [Fact]
        public void TryInstallAndTryRemoveChangeTheMachineStore()
        {
            Assert.True(CACert.TryInstall());
            Assert.True(InStore(StoreLocation.LocalMachine));
            Assert.True(CACert.TryRemove());
            Assert.False(InStore(StoreLocation.LocalMachine));
        }
    }
}
