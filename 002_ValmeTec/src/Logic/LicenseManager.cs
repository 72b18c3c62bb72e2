/*
 * Loads, checks and activates a signed license kept in a file bound to this machine. Activation
 * filters the pasted text, validates its signature against the embedded public key, reports the
 * license id through ValmeTecWebClient, then writes a machine hash followed by the Base64 license
 * text. Loading reverses this: it splits off the first 32 characters as the hash, compares them
 * with a freshly computed one, then decodes and validates the rest. Both paths update the fields
 * read by IsLicensed and raise OnLicenseChanged on a thread-pool task.
 */
using System;
using System.IO;
using ValmeTec.Utils;
using ValmeTec.Properties;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using Cove.Utils;
using System.Threading.Tasks;
using System.Collections.Generic;
using Portable.Licensing;
using Portable.Licensing.Validation;

namespace ValmeTec.Logic
{
    public class LicenseManager
    {
        public const string KEY_LICENSE_KEY = "LicenseKey";
        public const string KEY_MAINTENANCE_UNTIL = "MaintenanceUntil";
        public const string KEY_SALT = "System.Windows.Controls.TextBox";
        /// <summary>
        /// Last license loaded or activated; stays null until then, which makes LicensedTo empty
        /// and MaintenceUntil return MinValue.
        /// </summary>
        License licenseKey;
        /// <summary>
        /// Validation failures from the last file load; only LoadLicense assigns it, and null
        /// counts as no failures.
        /// </summary>
        List<Portable.Licensing.Validation.IValidationFailure> invalidLicenseResults;
        bool hasLicense;
        public event Action OnLicenseChanged;

        public LicenseManager()
        {
        }

        public bool IsLicensed
        {
            // True only when a license was accepted and no failures were recorded.
            get { return hasLicense && (invalidLicenseResults == null || !invalidLicenseResults.Any()); }
        }

        public string LicensedTo
        {
            get
            {
                if (licenseKey == null)
                    return "";
                return licenseKey.Customer.Email;
            }
        }

        public bool IsInvalidLicensePresent
        {
            get { return hasLicense && invalidLicenseResults != null && invalidLicenseResults.Any(); }
        }

        public void UpdateLicense(byte[] licenseData)
        {
        }

        void InvokeLicenseChanged()
        {
            // The null check keeps a raise with no subscribers from throwing
            // NullReferenceException.
            if (OnLicenseChanged != null)
                OnLicenseChanged();
        }

        public void Start()
        {
            LoadLicense();
        }

        void LoadLicense()
        {
            string filename = "";
            // Reset first so that any failure below leaves the manager unlicensed.
            hasLicense = false;
            try
            {
                // Loops over a single path and stops at the first file that loads.
                foreach (string i in new[] { LicenseFile })
                {
                    filename = i;
                    if (File.Exists(filename))
                    {
                        string inputedFile = File.ReadAllText(filename);
                        // File layout is a 32-character hash followed by Base64 license text; a
                        // file shorter than 32 characters makes Substring throw, which the general
                        // catch only logs.
                        string hash = inputedFile.Substring(0, 32);
                        // Throws ApplicationException when the file was written on another
                        // machine, which ends in the message box below.
                        VerifyUniqueHash(hash);

                        string encodedLicenseData = inputedFile.Substring(32);
                        string rawLicense = Utilities.Base64Decode(encodedLicenseData);

                        licenseKey = License.Load(rawLicense);
                        // licenseKey is already assigned here, so LicensedTo still reports the
                        // customer email even when these checks fail.
                        invalidLicenseResults = licenseKey.Validate().Signature(Properties.Resources.LicensingPublicKey).AssertValidLicense().ToList();
                        if (invalidLicenseResults.Any())
                            throw new ApplicationException("The license you have activated is not valid. ValmeTec will run in trial mode. To enable the full version, please activate again using the license key we emailed to you. If you are still encountering issues, please contact us at support@mediaplayer.example.");
                        // Reached only after the hash, signature and validity checks all passed.
                        hasLicense = true;
                        break;
                    }
                    else
                    {
                        Devel.LogInfo("No license file found at " + filename);
                    }
                }
	        }catch (ApplicationException ae)
            {
                // ApplicationException messages are meant for the user; any other exception is
                // only logged.
                MessageBox.Show(ae.Message, "ValmeTec Licensing");
            }
            catch (Exception ex)
            {
                Devel.LogError(ex, "There was an error loading the license");
            }

            // Raised whether or not loading succeeded, and on a pool thread, so handlers that
            // touch UI must marshal back themselves.
            Task.Run(() => InvokeLicenseChanged());
        }

        /// <summary>
        /// The path of the license file.
        /// </summary>
        public static string LicenseFile
        {
            get
            {
                return Path.Combine(LicenseFolder, "License.lic");
            }
        }
        /// <summary>
        /// Gets the folder where the license file is stored
        /// </summary>
        public static string LicenseFolder
        {
            get
            {
                // CommonApplicationData is shared by all user accounts rather than held per user.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ValmeTec");
            }
        }

        public DateTime MaintenceUntil
        {
            get
            {
                if (licenseKey != null && licenseKey.AdditionalAttributes != null && licenseKey.AdditionalAttributes.Contains(KEY_MAINTENANCE_UNTIL))
                {
                    string maintenance = licenseKey.AdditionalAttributes.Get(KEY_MAINTENANCE_UNTIL);
                    DateTime d;
                    // A value that will not parse is treated the same as a missing attribute: both
                    // give MinValue.
                    if (DateTime.TryParse(maintenance, out d))
                        return d;
                    else
                        return DateTime.MinValue;
                }
                return DateTime.MinValue;
            }
        }

        public void ReloadLicense()
        {
            LoadLicense();
        }

        public void AttemptActivation(string userInputedLicenseKey) {
            string licenseText = FilterUserInputedLicense(userInputedLicenseKey);
            // The license is validated before any web call or file write; an invalid one goes
            // straight to the else branch.
            if (TestLicense(licenseText))
            {
                string licenseData = Utilities.Base64Decode(licenseText);
                var l = License.Load(licenseData);
                try
                {
                    //Report to the authorization server that we intend to activate this license.
                    ValmeTecWebClient.EnsureActiveLicense(l.Id);
                }
                catch (ApplicationException)
                {
                    throw;
                }

                try
                {
                    Directory.CreateDirectory(LicenseFolder);
                    // The hash prefix ties the file to this machine, so VerifyUniqueHash passes
                    // only where GetSystemIdentifier returns the same value.
                    string fileContents = GenerateUniqueHash() + licenseText;
                    File.WriteAllText(LicenseFile, fileContents);
                    licenseKey = l;
                    hasLicense = true;
                    // Sets the same state as a successful LoadLicense, but invalidLicenseResults
                    // keeps whatever the last load left in it.
                    Task.Run(() => InvokeLicenseChanged());
                }
                catch (Exception ex)
                {
                    Devel.LogError(ex, "Error saving license key");
                    // Any directory or write error is surfaced as one user-facing
                    // ApplicationException, after the web call has already been made.
                    throw new ApplicationException("Your license key is valid but could not be saved to your Windows profile for some reason");
                }
            }
            else
            {
                throw new ApplicationException("The license key you entered is not valid. Please ensure you have copied only the license key from the email you received.");
            }
        }

        bool TestLicense(string encodedLicense)
        {
            try
            {
                string rawLicense = Utilities.Base64Decode(encodedLicense);
                var license = License.Load(rawLicense);

                // Same validation chain as LoadLicense, so a key accepted here also passes the
                // signature check on reload.
                var validationFailures = license.Validate()
                        .Signature(Properties.Resources.LicensingPublicKey)
                        .AssertValidLicense()
                        .ToList();

                return !validationFailures.Any();
            }
            catch (Exception ex)
            {
                // Decode and parse errors count as an invalid license instead of propagating.
                Devel.LogWarning(ex, "License check failed");
                return false;
            }
        }

        public static string FilterUserInputedLicense(string userInputedLicense)
        {
            //filters out the license data and returns a string that is the 
            //encoded license data
            const string pattern = @"={5} LICENSE BEGIN ={5}(.*?)={5} LICENSE END ={5}";
            Match rxMatch;

            // Singleline lets the dot match newlines, so "===== LICENSE BEGIN =====\nABC\n=====
            // LICENSE END =====" captures "\nABC\n", which the Trim below reduces to "ABC".
            rxMatch = Regex.Match(userInputedLicense, pattern, RegexOptions.Singleline);

            string licenseText = (rxMatch == null || !rxMatch.Success) ? userInputedLicense : rxMatch.Groups[1].Value; //if the license key hasn't the "===== LICENSE BEGIN =====" / "===== LICENSE END =====" delimiters, we assume the full text is the license

            return licenseText.Trim();
        }

        public static string GenerateUniqueHash()
        {
            string systemID = Utilities.GetSystemIdentifier();
            // The same system identifier and salt always produce the same hash, which is what
            // makes the file prefix stable across reloads.
            return Utilities.CalculateMD5Hash(systemID + KEY_SALT);
        }

        public static void VerifyUniqueHash(string hashToVerify)
        {
            string hash = GenerateUniqueHash();
            // Plain ordinal string comparison, so the stored prefix must match the generated hash
            // character for character, including case.
            if (hashToVerify != hash)
                throw new ApplicationException("The license you have activated is not valid for this machine. ValmeTec will run in trial mode. To enable the full version, please activate again using the license key we emailed to you. If you are still encountering issues, please contact us at support@mediaplayer.example.");
        }
    }
}
