using System;
using System.IO;
using System.Text;

namespace renraNor
{
    /// <summary>
    /// PDF 수업 진단 로그. %LOCALAPPDATA%\AIClass\pdfclass-debug.log 에 한 줄씩 덧붙인다.
    /// 여러 스레드에서 불러도 되고, 기록에 실패해도 예외를 내지 않는다.
    /// </summary>
    internal static class PdfClassDebugLog
    {
        private static readonly object Sync = new object();

        public static void Write(string message, Exception exception = null)
        {
            try
            {
                string folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "AIClass");
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")
                    + " [" + Environment.CurrentManagedThreadId + "] "
                    + (message ?? string.Empty);
                if (exception != null)
                {
                    line += Environment.NewLine + exception;
                }

                // 같은 파일에 동시에 쓰면 줄이 섞이거나 IOException 이 나므로 한 번에 하나만 쓴다.
                lock (Sync)
                {
                    Directory.CreateDirectory(folder);
                    File.AppendAllText(Path.Combine(folder, "pdfclass-debug.log"), line + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch
            {
                // 로그 실패가 수업 화면을 멈추게 해서는 안 된다.
            }
        }
    }
}
