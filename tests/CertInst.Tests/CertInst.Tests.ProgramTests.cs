using System;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace CertInst.Tests
{
    /// <summary>
    /// An Xvfb server of the tests' own, on the display number that it picks.
    /// </summary>
    public sealed class XvfbDisplay : IDisposable
    {
        readonly Process server = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        });

        /// <summary>
        /// The display's name, such as ":1".
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Starts the server and waits until it names its display.
        /// </summary>
        public XvfbDisplay()
        {
            Name = ":" + server.StandardOutput.ReadLine();
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            server.Kill();
        }
    }

    /// <summary>
    /// Tests of CertInst.exe as a child process under mono, with dialogs answered by xdotool.
    /// </summary>
    [Collection("Root stores")]
    public class ProgramTests : IClassFixture<XvfbDisplay>, IDisposable
    {
        readonly string display;

        /// <summary>
        /// Starts each test with the certificate in no store.
        /// </summary>
        public ProgramTests(XvfbDisplay display)
        {
            this.display = display.Name;
            CACertTests.Clean();
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            CACertTests.Clean();
        }

        Process Start(string fileName, string arguments)
        {
            var info = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            info.EnvironmentVariables["DISPLAY"] = display;
            return Process.Start(info);
        }

        /// <summary>
        /// Runs CertInst.exe; where a dialog title is given, waits for that dialog and presses the key.
        /// </summary>
        int Run(string arguments, out string output, string title = null, string key = null)
        {
            Process process = Start("mono", "\"" + typeof(CACert).Assembly.Location + "\" " + arguments);
            var reading = process.StandardOutput.ReadToEndAsync();
            if (title != null)
            {
                Process search = Start("xdotool", "search --sync --name \"" + title + "\"");
                Assert.True(search.WaitForExit(30000), "no dialog " + title);
                Start("xdotool", "key " + key).WaitForExit();
            }

            if (!process.WaitForExit(60000))
            {
                process.Kill();
                Assert.Fail("CertInst.exe did not exit");
            }

            output = reading.Result;
            return process.ExitCode;
        }

        /// <summary>
        /// /i installs, /u removes, and the last of the two wins.
        /// </summary>
        [Fact]
        public void InstallAndUninstallSwitches()
        {
            Assert.Equal(0, Run("/s /i", out _));
            Assert.True(CACertTests.InStore(StoreLocation.LocalMachine));
            Assert.Equal(0, Run("/s /u", out _));
            Assert.False(CACertTests.InStore(StoreLocation.LocalMachine));
            Assert.Equal(0, Run("/s /i /u", out _));
            Assert.False(CACertTests.InStore(StoreLocation.LocalMachine));
        }

        /// <summary>
        /// With no install switch, Yes does the opposite of the present state and Cancel exits 5.
        /// </summary>
        [Fact]
        public void QuestionWithoutInstallSwitch()
        {
            Assert.Equal(0, Run("/s", out _, "Certificate installation", "Return"));
            Assert.True(CACertTests.InStore(StoreLocation.LocalMachine));
            Assert.Equal(5, Run("/s", out _, "Certificate deinstallation", "Escape"));
            Assert.True(CACertTests.InStore(StoreLocation.LocalMachine));
        }

        /// <summary>
        /// An unknown switch shows the help unless silent, and exits 2.
        /// </summary>
        [Fact]
        public void UnknownSwitch()
        {
            Assert.Equal(2, Run("/s --bogus", out string silent));
            Assert.Equal("", silent);
            Assert.Equal(2, Run("--bogus", out string help, "Help", "Return"));
            Assert.Contains("Usage:", help);
        }
    }
}
