/*
 * Keeps the program's license data. It records the first launch time in a file, and it stores,
 * reads and checks a customer name, serial number and security hash under one HKLM registry key.
 * The parameterless check reads the three stored values and passes them to the three-argument
 * check. That check compares the stored hash with a digest built from ConstructSecret, the serial
 * number and the customer name. InstallLicenseKey and RemoveLicenseKey write and delete those same
 * three values.
 */
using System;
using Microsoft.Win32;
using System.IO;

namespace ShadowCopyCloner
{
    class Licensing
    {
        /// <summary>
        /// Returns the stored time when the file exists. Otherwise it writes the current time and
        /// returns that, so only the first call records a time.
        /// </summary>
        public static DateTime GetFirstLaunch()
        {
            DateTime firstLaunch = DateTime.Now;
            string sysDrive = System.Environment.GetEnvironmentVariable("WINDIR");
            string firstLaunchFilePath = sysDrive + @":sccFirstLaunchVersion119.txt";

            if (WELLEVIK.FileSystem.FileExists(firstLaunchFilePath))
            {
                FileStream fs = WELLEVIK.FileSystem.OpenRead(firstLaunchFilePath);
                StreamReader sr = new StreamReader(fs);
                // Reads only the first line and parses it with the current culture's date rules,
                // which matches the ToString format written below.
                firstLaunch = Convert.ToDateTime(sr.ReadLine());
                sr.Dispose();
                fs.Dispose();
            }
            else
            {
                FileStream fs = WELLEVIK.FileSystem.OpenWrite(firstLaunchFilePath);
                StreamWriter sw = new StreamWriter(fs);
                sw.Write(firstLaunch.ToString());
                sw.Dispose();
                fs.Dispose();
            }

            return firstLaunch;
        }

        /// <summary>
        /// Interleaves four strings one character at a time. For each index 0 to 5 it appends that
        /// index's character from each string in turn, giving 24 characters. Each string needs at
        /// least six characters or the indexing throws.
        /// </summary>
        public static string ConstructSecret()
        {
            string p1 = "SECRT1";
            string p2 = "SECRT2";
            string p3 = "SECRT3";
            string p4 = "SECRT4";
            string ret = "";
            for (int i = 0; i < 6; i++)
            {
                ret = ret + p1[i] + p2[i] + p3[i] + p4[i];
            }
            return ret;
        }
        public static bool CheckSCCKeyValidity()
        {
            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(@"Software\WelbeBex\ShadowCopyCloner", true);

            if (registryKey == null)
            {
                return false;
            }

            // The && operators short-circuit, so the three-argument check runs only when all three
            // values exist. A missing key or value returns false.
            return registryKey.GetValue("CustomerName") != null &&
                registryKey.GetValue("SerialNumber") != null &&
                registryKey.GetValue("SecurityHash") != null &&
                Licensing.CheckSCCKeyValidity(
                    registryKey.GetValue("CustomerName").ToString(),
                    registryKey.GetValue("SerialNumber").ToString(),
                    registryKey.GetValue("SecurityHash").ToString()
                    );
        }
        public static bool CheckSCCKeyValidity(string customerName, string serialNumber, string securityHash)
        {
            // Takes the first 8 characters of the digest of secret, serial and name, concatenated
            // in that order. It compares them with the stored hash, ignoring letter case by
            // calling ToUpper on both sides.
            return Utilities.MD5(ConstructSecret() + serialNumber + customerName).Substring(0, 8).ToUpper().Equals(securityHash.ToUpper());
        }

        /// <summary>
        /// Any failure, including a missing key or value, returns null instead of throwing. The
        /// serial and hash getters below work the same way.
        /// </summary>
        public static string GetSCCKeyCustomerName()
        {
            try
            {
                RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(@"Software\WelbeBex\ShadowCopyCloner", true);

                string ret = registryKey.GetValue("CustomerName").ToString();

                return ret;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        public static string GetSCCKeySerialNumber()
        {
            try
            {
                RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(@"Software\WelbeBex\ShadowCopyCloner", true);

                string ret = registryKey.GetValue("SerialNumber").ToString();

                return ret;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        public static string GetSCCKeySecurityHash()
        {
            try
            {
                RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(@"Software\WelbeBex\ShadowCopyCloner", true);

                string ret = registryKey.GetValue("SecurityHash").ToString();

                return ret;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Creates the key if it is absent and overwrites existing values, so installing twice
        /// keeps only the last set.
        /// </summary>
        public static void InstallLicenseKey(string customerName, string serialNumber, string securityHash)
        {
            RegistryKey licenseKey = Registry.LocalMachine.OpenSubKey(@"Software\WelbeBex\ShadowCopyCloner", true);
            if (licenseKey == null)
            {
                licenseKey = Registry.LocalMachine.CreateSubKey(@"Software\WelbeBex\ShadowCopyCloner");
            }

            licenseKey.SetValue("CustomerName", customerName);
            licenseKey.SetValue("SerialNumber", serialNumber);
            licenseKey.SetValue("SecurityHash", securityHash);

            licenseKey.Flush();
        }

        /// <summary>
        /// Does nothing when the key is absent. Only the three values are deleted; the key itself
        /// remains.
        /// </summary>
        public static void RemoveLicenseKey()
        {
            RegistryKey licenseKey = Registry.LocalMachine.OpenSubKey(@"Software\WelbeBex\ShadowCopyCloner", true);
            if (licenseKey != null)
            {
                licenseKey.DeleteValue("CustomerName");
                licenseKey.DeleteValue("SerialNumber");
                licenseKey.DeleteValue("SecurityHash");
                licenseKey.Flush();
            }
        }
    }
}
