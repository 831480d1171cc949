using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace renraNor
{
    /// <summary>
    /// 탭 목록 파일(t.bin)을 안전하게 다시 쓴다. 새 내용을 path.tmp 에 먼저 쓰고,
    /// 기존 파일은 교체가 끝날 때까지만 path.bak 으로 남겨 둔다.
    /// </summary>
    internal static class TabStateFileStore
    {
        private static readonly object Sync = new object();

        /// <summary>
        /// 빈 줄을 뺀 나머지 줄을 씁니다. 줄이 하나도 없으면 빈 파일이 됩니다.
        /// 실패하면 원래 파일을 되살리고 false 를 돌려줍니다.
        /// </summary>
        public static bool WriteNonEmptyAtomic(string path, IEnumerable<string> lines, string reason)
        {
            string tmpPath = path + ".tmp";
            string bakPath = path + ".bak";
            string[] kept = (lines ?? Enumerable.Empty<string>())
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .ToArray();

            lock (Sync)
            {
                try
                {
                    File.WriteAllLines(tmpPath, kept);

                    // File.Replace 는 Mono 에서 믿을 수 없어 Move/Delete 로 바꿔 끼운다.
                    if (File.Exists(path))
                    {
                        if (File.Exists(bakPath))
                        {
                            File.Delete(bakPath);
                        }
                        File.Move(path, bakPath);
                    }
                    File.Move(tmpPath, path);

                    if (File.Exists(bakPath))
                    {
                        File.Delete(bakPath);
                    }

                    PdfClassDebugLog.Write("TAB_STATE_WRITE reason=" + reason + ", lines=" + kept.Length + ", path=" + path);
                    return true;
                }
                catch (Exception ex)
                {
                    PdfClassDebugLog.Write("TAB_STATE_WRITE failed. reason=" + reason + ", path=" + path, ex);
                    RestoreBackupIfNeeded(path);
                    try { File.Delete(tmpPath); } catch { }
                    return false;
                }
            }
        }

        /// <summary>
        /// 교체 도중에 끊겨 path 가 없고 path.bak 만 남았을 때에만 백업을 되돌립니다.
        /// path 가 있으면(빈 파일이어도) 그대로 둡니다.
        /// </summary>
        public static void RestoreBackupIfNeeded(string path)
        {
            string bakPath = path + ".bak";
            lock (Sync)
            {
                try
                {
                    if (!File.Exists(path) && File.Exists(bakPath))
                    {
                        File.Move(bakPath, path);
                        PdfClassDebugLog.Write("TAB_STATE_RESTORE backup restored. path=" + path);
                    }
                }
                catch (Exception ex)
                {
                    PdfClassDebugLog.Write("TAB_STATE_RESTORE failed. path=" + path, ex);
                }
            }
        }
    }
}
