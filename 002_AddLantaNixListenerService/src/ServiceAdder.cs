using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Security.Principal;

namespace AddLantaNixListenerService
{
    class ServiceAdder
    {
        // constants:
        private static string scExe = "sc.exe";
        private static string sSource = "addService";
        private static string sLog = "Application";

        public string ServiceName { get; set; }             // Service name
        public string ServiceExePath { get; set; }          // Full path to new service exe

        public ServiceAdder(string serviceExePath, string serviceName)
        {
            this.ServiceName = serviceName;
            this.ServiceExePath = serviceExePath;
        }

        public bool removeService()
        {
            bool ret = false;

            try
            {
                runCommand(scExe, "stop " + ServiceName);
                // Gives the service time to stop before it is deleted. With the one-second pause
                // after each command, removal takes at least 5000 + 2 × 1000 = 7000 ms.
                Thread.Sleep(5000);
                runCommand(scExe, "delete " + ServiceName);
                // Reached even when stop or delete failed, because runCommand catches its own
                // errors.
                ret = true;
            }
            catch (Exception)
            {

            }

            return ret;
        }

        public bool addService()
        {
            bool ret = false;

            try
            {
                // Without the exe, the existing service is left in place, nothing is created and
                // false is returned.
                if (!File.Exists(ServiceExePath))
                {
                    EventLog.WriteEntry(sSource, ServiceExePath + " doesn't exist");
                }
                else
                {
                    // delete service if exists:
                    removeService();

                    // SC CREATE <name> (with escaped internal quotes) binpath= "\"<path to service exe>\"" type= own type= interact start= auto 
                    string sArgs = "create " + ServiceName + " binpath= \"\\\"" + ServiceExePath + "\\\"\"" + " type= own type= interact start= auto DisplayName= " + ServiceName;
                    runCommand(scExe, sArgs);
                    runCommand(scExe, "start " + ServiceName);

                    ret = true;
                }
            }
            catch (Exception e)
            {
                EventLog.WriteEntry(sSource, "Add Service failed: " + e.Message);
            }

            return ret;
        }

        private static bool runCommand(string executable, string command)
        {
            bool ret = false;

            try
            {
                EventLog.WriteEntry(sSource, "Executing: " + executable + " Command: " + command);

                Process proc = new Process();
                proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                proc.StartInfo.FileName = executable;
                // The "runas" verb is honoured only through shell execute, so sc.exe output cannot
                // be captured; the event log entries are the only trace.
                proc.StartInfo.UseShellExecute = true;
                proc.StartInfo.Verb = "runas";
                proc.StartInfo.Arguments = command;
                proc.Start();
                proc.WaitForExit();

                int exitCode = proc.ExitCode;
                proc.Close();

                EventLog.WriteEntry(sSource, "Executed: " + executable + " Command: " + command + " Exit Code: " + exitCode);

                // True means sc.exe ran, not that it succeeded; a non-zero exit code is only
                // logged.
                ret = true;

                Thread.Sleep(1000);
            }
            catch (Exception e)
            {
                EventLog.WriteEntry(sSource, "Error executing " + executable + "Message: " + e.GetBaseException());
            }

            return ret;
        }

        private static void setupEventLog()
        {
            bool isSourceExist = false;

            try
            {
                isSourceExist = EventLog.SourceExists(sSource);
                if (!isSourceExist)
                {
                    EventLog.CreateEventSource(sSource, sLog);
                }
            }
            // Users with limited privilege cannot create the source, need to run as administrator
            catch (System.Security.SecurityException)
            { }
        }

        static void Main(string[] args)
        {
            setupEventLog();

            // A wrong argument count is only logged; the process still exits with code 0.
            if (args.Length != 2 && args.Length != 3)
            {
                EventLog.WriteEntry(sSource, "AddListenerService takes 2 parameters: the service exe path, and the service name.  To remove the service pass in a 3rd parameter 'REMOVE'.  The actual length is: " + args.Length);
            }
            else
            {
                string serviceExePath = args[0];
                string serviceName = args[1];

                ServiceAdder sa = new ServiceAdder(serviceExePath, serviceName);

                // REMOVE is case-sensitive and only takes effect when the exe path no longer
                // exists. Otherwise the service is reinstalled, and addService removes the old one
                // first anyway.
                if (args.Length == 3 && args[2].Equals("REMOVE") && !File.Exists(serviceExePath))
                {
                    sa.removeService();
                }
                else
                {
                    sa.addService();
                }
            }
        }
    }
}
