/*
 * Installs or removes a printer from the command line by driving printui.dll through rundll32 and
 * a port helper executable, logging each step to the Windows event log. Main restarts the spooler
 * and then takes one of two branches. The remove branch deletes the printer named after the INF's
 * driver name. The install branch recreates the port, deletes the printer named by the product's
 * recorded install location, deletes every printer listed in LantaNixInstallStore for the product
 * code, then installs the driver and the printer. PrinterGenerator's constructor prepares what
 * every later call reads: a port file path inside a shared common-application-data folder and the
 * model name read from the INF.
 */
using System;
using System.Linq;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;
namespace AddPrinter
{
    class PrinterGenerator
    {
        static string runDLL = "rundll32.exe";
        static string baseCommandString = "printui.dll,PrintUIEntry ";
        static string sSource = "addPrinter";
        static string sLog = "Application";
        /// <summary>
        /// Paths in the form Registry.GetValue expects, with the hive name first; the product code
        /// is appended as the subkey whose InstallLocation value getPrinterNameFromInstallPath
        /// reads.
        /// </summary>
        static string UNINSTALL_HKEY_32 = @"HKEY_LOCAL_MACHINE\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
        static string UNINSTALL_HKEY_64 = @"HKEY_LOCAL_MACHINE\SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
        static string LOCATION_KEY = "InstallLocation";

        public string PortPath { get; set; }
        public string InstallDir { get; set; }
        public string InfPath { get; set; }
        public string Model { get; set; }
        public string Provider { get; set; }
        public string ProductCode { get; set; }

        /// <summary>
        /// InfPath must be assigned before extractModelFromINF runs, because that method reads it.
        /// The shared folder is created and its ACL is reapplied on every construction, and
        /// SetAcl's result is not checked. portName becomes a file name inside that folder, so
        /// PortPath is a full file path.
        /// </summary>
        public PrinterGenerator(string portName, string installDir, string infPath, string provider, string productCode)
        {
            //Create the shared directory for the port file.
            string sharedDir = System.IO.Path.Combine(
                 System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                 "NWI" + Path.DirectorySeparatorChar + "LantaNix");
            System.IO.Directory.CreateDirectory(sharedDir);

            SetAcl(sharedDir);

            this.PortPath = sharedDir + Path.DirectorySeparatorChar + portName;
            this.InstallDir = installDir;
            this.InfPath = infPath;
            this.Provider = provider;

            Model = extractModelFromINF();
            ProductCode = productCode;
        }

        /// <summary>
        /// Grant full control to the Users group on the destination directory.
        /// </summary>
        /// <param name="destinationDirectory">The directory to apply permissions on.</param>
        /// <returns>Whether the permissions were applied sucessfully.</returns>
        private static bool SetAcl(string destinationDirectory)
        {
            // Users get full control
            System.Security.AccessControl.FileSystemRights eRight = System.Security.AccessControl.FileSystemRights.FullControl;

            // This first rule covers the directory itself only, and Set replaces any existing
            // Users rule on it.
            System.Security.AccessControl.FileSystemAccessRule newRule =
                new System.Security.AccessControl.FileSystemAccessRule("Users", eRight,
                                                           System.Security.AccessControl.InheritanceFlags.None,
                                                                 System.Security.AccessControl.PropagationFlags.NoPropagateInherit,
                                                           System.Security.AccessControl.AccessControlType.Allow);
            DirectoryInfo dInfo = new DirectoryInfo(destinationDirectory);
            System.Security.AccessControl.DirectorySecurity dSecurity = dInfo.GetAccessControl(System.Security.AccessControl.AccessControlSections.Access);
            bool isModified = false;
            dSecurity.ModifyAccessRule(System.Security.AccessControl.AccessControlModification.Set, newRule, out isModified);
            // If either change is refused, the method returns before SetAccessControl, so nothing
            // is written to the directory.
            if (isModified == false)
                return false;
            // ONLY SUB DIRECTORY INHERIT
            System.Security.AccessControl.InheritanceFlags iFlag = System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit;

            // The second rule is inherit-only, so it reaches subfolders and files beneath the
            // directory without altering the entry set on the directory itself.
            newRule =
                new System.Security.AccessControl.FileSystemAccessRule("Users", eRight,
                                                           iFlag,
                                                                 System.Security.AccessControl.PropagationFlags.InheritOnly,
                                                           System.Security.AccessControl.AccessControlType.Allow);

            isModified = false;
            dSecurity.ModifyAccessRule(System.Security.AccessControl.AccessControlModification.Add, newRule, out isModified);
            if (isModified == false)
                return false;
            dInfo.SetAccessControl(dSecurity);
            return true;
        }

        /// <summary>
        /// Builds a PrintUIEntry /if call. /b, /n and /m all use Model, the INF driver name; /f
        /// passes the INF, /r the port file path, and /j the provider.
        /// </summary>
        public bool installPrinter()
        {
            string cmdString = baseCommandString;
            cmdString += "/if ";
            cmdString += "/q ";
            cmdString += "/j \"" + Provider + "\" ";
            cmdString += "/b \"" + Model + "\" ";
            cmdString += "/f \"" + this.InfPath + "\" ";
            cmdString += "/r \"" + this.PortPath + "\" ";
            cmdString += "/m \"" + Model + "\" ";
            cmdString += "/n \"" + Model + "\" ";
            runCommand(runDLL, cmdString);

            return true; //Always return true.  Failure will be validated with the output of the runCommand
        }


        /// <summary>
        /// Deletes the printer with PrintUIEntry /dl and then removes its name from the product's
        /// store. The store removal runs whenever runCommand returns true, which depends on the
        /// process finishing in time, not on its exit code. A false from either step makes the
        /// result false.
        /// </summary>
        public bool deletePrinter(string printerName)
        {
            bool success = false;
            try
            {
                string cmdString = baseCommandString;
                cmdString += "/dl ";
                cmdString += "/q ";
                cmdString += "/n \"" + printerName + "\" ";
                success = runCommand(runDLL, cmdString);
                if (success)
                {
                    success = removePrinterFromStore(printerName);
                }
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(sSource, "Failed to delete printer: " + ex.Message);
            }

            return success;
        }

        /// <summary>
        /// /ia installs the driver named by Model from the INF at InfPath; the result is whatever
        /// runCommand reports.
        /// </summary>
        public bool installPrintDriver()
        {
            string cmdString = baseCommandString;
            cmdString += "/ia ";
            cmdString += "/f \"" + this.InfPath + "\" ";
            cmdString += "/m \"" + Model + "\" ";
            return runCommand(runDLL, cmdString);
        }


        /// <summary>
        /// Runs winaddlocalport.exe from InstallDir twice: first with -d, whose result is ignored,
        /// then with -a, whose result is returned. A missing helper is logged and returns false,
        /// and Main then skips the whole install.
        /// </summary>
        public bool addPrinterPort()
        {
            bool success = false;            
            String filePath = InstallDir + "\\winaddlocalport.exe";
            try
            {
                if (!File.Exists(filePath))
                    EventLog.WriteEntry(sSource, filePath + " doesn't exist");
                else
                {
                    runCommand(filePath, "-d \"" + this.PortPath + "\"");
                    success = runCommand(filePath, "-a \"" + this.PortPath + "\"");
                }
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(sSource,
                "AddPrinterPort failed: " + ex.Message);
            }

            return success;
        }

        /// <summary>
        /// Scans the INF line by line for one whose text before the first '=' is exactly
        /// PRINTDRIVERNAME, with no surrounding spaces. It strips the first and last characters
        /// from the text after the '='; for example PRINTDRIVERNAME="Model X" gives "Model X" with
        /// quotes, then Model X. Any text after a second '=' is dropped. It returns an empty string
        /// if no line matches or the file cannot be opened.
        /// </summary>
        public string extractModelFromINF()
        {
            string modelName = "";
            try
            {                
                FileInfo infFile = new FileInfo(this.InfPath);
                StreamReader stm = infFile.OpenText();
                String input;
                while ((input = stm.ReadLine()) != null)
                {
                    String[] ar;
                    ar = input.Split(new Char[] { '=' });
                    if (ar[0].Equals("PRINTDRIVERNAME"))
                    {
                        modelName = ar[1];
                        modelName = modelName.Substring(1, modelName.Length - 2);
                        break;
                    }
                }
                stm.Close();
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(sSource,
                "Extracting the model from the inf file failed: " + ex.Message);
            }
            return modelName;
        }

        /// <summary>
        /// Starts the executable through the shell with the runas verb, which requests elevation,
        /// waits up to five minutes, and logs the exit code and duration. True means only that the
        /// process finished within the wait, so a non-zero exit code still counts as success. If
        /// the wait runs out, reading ExitCode throws and the result is false. Each successful run
        /// is followed by a one-second pause.
        /// </summary>
        static bool runCommand(string executable, string command)
        {
            bool success = false;
            try
            {
                EventLog.WriteEntry(sSource, "Executing: " + executable + " Command: " + command);

                Process pProcess = new Process();
                pProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                pProcess.StartInfo.FileName = executable;
                pProcess.StartInfo.Arguments = command;
                pProcess.StartInfo.UseShellExecute = true;
                pProcess.StartInfo.Verb = "runas";
                pProcess.Start();
                pProcess.WaitForExit(300000); //Give it 5 Minutes.
                int exitCode = pProcess.ExitCode;
                TimeSpan duration = pProcess.ExitTime.Subtract(pProcess.StartTime);
                pProcess.Close();

                EventLog.WriteEntry(sSource, "Executed: " + executable + " Command: " + command
                    + " Exit Code: " + exitCode + "Duration: " + duration);

                success = true;

                System.Threading.Thread.Sleep(1000); //Wait for 1 second
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(sSource, "Error executing " + executable + " Message: " + ex.Message);
            }
            return success;
        }

        /// <summary>
        /// SourceExists can throw SecurityException without sufficient rights; that case is treated
        /// as a missing source, so creation is attempted anyway, and a refused creation is ignored.
        /// </summary>
        private static void setupEventLog()
        {
            bool bSource = false;
            try
            {
                bSource = EventLog.SourceExists(sSource);
            }
            catch (System.Security.SecurityException)
            {
                bSource = false;
            }

            if (!bSource)
            {
                try
                {
                    EventLog.CreateEventSource(sSource, sLog);
                }
                catch (System.Security.SecurityException)
                { }
            }
        }

        #region Uninstall Previous

        /// <summary>
        /// Reads the product's InstallLocation from the uninstall key, first under the plain path
        /// and then under the Wow6432Node one. It splits the location on the directory separator
        /// and returns the second-to-last segment. With a trailing separator that is the last
        /// folder: C:\Apps\Vendor\Printer1\ splits into C:, Apps, Vendor, Printer1 and an empty
        /// string, giving Printer1; without a trailing separator it gives the parent folder. It
        /// returns an empty string if neither value is set.
        /// </summary>
        public string getPrinterNameFromInstallPath()
        {
            string printerName = "";
            string uninstall_32key = UNINSTALL_HKEY_32+"\\"+ProductCode;
            string uninstall_64key = UNINSTALL_HKEY_64+"\\"+ProductCode;
            string location = (string)Registry.GetValue(uninstall_32key, LOCATION_KEY, null);
            if (location == null || location.Length==0) 
            {
                EventLog.WriteEntry(sSource, "No RegistryValue Found for: " + uninstall_32key + " and property:" + LOCATION_KEY);
                location = (string)Registry.GetValue(uninstall_64key, LOCATION_KEY, null);
                if (location == null || location.Length == 0)
                {
                    EventLog.WriteEntry(sSource, "No Registry Value Found for: " + uninstall_64key + " and property:" + LOCATION_KEY);
                    return printerName;
                }
            }

            String[] locationSplit = location.Split(Path.DirectorySeparatorChar);
            // A length above one guarantees that index Length-2 exists; a location with no
            // separator goes to the else branch.
            if (locationSplit != null && locationSplit.Length > 1) 
            {
                printerName = locationSplit[(locationSplit.Length - 1) - 1];
                EventLog.WriteEntry(sSource, "Found printer name " + printerName + " from install location " + location);
            }
            else
            {
                EventLog.WriteEntry(sSource, "install location does not contain a valid directory path: "+location);
            }
            
            return printerName;
        }

        /// <summary>
        /// Creates a new store for ProductCode on every call and returns its removePrinter result.
        /// An exception from creating or calling the store is logged and gives false.
        /// </summary>
        public bool removePrinterFromStore(string printerName)
        {
            bool success = false;


            try
            {
                LantaNixInstallStore store = new LantaNixInstallStore(ProductCode);
                success = store.removePrinter(printerName);                
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(sSource, "Failed to remove printer " + printerName + " from Store: " + ex.Message);
            }

            return success;
        }


        /// <summary>
        /// Deletes every printer whose name is a value in the product's store. The list is read
        /// once before the loop, so deletePrinter removing values from the store does not change
        /// what is iterated. deletePrinter sits before the &amp;&amp;, so every name is tried even
        /// after a failure. A single failure makes the result false, and an empty or missing list
        /// also returns false.
        /// </summary>
        public bool uninstallPrevious()
        {
            bool success = false;
            try
            {
                EventLog.WriteEntry(sSource, "Attempting to Uninstall Previous LantaNix Printers");
                LantaNixInstallStore store = new LantaNixInstallStore(ProductCode);
                String[] printerNames = store.getInstalledPrinterList();


                if (printerNames != null && printerNames.Length > 0)
                {
                    success = true;
                    for (int i = 0; i < printerNames.Length; i++)
                    {
                        EventLog.WriteEntry(sSource, "Attempting to delete Printer: " + printerNames[i]);
                        success = deletePrinter(printerNames[i]) && success;
                    }
                }
                else 
                {
                    EventLog.WriteEntry(sSource, "No installed LantaNix Printers can be uninstalled for Product Code: " + ProductCode);
                }
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(sSource, "Exception thrown while trying to uninstall printers: " + ex.Message);           
            }
            
            return success;
        }

        #endregion Uninstall Previous

        /// <summary>
        /// Takes the port file name, the install directory, the INF file name relative to that
        /// directory, and the product code. An optional fifth argument of exactly REMOVE, matched
        /// case-sensitively, selects removal; any other fifth argument, or a sixth argument, means
        /// install. With fewer than four arguments, Main only logs usage.
        /// </summary>
        static void Main(string[] args)
        {
            setupEventLog();

            if (args.Length < 4)
            {
                EventLog.WriteEntry(sSource, "AddPrinter takes 4 parameters: A path for the printer port, The Install directory path, the printer inf file name, and the Product Code .  " +
                    "To remove a printer add \'REMOVE\' as the 5th parameter. Parameter Count: " + args.Length);
                return;
            }

            bool remove = false;
            string portPath = args[0];
            string installDir = args[1];
            string printerInfFile = installDir + "\\" + args[2];
            string productCode = args[3];
            string provider = "Northwind Imaging Group";
            if (args.Length == 5 && args[4].Equals("REMOVE"))
            {
                remove = true;
            }

            // The constructor reads the model from the INF, so an unreadable INF leaves Model
            // empty for both branches.
            PrinterGenerator pGenerator = new PrinterGenerator(portPath, installDir, printerInfFile, provider, productCode);

            //Always restart the spooler.
            runCommand("net", "STOP spooler");
            // The stop runs first and neither result is checked; each call waits for net to exit
            // and then pauses for one second.
            runCommand("net", "START spooler");

            if (remove) //Remove the Printer
            {
                // Removal targets the printer named by the INF driver name, which installPrinter
                // also uses as the printer name, and then drops that name from the product's
                // store.
                pGenerator.deletePrinter(pGenerator.Model);
            }
            else //Install
            {
                if (pGenerator.addPrinterPort()) //Use existing port nothing failed
                {                    
                    // Cleanup runs in this order before anything is installed: first the printer
                    // named from the recorded install location, then each printer listed in the
                    // store. The results of both steps are ignored.
                    string sameNameFromDir = pGenerator.getPrinterNameFromInstallPath();
                    if (sameNameFromDir != null && sameNameFromDir.Length > 0) //Remove Any other printers with the same name
                    {
                        pGenerator.deletePrinter(sameNameFromDir);
                    }

                    pGenerator.uninstallPrevious();

                    // A fixed four-second pause separates cleanup from the driver install; the
                    // install steps run whatever the cleanup results were.
                    System.Threading.Thread.Sleep(4000);                    
                    pGenerator.installPrintDriver();
                    pGenerator.installPrinter();
                }
            }
        }
    }
}
