using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Windows.Forms;

namespace CertInst
{
    static class Program
    {
        /// <summary>
        /// Program entry point
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                bool? install = null;
                // The last of install or uninstall given wins; Silent is set as soon as its switch
                // is read, so it only hides help for arguments after it.
                foreach (string arg in args)
                {
                    switch (arg.ToLower())
                    {
                        case "/u":
                        case "-u":
                        case "--uninstall":
                            install = false;
                            break;

                        case "/i":
                        case "-i":
                        case "--install":
                            install = true;
                            break;

                        case "/s":
                        case "-s":
                        case "--silent":
                            Silent = true;
                            break;

                        default:
                            Help();
                            return 2;
                    }
                }

                #region Elevate Administrator

                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                bool isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
                if (!isAdmin)
                {
                    // A runas restart would detach from the debugger, so this stops instead.
                    if (System.Diagnostics.Debugger.IsAttached)
                    {
                        Message("Please debug this program in administration mode!", "Debugger Attached", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return 3;
                    }
                    Assembly assembly = typeof(Program).Assembly;
                    System.Diagnostics.Process process = System.Diagnostics.Process.GetCurrentProcess();
                    System.Diagnostics.ProcessStartInfo startInfo = process.StartInfo;
                    // Each fallback is tried only when the previous path does not exist on disk.
                    if (!File.Exists(startInfo.FileName))
                    {
                        startInfo.FileName = process.MainModule.FileName;
                    }

                    if (!File.Exists(startInfo.FileName))
                    {
                        startInfo.FileName = assembly.Location;
                    }

                    if (!File.Exists(startInfo.FileName))
                    {
                        startInfo.FileName = assembly.ManifestModule.FullyQualifiedName;
                    }

                    if (!File.Exists(startInfo.FileName))
                    {
                        throw new Exception("Cannot start application as adiministrator!");
                    }

                    // Arguments are rejoined unquoted, which is fine for the fixed switch set
                    // accepted above.
                    startInfo.Arguments = string.Join(" ", args);
                    // The runas verb only takes effect through the shell, so UseShellExecute must
                    // be true.
                    startInfo.UseShellExecute = true;
                    startInfo.Verb = "runas";
                    process = System.Diagnostics.Process.Start(startInfo);
                    // Waiting lets this instance return the elevated instance's exit code.
                    process.WaitForExit();
                    return process.ExitCode;
                }

                #endregion

                // With no switch the action is the opposite of the current state, and the user
                // must confirm; only the first embedded certificate is shown.
                if (install == null)
                {
                    install = !CACert.IsInstalled(StoreLocation.LocalMachine);
                    if (install == true)
                    {
                        DialogResult result = MessageBox.Show("This will install the following certificate:\n\n" + CACert.Get()[0], "Certificate installation", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                        if (result != DialogResult.Yes)
                        {
                            return 5;
                        }
                    }
                    else
                    {
                        DialogResult result = MessageBox.Show("This will remove the following certificate:\n\n" + CACert.Get()[0], "Certificate deinstallation", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
                        if (result != DialogResult.Yes)
                        {
                            return 5;
                        }
                    }
                }

                if (install.Value)
                {
                    CACert.Install(StoreLocation.LocalMachine);
                }
                else
                {
                    CACert.Remove(StoreLocation.LocalMachine);
                }

                return 0;
            }
            catch (Exception ex)
            {
                Message("Error: " + ex.Message, "Certificate Installer", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        static bool Silent;

        /// <summary>
        /// Writes to the console and shows a message box unless Silent; output errors are swallowed
        /// so a missing console or UI cannot fail the run.
        /// </summary>
        internal static void Message(string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            if (Silent)
            {
                return;
            }

            try
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine(title);
                Console.ResetColor();
                Console.WriteLine(message);
            }
            catch
            {
            }

            try
            {
                MessageBox.Show(message, title, buttons, icon);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Silent suppresses help output, but the caller still returns 2.
        /// </summary>
        static void Help()
        {
            if (Silent)
            {
                return;
            }

            Message(
                "This application (un-/)installs the BribeVio Root Authority Certificate.\nUsage:\n\tCertInst [/i, -i, --install] [/u, -u, --uninstall] [/s, -s, --silent]", 
                "Help",
                 MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
