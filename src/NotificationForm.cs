using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace WinFormsApp17
{
    /// <summary>
    /// 잠깐 떠 있다 사라지는 알림 창. 테두리 없이 맨 위에 뜨고, 포커스를 빼앗지 않으며,
    /// 약 3초 뒤 스스로 닫힌다.
    /// </summary>
    public class NotificationForm : Form
    {
        private const int DisplayMilliseconds = 3000;
        private readonly System.Windows.Forms.Timer _closeTimer;

        private NotificationForm(string text)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Color.FromArgb(45, 45, 48);
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(16, 12, 16, 12);

            var label = new Label
            {
                AutoSize = true,
                // 긴 문구는 여러 줄로 접는다.
                MaximumSize = new Size(480, 0),
                Text = text ?? string.Empty,
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Font = new Font("맑은 고딕", 11.0f),
                Location = new Point(Padding.Left, Padding.Top)
            };
            Controls.Add(label);

            _closeTimer = new System.Windows.Forms.Timer { Interval = DisplayMilliseconds };
            _closeTimer.Tick += (_, _) => Close();
            Shown += (_, _) => _closeTimer.Start();
            FormClosed += (_, _) => _closeTimer.Dispose();
        }

        // 알림이 떠도 사용 중인 창의 포커스를 그대로 둔다.
        protected override bool ShowWithoutActivation => true;

        /// <summary>
        /// 소유 창의 위치(ownerLocation) 근처에 알림을 띄운다.
        /// </summary>
        public static void ShowNotification(string text, Point ownerLocation)
        {
            RunOnUiThread(() => ShowAt(text, new Point(ownerLocation.X + 40, ownerLocation.Y + 80)));
        }

        /// <summary>
        /// 마우스 커서 근처에 알림을 띄운다.
        /// </summary>
        public static void ShowNotificationFormAtMousePosition(string text)
        {
            RunOnUiThread(() =>
            {
                Point cursor = Cursor.Position;
                ShowAt(text, new Point(cursor.X + 12, cursor.Y + 12));
            });
        }

        private static void ShowAt(string text, Point location)
        {
            var form = new NotificationForm(text);
            // 크기를 먼저 구해 화면 작업 영역 밖으로 나가지 않게 맞춘다.
            Size size = form.PreferredSize;
            Rectangle area = Screen.FromPoint(location).WorkingArea;
            int x = Math.Max(area.Left, Math.Min(location.X, area.Right - size.Width));
            int y = Math.Max(area.Top, Math.Min(location.Y, area.Bottom - size.Height));
            form.Location = new Point(x, y);
            form.Show();
        }

        // 백그라운드 스레드에서 불려도 열린 창의 UI 스레드에서 만들도록 넘긴다.
        private static void RunOnUiThread(Action action)
        {
            Form uiForm = Application.OpenForms.Cast<Form>()
                .FirstOrDefault(f => !f.IsDisposed && f.IsHandleCreated);
            if (uiForm != null && uiForm.InvokeRequired)
            {
                uiForm.BeginInvoke(action);
            }
            else
            {
                action();
            }
        }
    }
}
