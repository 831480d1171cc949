using System;
using System.IO;

namespace renraNor
{
    /// <summary>
    /// 이전 수업 파일 정리.
    /// </summary>
    internal class fileUtil
    {
        /// <summary>
        /// cloudplatform 폴더의 이전 수업 파일과 폴더를 old 하위 폴더로 옮긴다.
        /// cloudplatform.xml 은 남긴다. old 에 같은 이름이 있으면 지우고 옮긴다.
        /// </summary>
        public void fileDelMove()
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "cloudplatform");
            string oldDir = Path.Combine(root, "old");
            // If there is no cloudplatform folder, nothing is moved and old is not created.
            if (!Directory.Exists(root))
            {
                return;
            }
            Directory.CreateDirectory(oldDir);

            // Only top-level files are taken. Names are compared case-insensitively, so any casing
            // of cloudplatform.xml stays.
            foreach (string file in Directory.GetFiles(root))
            {
                if (string.Equals(Path.GetFileName(file), "cloudplatform.xml", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                TryMove(file, Path.Combine(oldDir, Path.GetFileName(file)), false);
            }

            foreach (string dir in Directory.GetDirectories(root))
            {
                // Skipping old keeps it from being moved into itself.
                if (string.Equals(Path.GetFileName(dir), "old", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                TryMove(dir, Path.Combine(oldDir, Path.GetFileName(dir)), true);
            }
        }

        // 하나가 실패해도(사용 중인 파일 등) 나머지는 계속 옮긴다.
        private static void TryMove(string source, string target, bool isDirectory)
        {
            try
            {
                if (isDirectory)
                {
                    // Neither Move overwrites an existing target, so an earlier copy in old is
                    // deleted first and lost.
                    if (Directory.Exists(target)) Directory.Delete(target, true);
                    Directory.Move(source, target);
                }
                else
                {
                    if (File.Exists(target)) File.Delete(target);
                    File.Move(source, target);
                }
            }
            catch (Exception ex)
            {
                PdfClassDebugLog.Write("fileDelMove failed. source=" + source, ex);
            }
        }
    }
}
