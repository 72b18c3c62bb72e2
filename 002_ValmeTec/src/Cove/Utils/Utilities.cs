using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

using ValmeTec;

using NetFwTypeLib;
using System.Management;
namespace Cove.Utils
{
    /// <summary>
    /// Various helper methods for improving the efficiency, correctness
    /// or security of common repeated high-level tasks.
    /// </summary>
    public class Utilities
    {
        /// <summary>
        /// Encodes plaintext into a valid base64 string
        /// </summary>
        /// <param name="plainText">the text to encode</param>
        /// <returns>the base64-encoded string</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Base64Encode(string plainText)
        {
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytes);
        }

        /// <summary>
        /// Decodes a valid base64 string into plaintext
        /// </summary>
        /// <param name="base64EncodedData">the data to decode</param>
        /// <returns>the plaintext string</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Base64Decode(string base64EncodedData)
        {
            var base64EncodedBytes = Convert.FromBase64String(base64EncodedData);
            return Encoding.UTF8.GetString(base64EncodedBytes);
        }

        /// <summary>
        /// Returns a path to the working directory of the app... this is a bit
        /// more obtuse than just Environment.CurrentDirectory, since Squirrel 
        /// doesn't seem to set this reliably.
        /// </summary>
        public static string AssemblyDirectory
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                string codeBase = Assembly.GetExecutingAssembly().CodeBase;
                UriBuilder uri = new UriBuilder(codeBase);
                string path = Uri.UnescapeDataString(uri.Path);
                return Path.GetDirectoryName(path);
            }
        }

        /// <summary>
        /// Runs the action while holding the lock, yielding the thread until
        /// the lock can be taken.
        /// </summary>
        /// <param name="syncLock">The object to lock on</param>
        /// <param name="action">The code to execute while holding the lock</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ExecuteAtomicWhenPossible(object syncLock, Action action)
        {
            try
            {
                bool complete = false;
                while (!complete)
                {
                    if (Monitor.TryEnter(syncLock))
                    {
                        action();
                        complete = true;
                    }
                    else
                    {
                        Thread.Yield();
                    }
                }
            }
            catch (Exception e)
            {
                Devel.LogError(e, "Error getting playback position");
                throw;
            }
            finally
            {
                Monitor.Exit(syncLock);
            }
        }

        /// <summary>
        /// Ensure that a firewall rule allowing chromecast to connect to us exists.
        /// </summary>
        /// <param name="explainWhatsGoingOn">Whether we should bother the user with
        /// the reason for the popup</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void PromptUserForAclPermissions(Boolean explainWhatsGoingOn)
        {
            if (explainWhatsGoingOn)
            {
                MessageBox.Show("ValmeTec needs to configure your firewall so that " +
                    "it can talk to your Apple TV and Chromecast devices.\r\n\r\n" + 
                    "Please click OK, then answer YES if prompted for permission " +
                    "to make this change.", "ValmeTec Setup");
            }

            //launch the updater as an elevated process to do the work
            try
            {
                string[] origArgs = Environment.GetCommandLineArgs();

                string args = "";
                for (var i = 1; i < origArgs.Length; ++i)
                {
                    args += " " + origArgs[i];
                }

                string updatesArgs = string.Format(
                    "--currentUser \"{0}\" --restartArguments \"{1}\"", 
                    EscapeCommandLineValue(WindowsIdentity.GetCurrent().Name),
                    EscapeCommandLineValue(args));

                ProcessStartInfo psi = new ProcessStartInfo();

                psi.FileName = "ValmeTec.Updates.exe";
                psi.Arguments = updatesArgs;
                psi.Verb = "runas"; //requests elevation

                Process p = new Process();
                p.StartInfo = psi;
                p.Start();

                //this process must be terminated now that we have launched the updates app 
                //and the config is being changed/app is being restarted with new privilleges.
                Process.GetCurrentProcess().Kill();
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                if (e.NativeErrorCode == 1223) //ERROR_CANCELLED
                {
                    PromptUntilPermissionGranted();

                }
                else if (e.NativeErrorCode == 2)
                {
                    MessageBox.Show("The ValmeTec updating module is missing. ValmeTec cannot make the necessary changes to your firewall without this module. Please contact support@vendor.example for assistance.");
                    Process.GetCurrentProcess().Kill(); //fatal error - user needs to download proper package
                }
                else
                {
                    throw;
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void EnsureFirewallRuleIsPresent(int port)
        {
            INetFwOpenPort fwRule =
                ValmeTec.Updates.Firewall.GetFirewallRule("ValmeTec Server");

            if (fwRule == null || !fwRule.Enabled || fwRule.Port != port)
            {
                PromptUserForAclPermissions(true);
            }
        }

        //somewhat junky method to keep prompting the user until they give us privilleges or exit the app
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void PromptUntilPermissionGranted()
        {
            if (MessageBox.Show("To use ValmeTec, you must grant Administrator privilleges. " +
                "When prompted for permission to make the changes, you must answer YES.\r\n\r\n" +
                "Would you like to try again? Saying NO will exit ValmeTec.", "Permission Denied",
                MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
            {
                Utilities.PromptUserForAclPermissions(false);
            }
            else
            {
                Process.GetCurrentProcess().Kill();
            }
        }

        //escapes a value so that it stays a single quoted argument on the command line
        private static string EscapeCommandLineValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value ?? "";
            }

            string escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            return Regex.Replace(escaped, @"(\\+)$", @"$1$1");
        }

        /// <summary>
        /// Returns the volume serial number of the system drive. This
        /// identifies a given machine.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetSystemIdentifier()
        {
            string diskPath = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System)).Replace("\\", "");
            ManagementObject wmiDiskData = new ManagementObject("win32_logicaldisk.deviceid=\"" + diskPath + "\"");
            wmiDiskData.Get();

            return wmiDiskData["VolumeSerialNumber"].ToString();
        }

        /// <summary>
        /// Generate an MD5 Hash of the provided string and return its equivalent hex representation
        /// </summary>
        /// <param name="input">The string to hash</param>
        /// <returns>The hex representation of the hash</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string CalculateMD5Hash(string input)
        {
            var inputBytes = Encoding.ASCII.GetBytes(input);
            return CalculateMD5Hash(inputBytes);
        }

        /// <summary>
        /// Generate an MD5 Hash of the provided byte[] and return its equivalent hex representation
        /// </summary>
        /// <param name="input">The byte[] to hash</param>
        /// <returns>The hex representation of the hash</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string CalculateMD5Hash(byte[] input)
        {
            var md5 = MD5.Create();
            var hashBytes = md5.ComputeHash(input);

            var builder = new StringBuilder();
            for (var i = 0; i < hashBytes.Length; i++)
            {
                builder.Append(hashBytes[i].ToString("X2"));
            }
            return builder.ToString();
        }

    }
}
