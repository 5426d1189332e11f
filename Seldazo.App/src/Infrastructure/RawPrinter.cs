using System.ComponentModel;
using System.Runtime.InteropServices;
using Seldazo.Core.Localization;

namespace Seldazo.App.Infrastructure;

/// <summary>
/// إرسال بيانات خام (ZPL مثلًا) لطابعة ويندوز بالاسم، من غير ما الويندوز يعيد رسمها.
/// </summary>
public static class RawPrinter
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfo1
    {
        public string? DocName;
        public string? OutputFile;
        public string? DataType;
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr printer);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int StartDocPrinter(IntPtr printer, int level, [In] DocInfo1 docInfo);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr printer, byte[] bytes, int count, out int written);

    /// <summary>
    /// One RAW job holding <paramref name="data"/>. Throws InvalidOperationException with the
    /// printer name and the system's reason when any spooler step fails.
    /// </summary>
    public static void Send(string printerName, byte[] data, string documentName)
    {
        if (!OpenPrinter(printerName, out var printer, IntPtr.Zero))
            throw Failure(printerName);
        try
        {
            if (StartDocPrinter(printer, 1, new DocInfo1 { DocName = documentName, DataType = "RAW" }) == 0)
                throw Failure(printerName);
            try
            {
                if (!StartPagePrinter(printer)) throw Failure(printerName);
                try
                {
                    if (!WritePrinter(printer, data, data.Length, out int written)) throw Failure(printerName);
                    // The spooler may accept fewer bytes than sent; a partial label is a failure.
                    if (written != data.Length)
                        throw new InvalidOperationException(L.F("الطابعة «{0}» استلمت {1} من {2} بايت بس", printerName, written, data.Length));
                }
                finally { EndPagePrinter(printer); }
            }
            finally { EndDocPrinter(printer); }
        }
        finally { ClosePrinter(printer); }
    }

    /// <summary>The last Win32 error as a readable message.</summary>
    private static InvalidOperationException Failure(string printerName) =>
        new(L.F("تعذر الطباعة على «{0}»: {1}", printerName, new Win32Exception(Marshal.GetLastWin32Error()).Message));
}
