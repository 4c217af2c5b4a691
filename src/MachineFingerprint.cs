/*
 * Derives a stable machine identifier by joining the machine name, the user domain name, the BIOS
 * serial and the product UUID with '|' and hashing the result with SHA-256. A WMI value that
 * cannot be read becomes an empty string, so the separators and field order stay fixed.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace SmartGBCollector.App
{
    internal static class MachineFingerprint
    {
        public static string Create()
        {
            string raw = Environment.MachineName + "|" + Environment.UserDomainName + "|" + ReadWmi("Win32_BIOS", "SerialNumber") + "|" + ReadWmi("Win32_ComputerSystemProduct", "UUID");
            using (SHA256 sha = SHA256.Create())
            {
                // The 32-byte hash becomes 64 lowercase hex characters once BitConverter's dashes
                // are removed.
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw))).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        private static string ReadWmi(string className, string property)
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT " + property + " FROM " + className))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    foreach (ManagementBaseObject item in results)
                    {
                        using (item)
                        {
                            string value = item[property] == null ? null : item[property].ToString();
                            // Returns the first non-blank value, trimmed; later objects are not
                            // read.
                            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("[FINGERPRINT] WMI read failed: class=" + className + ", property=" + property + ", error=" + ex.GetType().Name + ": " + ex.Message);
            }
            // Reached on exception or when no object has a non-blank value, so a fingerprint is
            // still produced without this field.
            return string.Empty;
        }
    }
}
