// Stand-in for PdfiumViewer: the PDFium C functions it calls (see fpdfview.h).
using System;
using System.Runtime.InteropServices;

namespace PdfiumViewer
{
    /// <summary>
    /// "pdfium.dll" is found beside the exe on Windows, and by Mono's own name search (or a copy
    /// named pdfium.dll) on Linux. FPDF_DWORD is C "unsigned long": 32 bits on Windows, 64 bits on
    /// Linux x64, so it is passed as UIntPtr, which fits both calling conventions.
    /// </summary>
    internal static class NativeMethods
    {
        private const string Lib = "pdfium.dll";

        public const int FPDF_ERR_SUCCESS = 0;
        public const int FPDF_ERR_UNKNOWN = 1;
        public const int FPDF_ERR_FILE = 2;
        public const int FPDF_ERR_FORMAT = 3;
        public const int FPDF_ERR_PASSWORD = 4;
        public const int FPDF_ERR_SECURITY = 5;
        public const int FPDF_ERR_PAGE = 6;

        [DllImport(Lib)]
        public static extern void FPDF_InitLibrary();

        /// <summary>The path and password are null-terminated UTF-8 bytes.</summary>
        [DllImport(Lib)]
        public static extern IntPtr FPDF_LoadDocument(byte[] filePath, byte[] password);

        [DllImport(Lib)]
        public static extern void FPDF_CloseDocument(IntPtr document);

        [DllImport(Lib)]
        public static extern uint FPDF_GetLastError();

        [DllImport(Lib)]
        public static extern int FPDF_GetPageCount(IntPtr document);

        [DllImport(Lib)]
        public static extern int FPDF_GetPageSizeByIndex(IntPtr document, int pageIndex, out double width, out double height);

        [DllImport(Lib)]
        public static extern IntPtr FPDF_LoadPage(IntPtr document, int pageIndex);

        [DllImport(Lib)]
        public static extern void FPDF_ClosePage(IntPtr page);

        [DllImport(Lib)]
        public static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);

        [DllImport(Lib)]
        public static extern IntPtr FPDFBitmap_Create(int width, int height, int alpha);

        [DllImport(Lib)]
        public static extern int FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, UIntPtr color);

        [DllImport(Lib)]
        public static extern IntPtr FPDFBitmap_GetBuffer(IntPtr bitmap);

        [DllImport(Lib)]
        public static extern int FPDFBitmap_GetStride(IntPtr bitmap);

        [DllImport(Lib)]
        public static extern void FPDFBitmap_Destroy(IntPtr bitmap);
    }
}
