// Stand-in for PdfiumViewer: a PDF document opened and rendered through PDFium.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace PdfiumViewer
{
    /// <summary>
    /// PDFium is not thread-safe, so every call into it holds <see cref="Sync"/>. The document
    /// handle stays open until Dispose; page sizes are read once at load.
    /// </summary>
    public sealed class PdfDocument : IDisposable
    {
        private static readonly object Sync = new object();
        private static bool _initialized;

        private IntPtr _document;

        private PdfDocument(IntPtr document, IList<SizeF> pageSizes)
        {
            _document = document;
            PageSizes = pageSizes;
        }

        public int PageCount => PageSizes.Count;

        /// <summary>Page sizes in points (1/72 inch), with the page's own rotation applied.</summary>
        public IList<SizeF> PageSizes { get; }

        public static PdfDocument Load(string path)
        {
            if (path is null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            if (!File.Exists(path))
            {
                throw new FileNotFoundException("PDF file not found.", path);
            }

            lock (Sync)
            {
                if (!_initialized)
                {
                    NativeMethods.FPDF_InitLibrary();
                    _initialized = true;
                }

                IntPtr document = NativeMethods.FPDF_LoadDocument(ToUtf8(Path.GetFullPath(path)), null);
                if (document == IntPtr.Zero)
                {
                    throw new PdfException(NativeMethods.FPDF_GetLastError(), path);
                }

                int count = NativeMethods.FPDF_GetPageCount(document);
                var sizes = new List<SizeF>(Math.Max(0, count));
                for (int i = 0; i < count; i++)
                {
                    if (NativeMethods.FPDF_GetPageSizeByIndex(document, i, out double width, out double height) == 0)
                    {
                        NativeMethods.FPDF_CloseDocument(document);
                        throw new PdfException(NativeMethods.FPDF_ERR_PAGE, path);
                    }
                    sizes.Add(new SizeF((float)width, (float)height));
                }

                return new PdfDocument(document, sizes.AsReadOnly());
            }
        }

        /// <summary>
        /// Renders the page scaled to width x height pixels on white. The dpi values only set the
        /// bitmap's resolution; they do not change the pixel size.
        /// </summary>
        public Image Render(int page, int width, int height, float dpiX, float dpiY, PdfRenderFlags flags)
        {
            if (page < 0 || page >= PageCount)
            {
                throw new ArgumentOutOfRangeException(nameof(page));
            }

            if (width <= 0 || height <= 0)
            {
                throw new ArgumentOutOfRangeException(width <= 0 ? nameof(width) : nameof(height));
            }

            var result = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            try
            {
                result.SetResolution(dpiX, dpiY);
                lock (Sync)
                {
                    if (_document == IntPtr.Zero)
                    {
                        throw new ObjectDisposedException(nameof(PdfDocument));
                    }

                    IntPtr pageHandle = NativeMethods.FPDF_LoadPage(_document, page);
                    if (pageHandle == IntPtr.Zero)
                    {
                        throw new PdfException(NativeMethods.FPDF_ERR_PAGE, null);
                    }

                    IntPtr bitmap = IntPtr.Zero;
                    try
                    {
                        bitmap = NativeMethods.FPDFBitmap_Create(width, height, 1);
                        if (bitmap == IntPtr.Zero)
                        {
                            throw new OutOfMemoryException("PDFium could not create a " + width + "x" + height + " bitmap.");
                        }

                        NativeMethods.FPDFBitmap_FillRect(bitmap, 0, 0, width, height, new UIntPtr(0xFFFFFFFFu));
                        NativeMethods.FPDF_RenderPageBitmap(bitmap, pageHandle, 0, 0, width, height, 0, (int)flags);
                        CopyPixels(bitmap, result);
                    }
                    finally
                    {
                        if (bitmap != IntPtr.Zero)
                        {
                            NativeMethods.FPDFBitmap_Destroy(bitmap);
                        }
                        NativeMethods.FPDF_ClosePage(pageHandle);
                    }
                }

                return result;
            }
            catch
            {
                result.Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            lock (Sync)
            {
                if (_document != IntPtr.Zero)
                {
                    NativeMethods.FPDF_CloseDocument(_document);
                    _document = IntPtr.Zero;
                }
            }
        }

        /// <summary>PDFium's BGRA rows have the same byte order as GDI+'s 32bppArgb.</summary>
        private static void CopyPixels(IntPtr source, Bitmap target)
        {
            IntPtr buffer = NativeMethods.FPDFBitmap_GetBuffer(source);
            int sourceStride = NativeMethods.FPDFBitmap_GetStride(source);
            int rowBytes = target.Width * 4;
            var row = new byte[rowBytes];
            BitmapData data = target.LockBits(new Rectangle(0, 0, target.Width, target.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (int y = 0; y < target.Height; y++)
                {
                    Marshal.Copy(IntPtr.Add(buffer, y * sourceStride), row, 0, rowBytes);
                    Marshal.Copy(row, 0, IntPtr.Add(data.Scan0, y * data.Stride), rowBytes);
                }
            }
            finally
            {
                target.UnlockBits(data);
            }
        }

        private static byte[] ToUtf8(string value)
        {
            return Encoding.UTF8.GetBytes(value + "\0");
        }
    }
}
