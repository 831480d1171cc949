using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace renraNor
{
    /// <summary>
    /// 선생님 수업 자료 받기 창. Form1 을 숨긴 채 이 창만 보이므로, 이 창을 닫으면 프로그램이 끝난다.
    /// 받은 수업 자료가 있으면 프로그램을 새로 실행해 자료를 열게 한다.
    /// </summary>
    public class frmDown : Form
    {
        private readonly string _teacherId;

        public frmDown(string teacherId)
        {
            _teacherId = teacherId;

            Text = Program.programName;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(320, 130);
            Font = new Font("맑은 고딕", 10.0f);

            var teacherLabel = new Label
            {
                AutoSize = true,
                Location = new Point(20, 24),
                Text = "선생님 ID : " + (string.IsNullOrWhiteSpace(teacherId) ? "없음" : teacherId)
            };

            var downButton = new Button
            {
                Text = "받기",
                Size = new Size(100, 34),
                Location = new Point(ClientSize.Width - 120, ClientSize.Height - 54)
            };
            downButton.Click += DownButton_Click;

            Controls.Add(teacherLabel);
            Controls.Add(downButton);
            AcceptButton = downButton;

            // Form1 은 숨겨진 채 남아 있으므로 여기서 프로세스를 끝낸다.
            // Form1 의 FormClosing 종료 확인을 거치지 않도록 Application.Exit 대신 Environment.Exit 를 쓴다.
            FormClosed += (_, _) => Environment.Exit(0);
        }

        private void DownButton_Click(object sender, EventArgs e)
        {
            if (!HasLessonPackage())
            {
                MessageBox.Show(this, "받은 수업 자료가 없습니다.", Program.programName);
                return;
            }

            PdfClassDebugLog.Write("frmDown: lesson package found. Restarting. teacher=" + (_teacherId ?? "<none>"));
            try
            {
                // UseShellExecute=false 면 Mono 에서도 .exe 를 mono 로 실행한다.
                Process.Start(new ProcessStartInfo(Application.ExecutablePath)
                {
                    UseShellExecute = false,
                    WorkingDirectory = Application.StartupPath
                });
            }
            catch (Exception ex)
            {
                PdfClassDebugLog.Write("frmDown: restart failed.", ex);
                MessageBox.Show(this, Program.programName + " 프로그램을 다시 실행해 주세요.", Program.programName);
            }
            Environment.Exit(0);
        }

        // 받은 수업 꾸러미: cloudplatform\clf.zip 또는 branelix\lesson.zip
        private static bool HasLessonPackage()
        {
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return File.Exists(Path.Combine(profile, "cloudplatform", "clf.zip"))
                || File.Exists(Path.Combine(profile, "branelix", "lesson.zip"));
        }
    }
}
