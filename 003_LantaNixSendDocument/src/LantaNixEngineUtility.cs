/*
 * Declares a native binding to a function in LantaNixCore.dll. It takes five wide-string arguments
 * (file path, document name, copy count, printer name and job ID) and writes its result into a
 * caller-allocated buffer.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;


namespace LantaNixSendDocument
{
    class LantaNixEngineUtility
    {

        /// <summary>
        /// The StringBuilder is marshalled as an in/out buffer, so its capacity must be set before
        /// the call.
        /// </summary>
        [DllImport(
            "LantaNixCore.dll",
            EntryPoint = "sendPDFDocumentToWebCRD",
            CharSet=CharSet.Unicode,
            SetLastError = true,
            CallingConvention=CallingConvention.Cdecl)]
        public static extern void sendPDFDocumentToWebCRD(
             [MarshalAs(UnmanagedType.LPWStr)] String pdfFilePath,
             [MarshalAs(UnmanagedType.LPWStr)] String docFileName,
             [MarshalAs(UnmanagedType.LPWStr)] String numberOfCopies,
             [MarshalAs(UnmanagedType.LPWStr)] String printerName,
             [MarshalAs(UnmanagedType.LPWStr)] String jobID,
             StringBuilder uuid);
    }

}
