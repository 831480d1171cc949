using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace renraNor
{
    /// <summary>
    /// 과제 진행 정보를 cloudplatform.xml(루트 &lt;Books&gt;)에 기록한다.
    /// 파일이 없거나 읽기/쓰기에 실패하면 로그만 남기고 넘어간다.
    /// </summary>
    internal class xmlWrite
    {
        private static string XmlPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "cloudplatform", "cloudplatform.xml");

        /// <summary>
        /// 제출한 과제 수(a1 요소 개수)를 Form1.frm_a1_count 에 넣는다.
        /// </summary>
        public void a1_count()
        {
            try
            {
                Form1.frm_a1_count = File.Exists(XmlPath)
                    ? XDocument.Load(XmlPath).Root?.Elements("a1").Count() ?? 0
                    : 0;
            }
            catch (Exception ex)
            {
                PdfClassDebugLog.Write("xmlWrite.a1_count failed.", ex);
            }
        }

        /// <summary>
        /// 이어 할 수업 표시(b1)를 비운다.
        /// </summary>
        public void xmlb1_nullEdit()
        {
            SetValues(("b1", ""));
        }

        /// <summary>
        /// 이어 할 수업이 있다고 표시(b1 = 1)한다.
        /// </summary>
        public void xmlb1_1Edit()
        {
            SetValues(("b1", "1"));
        }

        /// <summary>
        /// 이전 교재를 버리므로 교재파일 값을 비운다.
        /// </summary>
        public void xmlBookEdit()
        {
            SetValues(("교재파일", ""));
        }

        /// <summary>
        /// 과제 이름과 과제 파일을 기록한다. 빈 문자열이면 지운 것과 같다.
        /// </summary>
        public void xmlHomework(string homeworkName, string homeworkFile)
        {
            SetValues(("과제명", homeworkName ?? ""), ("과제파일", homeworkFile ?? ""));
        }

        // 루트 바로 아래 요소 값을 바꾸고(없으면 만든다) 저장한다.
        private static void SetValues(params (string Name, string Value)[] values)
        {
            try
            {
                if (!File.Exists(XmlPath))
                {
                    return;
                }

                XDocument doc = XDocument.Load(XmlPath);
                if (doc.Root == null)
                {
                    return;
                }

                foreach (var (name, value) in values)
                {
                    doc.Root.SetElementValue(name, value);
                }
                doc.Save(XmlPath);
            }
            catch (Exception ex)
            {
                PdfClassDebugLog.Write("xmlWrite failed. elements=" + string.Join(",", values.Select(v => v.Name)), ex);
            }
        }
    }
}
