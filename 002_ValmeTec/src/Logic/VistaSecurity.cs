/*
 * Starts an external program, either directly when the current Windows user is already in the
 * Administrators role or with the "runas" verb so Windows asks for elevation. IsAdministrator
 * picks the branch, and only the elevated branch builds a full path from the App's AppDirectory.
 */
using System.Diagnostics;
using System.Security.Principal;
using System.Windows;

namespace ValmeTec.Logic {
    public static class VistaSecurity {
        /// <summary>
        /// Indicates whether the current user is a local administrator.
        /// </summary>
        /// <returns>
        /// true if the current user is running with local administrator privileges;
        /// otherwise, false.If the user is logged in using a domain account that
        /// is a member of the local administrators group, it is considered a local
        /// administrator. Under UAC elevation, the return result reflects the new
        /// role that is granted by the UAC elevation. A return result of true
        /// guarantees the user has full administrative control over the local computer.
        ///</returns>
        public static bool IsAdministrator() {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Runs an external process with Administrator rights.
        /// </summary>
        /// <param name="name">Name of the process.</param>
        /// <param name="arguments">Arguments of the process.</param>
        /// <returns>The new <see cref="Process"/> object.</returns>
        public static Process RunProcess(string name, string arguments) {
            // If the user is an administrator, run the process directly.
            if(IsAdministrator()) {
                var info = new ProcessStartInfo {
                    FileName = name,
                    Arguments = arguments
                };

                return Process.Start(info);
            }
            // Otherwise, launch the process as an administrator.
            else {
                // The path is built by plain concatenation, so AppDirectory must end with a
                // separator. Application.Current must be an App here, because otherwise the cast
                // yields null and reading AppDirectory throws.
                var completeApp = (Application.Current as App).AppDirectory + name;
                var info = new ProcessStartInfo(completeApp, arguments);
                // The runas verb needs shell execute, which is the ProcessStartInfo default on
                // .NET Framework. If the user declines the elevation prompt, Process.Start throws.
                info.Verb = "runas";

                return Process.Start(info);
            }
        }
    }
}
