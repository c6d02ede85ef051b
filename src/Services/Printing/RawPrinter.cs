/*
 * Sends a byte array to a Windows printer as one RAW spooler job through winspool.drv. Send opens
 * the printer, starts a document and a page, writes the bytes, then ends the page, the document
 * and the printer in reverse order. Its finally blocks close whatever was opened even when a later
 * step fails.
 */
using System.Runtime.InteropServices;

namespace IxroVio.Services.Printing;

/// <summary>
/// Hands bytes to a named Windows printer through the spooler as a RAW job, so ESC/POS and label
/// commands reach the printer untouched.
/// </summary>
public static class RawPrinter
{
    /// <summary>False when the spooler refuses the printer, the job or the bytes.</summary>
    public static bool Send(string printerName, byte[] data, string documentName)
    {
        if (!OpenPrinter(printerName, out var printer, IntPtr.Zero)) return false;
        try
        {
            // A null OutputFile sends the job to the printer rather than to a file, and "RAW"
            // keeps the spooler from converting the bytes.
            var info = new DocInfo { DocName = documentName, DataType = "RAW" };
            if (!StartDocPrinter(printer, 1, info)) return false;
            try
            {
                if (!StartPagePrinter(printer)) return false;
                // Success needs the write call to succeed and to report every byte written; a
                // partial write counts as failure.
                var sent = WritePrinter(printer, data, data.Length, out var written) && written == data.Length;
                EndPagePrinter(printer);
                return sent;
            }
            finally { EndDocPrinter(printer); }
        }
        finally { ClosePrinter(printer); }
    }

    /// <summary>
    /// Sequential layout with Unicode strings matches DOC_INFO_1, the level 1 structure
    /// StartDocPrinter is given. Its three string pointers come in this order: document name,
    /// output file, data type.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfo
    {
        public string? DocName;
        public string? OutputFile;
        public string? DataType;
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string name, out IntPtr printer, IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr printer);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool StartDocPrinter(IntPtr printer, int level, [In] DocInfo info);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr printer, byte[] bytes, int count, out int written);
}
