/*
 * Requires administrator rights, runs installService.bat from the executable's own folder with the
 * "-i " argument and waits for it to finish, then opens index.html from that same folder. The
 * service install is done first so the batch file has finished before the page opens. On OS
 * version 6.2, when the account checks and the default https handler rule out the normal route, it
 * searches the registered Start Menu browsers for iexplore and launches it directly with the page.
 * Otherwise it hands index.html to the shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LaunchSystemScopeTool
{
    class Program
    {
        static void Main(string[] args)
        {
            // Check if the user has administrator privileges
            if (!IsUserAdministrator())
            {
                // Returning here skips both the service install and the browser launch, so nothing
                // is changed for a non-admin user.
                MessageBox.Show("Please run application with administrator privileges!");
                return;
            }

            // First install/uninstall the service
            InstallOrUnInstallService("-i ", "installService.bat");
            // Now that the installation is in place, launch the browser
            LaunchBrowser();
        }

        /// <summary>
        /// Check if the user has administrator privileges and return the status.
        /// </summary>
        /// <returns></returns>
        public static bool IsUserAdministrator()
        {
            bool isAdmin;
            WindowsIdentity identity = null;
            try
            {
                //get the currently logged on user
                identity = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                //check if the user has the administrator role
                isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (UnauthorizedAccessException)
            {
                isAdmin = false;
            }
            catch (Exception)
            {
                // Any failure while building the principal is reported as not admin, so Main shows
                // the message instead of crashing.
                isAdmin = false;
            }
            finally
            {
                // Runs whether or not IsInRole threw; the null check covers GetCurrent failing
                // before identity was assigned.
                identity?.Dispose();
            }

            return isAdmin;
        }

        /// <summary>
        /// Function to install or uninstalling the windows service
        /// </summary>
        /// <param name="processArgs">Argument to install or uninstall the services</param>
        /// <param name="batFileName">File containing installation or uninstallation commands</param>
        public static void InstallOrUnInstallService(string processArgs, string batFileName)
        {
            // The batch file is looked up beside the executable, not in the working directory. If
            // it is missing, nothing is run and no error is raised, and Main still goes on to
            // launch the browser.
            if (File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), batFileName)))
            {
                using (Process installServiceProcess = new Process())
                {
                    // Get the file name, arguments and window style
                    installServiceProcess.StartInfo.FileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), batFileName);
                    // The argument is passed unchanged, including the trailing space Main
                    // supplies.
                    installServiceProcess.StartInfo.Arguments = processArgs;
                    // UseShellExecute must be false for CreateNoWindow to take effect, which keeps
                    // the batch console hidden.
                    installServiceProcess.StartInfo.UseShellExecute = false;
                    installServiceProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    installServiceProcess.StartInfo.CreateNoWindow = true;

                    // Call the bat file and wait until it terminates 
                    installServiceProcess.Start();
                    // Blocks until the batch file ends so the install completes before
                    // LaunchBrowser runs; the exit code is not checked.
                    installServiceProcess.WaitForExit();

                    installServiceProcess.Close();
                }
            }
        }

        private static bool IsOSWin10
        {
            get
            {
                // True only for exactly major 6, minor 2. For example, 6.1 or 10.0 both return
                // false.
                if (6 == Environment.OSVersion.Version.Major && 2 == Environment.OSVersion.Version.Minor)
                {
                    return true;
                }

                return false;
            }
        }

        private static bool IsLocalUserAccessEnabled
        {
            get
            {
                string adminName = "Administrator";
                bool filterAdministratorTokenEnabled = false;
                bool uacEnabled = false;
                // Any account whose name is not "Administrator" returns true at once, so the
                // registry policies below are only read for that account name.
                if (Environment.UserName.CompareTo(adminName) != 0)
                {
                    return true;
                }

                RegistryKey uiKeyValue = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System");
                if (uiKeyValue == null)
                {
                    return false;
                }

                // Registry values are compared as strings, so a DWORD 1 becomes "1" and matches. A
                // missing value counts as disabled.
                if (uiKeyValue.GetValue("FilterAdministratorToken") != null &&
                    string.Compare(uiKeyValue.GetValue("FilterAdministratorToken").ToString(), "1") == 0)
                {
                    filterAdministratorTokenEnabled = true;
                }

                if (uiKeyValue.GetValue("EnableLUA") != null &&
                    string.Compare(uiKeyValue.GetValue("EnableLUA").ToString(), "1") == 0)
                {
                    uacEnabled = true;
                }

                // True only when both policies are "1". For example, EnableLUA=1 with
                // FilterAdministratorToken=0 gives false.
                if (filterAdministratorTokenEnabled)
                {
                    if (uacEnabled)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        private static bool IsUnsupportedBrowser
        {
            get
            {
                // List of supported browsers
                List<string> browserList = new List<string>(new string[] { "IE.HTTPS", "FirefoxURL", "ChromeHTML" });

                // If the UserChoice key is absent, the method falls through and returns true,
                // which treats the browser as unsupported.
                RegistryKey uiKeyValue = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\Shell\Associations\URLAssociations\https\UserChoice");
                if (uiKeyValue != null)
                {
                    var registryValue = uiKeyValue.GetValue("ProgId");
                    foreach (string browser in browserList)
                    {
                        // Check if default browser doesn't belong to supported browser list.
                        if (string.Compare(browser, registryValue.ToString()) == 0)
                        {
                            return false;
                        }
                    }
                }

                return true;
            }
        }

        private static void LaunchBrowser()
        {
            // The direct-launch route is taken only when all three checks line up. If it finds no
            // iexplore entry, the else branch is not used, so index.html is not opened at all.
            if (IsOSWin10 && !IsLocalUserAccessEnabled && IsUnsupportedBrowser)
            {
                RegistryKey internetBrowserListKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Clients\StartMenuInternet");
                if (internetBrowserListKey == null)
                {
                    return;
                }

                // Each registered client is checked for a shell\open\command key, and its default
                // value is read as the launch command.
                string[] keys = internetBrowserListKey.GetSubKeyNames();
                foreach (string key in keys)
                {
                    if (internetBrowserListKey.OpenSubKey(key) != null &&
                        internetBrowserListKey.OpenSubKey(key).OpenSubKey("shell").OpenSubKey("open") != null &&
                        internetBrowserListKey.OpenSubKey(key).OpenSubKey("shell").OpenSubKey("open").OpenSubKey("command") != null)
                    {
                        var registryValue = internetBrowserListKey.OpenSubKey(key).OpenSubKey("shell").OpenSubKey("open").OpenSubKey("command").GetValue(null);
                        // Quotes are stripped and the text is lowercased, so the command
                        // "C:\IE\iexplore.exe" -x becomes c:\ie\iexplore.exe -x.
                        string defaultPath = registryValue.ToString().ToLower(CultureInfo.InvariantCulture).Replace("\"", "");
                        if (defaultPath.ToLower().Contains(@"iexplore"))
                        {
                            // Cuts the string just after the last ".exe" to drop any arguments.
                            // For c:\ie\iexplore.exe -x, LastIndexOf gives 11, plus 4 is 15, and
                            // the result is c:\ie\iexplore.exe.
                            defaultPath = defaultPath.Substring(0, defaultPath.LastIndexOf(@".exe", StringComparison.OrdinalIgnoreCase) + 4);
                            Process launchExplorer = new Process
                            {
                                StartInfo =
                                {
                                    FileName = defaultPath,
                                    Arguments = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "index.html"),
                                }
                            };
                            // The page path is passed as an argument without checking that
                            // index.html exists, unlike the else branch.
                            launchExplorer.Start();
                            // The first client whose command contains iexplore wins, and the
                            // remaining keys are not examined.
                            return;
                        }
                    }
                }
            }
            else if (File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "index.html")))
            {
                // Opens the page with whatever program the shell associates with .html files; if
                // index.html is missing, nothing is launched.
                Process.Start(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "index.html"));
            }
        }
    }
}
