// Stand-in for PdfiumViewer: the render flags renraNor passes to PdfDocument.Render.
using System;

namespace PdfiumViewer
{
    /// <summary>
    /// The values are PDFium's own FPDF_* render flags, so they pass to FPDF_RenderPageBitmap as they are.
    /// </summary>
    [Flags]
    public enum PdfRenderFlags
    {
        None = 0,
        Annotations = 0x01,
        LcdText = 0x02,
        Grayscale = 0x08,
        ForPrinting = 0x800
    }
}
