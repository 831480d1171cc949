namespace renraNor
{
    partial class Form1
    {
        /// <summary>
        /// 필수 디자이너 변수입니다.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #region Windows Form 디자이너에서 생성한 코드

        /// <summary>
        /// 디자이너 지원에 필요한 메서드입니다.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.flowLayoutPanelTop = new System.Windows.Forms.FlowLayoutPanel();
            this.btnBasic = new System.Windows.Forms.Button();
            this.btnYouTube = new System.Windows.Forms.Button();
            this.btnGyojae = new System.Windows.Forms.Button();
            this.btnSW = new System.Windows.Forms.Button();
            this.btnGyosw = new System.Windows.Forms.Button();
            this.btnRestartProgram = new System.Windows.Forms.Button();
            this.btnSam = new System.Windows.Forms.Button();
            this.lblsam = new System.Windows.Forms.Label();
            this.btnSendBook = new System.Windows.Forms.Button();
            this.btnMinimize = new System.Windows.Forms.Button();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.splitContainer2 = new System.Windows.Forms.SplitContainer();
            this.webView21 = new Microsoft.Web.WebView2.WinForms.WebView2();
            this.webView22 = new Microsoft.Web.WebView2.WinForms.WebView2();
            this.panel2 = new System.Windows.Forms.Panel();
            this.sppython = new System.Windows.Forms.Label();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.panelweb = new System.Windows.Forms.Panel();
            this.tableLayoutPanel3 = new System.Windows.Forms.TableLayoutPanel();
            this.panel5 = new System.Windows.Forms.Panel();
            this.panel1 = new System.Windows.Forms.Panel();
            this.paneltoolstrip = new System.Windows.Forms.Panel();
            this.paneltabcontrol = new System.Windows.Forms.Panel();
            this.clipboardCheckTimer = new System.Windows.Forms.Timer(this.components);
            this.flowLayoutPanelTop.SuspendLayout();
            this.tabControl1.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.splitContainer2.Panel1.SuspendLayout();
            this.splitContainer2.Panel2.SuspendLayout();
            this.splitContainer2.SuspendLayout();
            this.panel2.SuspendLayout();
            this.tabPage2.SuspendLayout();
            this.panelweb.SuspendLayout();
            this.tableLayoutPanel3.SuspendLayout();
            this.SuspendLayout();
            //
            // flowLayoutPanelTop
            //
            this.flowLayoutPanelTop.AutoSize = true;
            this.flowLayoutPanelTop.Controls.Add(this.btnBasic);
            this.flowLayoutPanelTop.Controls.Add(this.btnYouTube);
            this.flowLayoutPanelTop.Controls.Add(this.btnGyojae);
            this.flowLayoutPanelTop.Controls.Add(this.btnSW);
            this.flowLayoutPanelTop.Controls.Add(this.btnGyosw);
            this.flowLayoutPanelTop.Controls.Add(this.btnRestartProgram);
            this.flowLayoutPanelTop.Controls.Add(this.btnSam);
            this.flowLayoutPanelTop.Controls.Add(this.lblsam);
            this.flowLayoutPanelTop.Controls.Add(this.btnSendBook);
            this.flowLayoutPanelTop.Controls.Add(this.btnMinimize);
            this.flowLayoutPanelTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.flowLayoutPanelTop.Name = "flowLayoutPanelTop";
            this.flowLayoutPanelTop.Padding = new System.Windows.Forms.Padding(3);
            //
            // btnBasic
            //
            this.btnBasic.AutoSize = true;
            this.btnBasic.Name = "btnBasic";
            this.btnBasic.Text = "기본화면";
            this.btnBasic.Visible = false;
            //
            // btnYouTube
            //
            this.btnYouTube.AutoSize = true;
            this.btnYouTube.Name = "btnYouTube";
            this.btnYouTube.Text = "수업화면";
            this.btnYouTube.Visible = false;
            //
            // btnGyojae
            //
            this.btnGyojae.AutoSize = true;
            this.btnGyojae.Name = "btnGyojae";
            this.btnGyojae.Text = "교재";
            this.btnGyojae.Visible = false;
            //
            // btnSW
            //
            this.btnSW.AutoSize = true;
            this.btnSW.Name = "btnSW";
            this.btnSW.Text = "SW";
            this.btnSW.Visible = false;
            //
            // btnGyosw
            //
            this.btnGyosw.AutoSize = true;
            this.btnGyosw.Name = "btnGyosw";
            this.btnGyosw.Text = "교재+SW";
            this.btnGyosw.Visible = false;
            //
            // btnRestartProgram
            //
            this.btnRestartProgram.AutoSize = true;
            this.btnRestartProgram.Name = "btnRestartProgram";
            this.btnRestartProgram.Text = "프로그램 다시실행";
            this.btnRestartProgram.Visible = false;
            this.btnRestartProgram.Click += async (s, e) => await this.SampleProgramExec(this.conExe);
            //
            // btnSam
            //
            this.btnSam.AutoSize = true;
            this.btnSam.Name = "btnSam";
            this.btnSam.Text = "예제파일열기";
            this.btnSam.Click += (s, e) => this.SampleProgramCall();
            //
            // lblsam
            //
            this.lblsam.AutoSize = true;
            this.lblsam.Margin = new System.Windows.Forms.Padding(3, 9, 3, 0);
            this.lblsam.Name = "lblsam";
            this.lblsam.Text = "실행중인 예제:";
            //
            // btnSendBook
            //
            this.btnSendBook.AutoSize = true;
            this.btnSendBook.Name = "btnSendBook";
            this.btnSendBook.Text = "제출한과제";
            this.btnSendBook.Visible = false;
            //
            // btnMinimize
            //
            this.btnMinimize.AutoSize = true;
            this.btnMinimize.Name = "btnMinimize";
            this.btnMinimize.Text = "최소화";
            this.btnMinimize.Click += new System.EventHandler(this.BtnMinimize_Click);
            //
            // tabControl1
            //
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Controls.Add(this.tabPage2);
            this.tabControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            //
            // tabPage1
            //
            this.tabPage1.Controls.Add(this.splitContainer1);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Text = "수업";
            this.tabPage1.UseVisualStyleBackColor = true;
            //
            // splitContainer1
            //
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Orientation = System.Windows.Forms.Orientation.Vertical;
            this.splitContainer1.Panel1.Controls.Add(this.splitContainer2);
            this.splitContainer1.Panel2.Controls.Add(this.panel2);
            this.splitContainer1.Size = new System.Drawing.Size(1264, 700);
            this.splitContainer1.SplitterDistance = 632;
            //
            // splitContainer2
            //
            this.splitContainer2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer2.Name = "splitContainer2";
            this.splitContainer2.Orientation = System.Windows.Forms.Orientation.Horizontal;
            this.splitContainer2.Panel1.Controls.Add(this.webView21);
            this.splitContainer2.Panel2.Controls.Add(this.webView22);
            this.splitContainer2.Size = new System.Drawing.Size(632, 700);
            this.splitContainer2.SplitterDistance = 210;
            //
            // webView21
            //
            this.webView21.DefaultBackgroundColor = System.Drawing.Color.White;
            this.webView21.Dock = System.Windows.Forms.DockStyle.Fill;
            this.webView21.Name = "webView21";
            this.webView21.ZoomFactor = 1D;
            //
            // webView22
            //
            this.webView22.DefaultBackgroundColor = System.Drawing.Color.White;
            this.webView22.Dock = System.Windows.Forms.DockStyle.Fill;
            this.webView22.Name = "webView22";
            this.webView22.ZoomFactor = 1D;
            //
            // panel2
            //
            this.panel2.Controls.Add(this.sppython);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel2.Name = "panel2";
            this.panel2.Resize += (s, e) => this.ResizeEmbeddedWindow();
            //
            // sppython
            //
            this.sppython.AutoSize = true;
            this.sppython.Name = "sppython";
            this.sppython.Text = "Python";
            this.sppython.Visible = false;
            //
            // tabPage2
            //
            this.tabPage2.Controls.Add(this.panelweb);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Text = "인터넷";
            this.tabPage2.UseVisualStyleBackColor = true;
            //
            // panelweb
            //
            this.panelweb.Controls.Add(this.tableLayoutPanel3);
            this.panelweb.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelweb.Name = "panelweb";
            //
            // tableLayoutPanel3
            //
            this.tableLayoutPanel3.ColumnCount = 1;
            this.tableLayoutPanel3.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel3.Controls.Add(this.panel5, 0, 0);
            this.tableLayoutPanel3.Controls.Add(this.panel1, 0, 1);
            this.tableLayoutPanel3.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel3.Name = "tableLayoutPanel3";
            this.tableLayoutPanel3.RowCount = 2;
            this.tableLayoutPanel3.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tableLayoutPanel3.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            //
            // panel5
            //
            this.panel5.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel5.Margin = new System.Windows.Forms.Padding(0);
            this.panel5.Name = "panel5";
            this.panel5.Size = new System.Drawing.Size(1256, 32);
            //
            // panel1
            //
            this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel1.Margin = new System.Windows.Forms.Padding(0);
            this.panel1.Name = "panel1";
            //
            // paneltoolstrip
            //
            this.paneltoolstrip.Name = "paneltoolstrip";
            //
            // paneltabcontrol
            //
            this.paneltabcontrol.Name = "paneltabcontrol";
            //
            // Form1
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1280, 760);
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.flowLayoutPanelTop);
            this.Icon = Properties.Resources.icon;
            this.Name = "Form1";
            this.Opacity = 0D;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "renraNor";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.FormClosed += (s, e) => this.DisposePdfClassIntegration();
            this.Load += new System.EventHandler(this.Form1_Load);
            this.flowLayoutPanelTop.ResumeLayout(false);
            this.flowLayoutPanelTop.PerformLayout();
            this.tabControl1.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.ResumeLayout(false);
            this.splitContainer2.Panel1.ResumeLayout(false);
            this.splitContainer2.Panel2.ResumeLayout(false);
            this.splitContainer2.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.tabPage2.ResumeLayout(false);
            this.panelweb.ResumeLayout(false);
            this.tableLayoutPanel3.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanelTop;
        private System.Windows.Forms.Button btnBasic;
        private System.Windows.Forms.Button btnYouTube;
        private System.Windows.Forms.Button btnGyojae;
        private System.Windows.Forms.Button btnSW;
        private System.Windows.Forms.Button btnGyosw;
        private System.Windows.Forms.Button btnRestartProgram;
        private System.Windows.Forms.Button btnSam;
        private System.Windows.Forms.Label lblsam;
        private System.Windows.Forms.Button btnSendBook;
        private System.Windows.Forms.Button btnMinimize;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.SplitContainer splitContainer2;
        private Microsoft.Web.WebView2.WinForms.WebView2 webView21;
        private Microsoft.Web.WebView2.WinForms.WebView2 webView22;
        private Microsoft.Web.WebView2.WinForms.WebView2 webView23;
        private Microsoft.Web.WebView2.WinForms.WebView2 webView2ToolHtml;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Label sppython;
        private System.Windows.Forms.TabPage tabPage2;
        private System.Windows.Forms.Panel panelweb;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel3;
        private System.Windows.Forms.Panel panel5;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Panel paneltoolstrip;
        private System.Windows.Forms.Panel paneltabcontrol;
        private System.Windows.Forms.Timer clipboardCheckTimer;
    }
}
