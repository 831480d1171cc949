// Stand-in for PdfiumViewer: the error thrown when PDFium cannot open or read a document.
using System;

namespace PdfiumViewer
{
    public sealed class PdfException : Exception
    {
        public PdfException(uint errorCode, string path)
            : base(Describe(errorCode) + (string.IsNullOrEmpty(path) ? string.Empty : " (" + path + ")"))
        {
            ErrorCode = errorCode;
        }

        /// <summary>PDFium's FPDF_ERR_* code.</summary>
        public uint ErrorCode { get; }

        private static string Describe(uint errorCode) => errorCode switch
        {
            NativeMethods.FPDF_ERR_FILE => "PDF 파일을 열 수 없습니다.",
            NativeMethods.FPDF_ERR_FORMAT => "PDF 형식이 아니거나 손상된 파일입니다.",
            NativeMethods.FPDF_ERR_PASSWORD => "암호가 걸린 PDF입니다.",
            NativeMethods.FPDF_ERR_SECURITY => "지원하지 않는 PDF 보안 방식입니다.",
            NativeMethods.FPDF_ERR_PAGE => "PDF 페이지를 읽을 수 없습니다.",
            _ => "PDF를 처리하지 못했습니다. (PDFium 오류 " + errorCode + ")"
        };
    }
}
