/*
 * A command-line entry point that checks for exactly four arguments and makes a random job ID. It
 * passes both to the native send function and prints the identifier that the function writes back.
 * Errors are reported to the Windows event log under a source that it tries to register first.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Security;


namespace LantaNixSendDocument
{
    class SendDocument
    {
        
        static string sSource = "LantaNixService";
        static string sLog = "Application";
        /// <summary>
        /// SourceExists searches every log, which can throw SecurityException without administrator
        /// rights. That case is treated as "missing" so that creation is still attempted.
        /// </summary>
        private static void setupEventLog()
        {
            Boolean EventLogExists = false;
            try
            {
                EventLogExists = EventLog.SourceExists(sSource);
            }
            catch (SecurityException)
            {
                EventLogExists = false;
            }
            if (false == EventLogExists)
            {
                try
                {
                    EventLog.CreateEventSource(sSource, sLog);
                }
                catch (SecurityException)
                {
                    // Without administrator rights the source cannot be created either; the document is still sent.
                }
            }
        }
        
        static void Main(string[] args)
        {
            int buff_len = 53;
            setupEventLog();

            // A wrong argument count is reported only in the event log, and nothing is written to
            // standard output.
            if (args.Length != 4)
            {
                
                EventLog.WriteEntry(sSource, "LantaNixSendDocument takes 4 parameters: A path to the Postscript file, the document file name, the number of copies, and the printer name.");
                return;
            }

            String pdf_source_file_path = args[0];
            String doc_file_name = args[1];
            String number_of_copies = args[2];
            String printer_name = args[3];

            Random r = new Random();
            // Next returns a non-negative int, and it is passed as its decimal text, e.g. 12345
            // becomes "12345".
            int jobID = r.Next();
            String job_id_string = jobID.ToString();


            // The capacity given here is the size of the buffer the native call writes its
            // identifier into.
            StringBuilder uuid = new StringBuilder(buff_len);

            LantaNixEngineUtility.sendPDFDocumentToWebCRD(   pdf_source_file_path, doc_file_name, number_of_copies, printer_name, job_id_string, uuid);

            // Only the buffer contents are written, with no trailing newline, so a calling process
            // can read the identifier directly.
            Console.Write(uuid.ToString());


        }
    }
}
