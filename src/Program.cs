using System;
using System.IO;
using System.Windows.Forms;

namespace renraNor
{
    internal static class Program
    {
        // 안내 문구, 창 제목, 바탕화면 예제파일 폴더 이름에 쓰인다.
        public static string programName = "renraNor";
        // 2 이면 탭 아이콘으로 linkable 을 쓴다.
        public static int programNameSelect = 0;
        // 실행 중인 프로그램의 폴더 (serveraddr.bin 을 찾는 두 번째 위치)
        public static string programPathStudent = Path.GetDirectoryName(Application.ExecutablePath);

        /// <summary>
        /// 해당 애플리케이션의 주 진입점입니다.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
