/*
 * Keeps, for each product code, a registry subkey whose value names are the printers recorded for
 * that product, and lets callers list or delete those names. Every public operation goes through
 * getInstallerSubkey. It opens the product subkey under BaseRegistryKey, first under the plain
 * path and then under the Wow6432Node path, and writes an event log entry for each attempt. Each
 * caller opens its own handle and closes it in a finally block, so no key stays open between
 * calls.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using System.Diagnostics;

namespace AddPrinter
{
    class LantaNixInstallStore
    {
        /// <summary>
        /// The product code is appended to these as a further subkey, and getInstallerSubkey tries
        /// the first path before the Wow6432Node one.
        /// </summary>
        public static string DALDEVIK_HKEY_32 = @"SOFTWARE\Daldevik\LantaNixInstalls";
        public static string DALDEVIK_HKEY_64 = @"SOFTWARE\Wow6432Node\Daldevik\LantaNixInstalls";
        private static string sSource = "addPrinter";
        private static string sLog = "Application";
        /// <summary>
        /// Root under which both paths are opened. It defaults to HKEY_LOCAL_MACHINE and must be
        /// replaced before any lookup if another hive is wanted.
        /// </summary>
        private RegistryKey baseRegistryKey = Registry.LocalMachine;
        public RegistryKey BaseRegistryKey
        {
            get { return baseRegistryKey; }
            set { baseRegistryKey = value; }
        }

        /// <summary>
        /// Name of the subkey looked up under either path; it is set at construction and read on
        /// every lookup.
        /// </summary>
        public string ProductCode { get; set; }

        public LantaNixInstallStore(string productCode)
        {
            ProductCode = productCode;
        }

        /// <summary>
        /// Returns the value names of the product subkey, each taken by callers as a printer name.
        /// It returns null rather than an empty array when the subkey exists under neither path.
        /// </summary>
        public String[] getInstalledPrinterList()
        {
            String[] valueNames = null;
            RegistryKey installerKey = null;
            try
            {
                // Fetch the value
                installerKey = getInstallerSubkey();
                if (installerKey != null)
                {
                    valueNames = installerKey.GetValueNames();
                }
            }
            finally 
            {
                if (installerKey != null)
                {
                    installerKey.Close();
                }
            }

            return valueNames;
        }


        /// <summary>
        /// Opens the subkey writable and deletes the value named printerName. It returns false when
        /// the subkey is missing or the delete throws, for example when no such value exists; that
        /// failure is logged only if the key had already been opened.
        /// </summary>
        public bool removePrinter(string printerName)
        {
            bool success = false;
            RegistryKey installerKey = null;
            try
            {
                // Fetch the value
                installerKey = getInstallerSubkey(true);
                if (installerKey != null)
                {
                    installerKey.DeleteValue(printerName);
                    EventLog.WriteEntry(sSource, "Deleted printer " + printerName + " from Registry " + installerKey.Name);
                    success = true;
                }
            }
            catch (Exception ex)
            {
                if (installerKey != null)
                {
                    EventLog.WriteEntry(sSource, "Failed to delete printer " + printerName + " from registry subkey " + installerKey.Name + " Error: " + ex.Message);
                }
            }
            finally
            {
                if (installerKey != null)
                {
                    installerKey.Close();
                }
            }

            return success;
        }

        private RegistryKey getInstallerSubkey()
        {
            return getInstallerSubkey(false);
        }

        /// <summary>
        /// Returns an open key that the caller must close, or null if the subkey is under neither
        /// path. writePermission is passed to both OpenSubKey calls so that removePrinter gets a
        /// handle it can delete through.
        /// </summary>
        private RegistryKey getInstallerSubkey(bool writePermission)
        {
            RegistryKey root = this.baseRegistryKey;

            RegistryKey installerKey = root.OpenSubKey(DALDEVIK_HKEY_32 + @"\" + ProductCode, writePermission);
            if (installerKey == null)
            {
                EventLog.WriteEntry(sSource, "No RegistryValue Found for: " + DALDEVIK_HKEY_32 + @"\" + ProductCode);
                installerKey = root.OpenSubKey(DALDEVIK_HKEY_64 + @"\" + ProductCode, writePermission);
                if (installerKey == null)
                {
                    EventLog.WriteEntry(sSource, "No Registry Value Found for: " + DALDEVIK_HKEY_64 + @"\" + ProductCode);
                }
                else
                {
                    EventLog.WriteEntry(sSource, "Found Registry Value Found for: " + DALDEVIK_HKEY_64 + @"\" + ProductCode);
                }
            }
            else
            {
                EventLog.WriteEntry(sSource, "Found RegistryValue Found for: " + DALDEVIK_HKEY_32 + @"\" + ProductCode);
            }
            return installerKey;
        }



        /// <summary>
        /// Upper-cases the name before reading, so "model" looks up MODEL. It returns null if the
        /// subkey or value is missing or if the read or string cast throws.
        /// </summary>
        private string Read(string KeyName)
        {
            string rValue = null;
            RegistryKey installerKey = null;

            installerKey = getInstallerSubkey();

            if (installerKey != null)
            {
                try
                {
                    rValue = (string)installerKey.GetValue(KeyName.ToUpper());

                }
                catch (Exception)
                {
                    EventLog.WriteEntry(sSource, "Error Reading registry " + KeyName.ToUpper());
                    return null;
                }
                finally
                {
                    if (installerKey != null)
                    {
                        installerKey.Close();
                    }
                }
            }

            return rValue;
        }
    }
}
