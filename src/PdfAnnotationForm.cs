/*
 * Shows a PDF page by page as editable images: Pdfium renders each page to a bitmap, and each
 * bitmap becomes an annotation canvas stacked in a vertical scrolling panel. The toolbar changes
 * the tool, color and pen width. Each change is stored on the form and pushed to every loaded
 * canvas, so pages loaded later start with the same settings. Saving builds a new PDF with
 * PdfSharpCore: each canvas is flattened to a PNG and stretched over a page of the source page's
 * point size. Submitting writes the same file and passes its path to a caller-supplied handler.
 * Pages load only once the form is shown, and canvases and their page images are disposed when it
 * closes. The file also holds a small result type and a progress dialog whose closing can be
 * awaited.
 */
using PdfiumViewer;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace renraNor
{
    /// <summary>
    /// Owns the per-page canvases and their page bitmaps from loading until FormClosed, and is the
    /// only place that writes the annotated output file.
    /// </summary>
    internal sealed class PdfAnnotationForm : Form
    {
        private readonly FlowLayoutPanel _pagesPanel = new FlowLayoutPanel();
        /// <summary>
        /// Holds one canvas per loaded page, in page order; saving walks this list, so output page
        /// order follows it, and an empty list makes save and submit do nothing.
        /// </summary>
        private readonly List<PdfAnnotationCanvas> _canvases = new List<PdfAnnotationCanvas>();
        private readonly string _pdfPath;
        private readonly string _studentName;
        private readonly string _outputDir;
        /// <summary>
        /// Filled by MakeToolButton and read by UpdateToolHighlight; only buttons registered here
        /// get the active-tool styling.
        /// </summary>
        private readonly Dictionary<PdfAnnotationTool, ToolStripButton> _toolButtons = new Dictionary<PdfAnnotationTool, ToolStripButton>();
        /// <summary>
        /// Optional; when null, the submit button only shows a warning.
        /// </summary>
        private readonly Action<string> _submitHandler;

        private Label _modeLabel;
        /// <summary>
        /// Starts at the enum's default value and is the source for the settings of each new canvas
        /// in LoadPdfPages.
        /// </summary>
        private PdfAnnotationTool _currentTool;
        private Color _currentColor = Color.Red;
        private NumericUpDown _widthInput;
        private Label _statusLabel;
        /// <summary>
        /// Set by a successful save and by ForceCloseFromClassEnd so that FormClosing skips the
        /// unsaved-changes prompt.
        /// </summary>
        private bool _closeWithoutUnsavedPrompt;

        public PdfAnnotationForm(string pdfPath, string studentName, string outputDir, Action<string> submitHandler = null)
        {
            _pdfPath = pdfPath;
            // A blank name falls back to the Windows user name; any other name has characters
            // invalid in file names replaced.
            _studentName = string.IsNullOrWhiteSpace(studentName) ? Environment.UserName : SanitizeFileName(studentName);
            _outputDir = outputDir;
            _submitHandler = submitHandler;

            Text = "PDF 편집";
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized;
            Font = new Font("맑은 고딕", 10.0f);
            BackColor = Color.FromArgb(245, 247, 250);

            BuildUi();
            // Loading waits until the window is shown so the status label is visible while
            // DoEvents repaints it after each page.
            Shown += (_, _) => LoadPdfPages();
            FormClosing += PdfAnnotationForm_FormClosing;
            // Page bitmaps are released here rather than in FormClosing, so a close cancelled at
            // the prompt keeps them.
            FormClosed += (_, _) => DisposeCanvases();
        }

        private void BuildUi()
        {
            var toolbar = new ToolStrip
            {
                GripStyle = ToolStripGripStyle.Hidden,
                ImageScalingSize = new Size(20, 20),
                BackColor = Color.White,
                Padding = new Padding(8, 5, 8, 5),
                Renderer = new ActiveToolStripRenderer()
            };

            toolbar.Items.Add(MakeToolButton("펜", PdfAnnotationTool.Pen));
            toolbar.Items.Add(MakeToolButton("체크", PdfAnnotationTool.Check));
            toolbar.Items.Add(MakeToolButton("글자", PdfAnnotationTool.Text));
            toolbar.Items.Add(MakeToolButton("지우개", PdfAnnotationTool.Eraser));
            toolbar.Items.Add(new ToolStripSeparator());
            toolbar.Items.Add(MakeButton("색", PickColor));
            toolbar.Items.Add(new ToolStripLabel("굵기"));
            // Limited to 1–30 with a default of 3; every change is pushed to all loaded canvases.
            _widthInput = new NumericUpDown { Minimum = 1, Maximum = 30, Value = 3, Width = 55 };
            _widthInput.ValueChanged += (_, _) => ApplyPenWidth();
            toolbar.Items.Add(new ToolStripControlHost(_widthInput));
            toolbar.Items.Add(new ToolStripSeparator());
            toolbar.Items.Add(MakeButton("전체지우기", ClearAll));
            toolbar.Items.Add(MakeButton("저장", SaveAnnotatedPdf));
            toolbar.Items.Add(MakeButton("제출", SubmitAnnotatedPdf));
            toolbar.Items.Add(new ToolStripSeparator());
            _modeLabel = new Label
            {
                AutoSize = true,
                Text = "펜 모드",
                ForeColor = Color.White,
                BackColor = Color.FromArgb(220, 53, 69),
                Font = new Font("맑은 고딕", 10.0f, FontStyle.Bold),
                Padding = new Padding(14, 6, 14, 6),
                Margin = new Padding(8, 0, 8, 0)
            };
            toolbar.Items.Add(new ToolStripControlHost(_modeLabel));

            _statusLabel = new Label
            {
                AutoSize = true,
                Text = "PDF 준비중...",
                ForeColor = Color.DimGray,
                Padding = new Padding(8, 6, 8, 0)
            };
            toolbar.Items.Add(new ToolStripControlHost(_statusLabel));

            _pagesPanel.Dock = DockStyle.Fill;
            _pagesPanel.AutoScroll = true;
            _pagesPanel.WrapContents = false;
            _pagesPanel.FlowDirection = FlowDirection.TopDown;
            _pagesPanel.Padding = new Padding(24);
            _pagesPanel.BackColor = Color.FromArgb(230, 233, 238);

            // WinForms docks the last-added control first, so the toolbar added after the panel
            // takes the top edge and the Fill panel gets the rest.
            Controls.Add(_pagesPanel);
            Controls.Add(toolbar);
            toolbar.Dock = DockStyle.Top;
            // No canvases exist yet; this only styles the buttons and mode label to match the
            // starting tool.
            UpdateToolHighlight();
        }

        /// <summary>
        /// Each tool button gets its own Font instance, because UpdateToolHighlight disposes a
        /// button's old font whenever it restyles it.
        /// </summary>
        private ToolStripButton MakeToolButton(string text, PdfAnnotationTool tool)
        {
            var button = MakeButton(text, () => SetTool(tool));
            button.Font = new Font("맑은 고딕", 10.0f, FontStyle.Bold);
            button.Margin = new Padding(3, 0, 3, 0);
            _toolButtons[tool] = button;
            return button;
        }

        /// <summary>
        /// Uses a fixed 92×34 size with text only; a click runs the given action.
        /// </summary>
        private ToolStripButton MakeButton(string text, Action action)
        {
            var button = new ToolStripButton(text)
            {
                AutoSize = false,
                Width = 92,
                Height = 34,
                DisplayStyle = ToolStripItemDisplayStyle.Text
            };
            button.Click += (_, _) => action();
            return button;
        }

        /// <summary>
        /// Restyles every registered tool button so only the one matching _currentTool is checked,
        /// red and prefixed with a dot. ActiveToolStripRenderer paints the background of checked
        /// buttons.
        /// </summary>
        private void UpdateToolHighlight()
        {
            foreach (var pair in _toolButtons)
            {
                bool active = pair.Key == _currentTool;
                ToolStripButton button = pair.Value;
                button.Checked = active;
                button.BackColor = active ? Color.FromArgb(220, 53, 69) : Color.White;
                button.ForeColor = active ? Color.White : Color.Black;
                // Each tool button has its own font from MakeToolButton; the replaced one is disposed.
                Font replaced = button.Font;
                button.Font = new Font("맑은 고딕", active ? 11.0f : 10.0f, active ? FontStyle.Bold : FontStyle.Regular);
                replaced.Dispose();
                button.Text = active ? "● " + GetToolName(pair.Key) : GetToolName(pair.Key);
                button.ToolTipText = active ? GetToolName(pair.Key) + " 사용 중" : GetToolName(pair.Key) + " 선택";
            }

            // Guards calls made before the label exists.
            if (_modeLabel is not null)
            {
                _modeLabel.Text = GetToolName(_currentTool) + " 모드";
                _modeLabel.BackColor = _currentTool switch
                {
                    PdfAnnotationTool.Pen => Color.FromArgb(220, 53, 69),
                    PdfAnnotationTool.Check => Color.FromArgb(25, 135, 84),
                    PdfAnnotationTool.Text => Color.FromArgb(13, 110, 253),
                    PdfAnnotationTool.Eraser => Color.FromArgb(108, 117, 125),
                    _ => Color.FromArgb(220, 53, 69)
                };
                _modeLabel.ForeColor = Color.White;
            }
        }

        /// <summary>
        /// Unknown tool values fall back to the pen label, matching the fallback colour of the mode
        /// label.
        /// </summary>
        private static string GetToolName(PdfAnnotationTool tool) => tool switch
        {
            PdfAnnotationTool.Pen => "펜",
            PdfAnnotationTool.Check => "체크",
            PdfAnnotationTool.Text => "글자",
            PdfAnnotationTool.Eraser => "지우개",
            _ => "펜"
        };

        /// <summary>
        /// Runs once from Shown. Any failure, including a missing pdfium.dll or a 32-bit process,
        /// shows an error and closes the form. Canvases already added stay in place until
        /// FormClosed disposes them.
        /// </summary>
        private void LoadPdfPages()
        {
            try
            {
                if (!File.Exists(_pdfPath))
                {
                    MessageBox.Show(this, "PDF 파일을 찾을 수 없습니다.\n" + _pdfPath, "PDF 편집", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    Close();
                    return;
                }

                EnsurePdfiumNativeLoaded();
                using var doc = PdfiumViewer.PdfDocument.Load(_pdfPath);
                int pageCount = doc.PageCount;
                _statusLabel.Text = "PDF 불러오는 중 0/" + pageCount;
                // Lets the status text repaint before the first, possibly slow, render.
                Application.DoEvents();

                for (int i = 0; i < pageCount; i++)
                {
                    // A close let through by DoEvents has disposed the canvases; no more pages.
                    if (IsDisposed) return;
                    var size = doc.PageSizes[i];
                    // Scales page points by 1.6 and clamps the width to 720–1300 px. An A4 page
                    // (595×842 pt) gives 952 px wide and 952×842/595 ≈ 1347 px high. A 300-pt-wide
                    // page is raised to 720 px. The height is forced to at least 900 px even when
                    // that changes the page's aspect ratio, and Math.Max(1, width) avoids dividing
                    // by zero.
                    int width = Math.Max(720, Math.Min(1300, (int)Math.Round(size.Width * 1.6f)));
                    int height = Math.Max(900, (int)Math.Round(width * size.Height / Math.Max(1.0f, size.Width)));
                    using var rendered = doc.Render(i, width, height, 96, 96, PdfRenderFlags.Annotations | PdfRenderFlags.LcdText);
                    // Copies the render onto a white, premultiplied 32-bit bitmap so transparent
                    // areas become white. The canvas keeps this bitmap, and DisposeCanvases frees
                    // it.
                    var pageImage = new Bitmap(rendered.Width, rendered.Height, PixelFormat.Format32bppPArgb);
                    using (Graphics g = Graphics.FromImage(pageImage))
                    {
                        g.Clear(Color.White);
                        g.DrawImage(rendered, 0, 0, rendered.Width, rendered.Height);
                    }

                    // The page's point size travels with the canvas so CreateAnnotatedPdfFile can
                    // rebuild a page of the same dimensions.
                    var canvas = new PdfAnnotationCanvas(pageImage, size.Width, size.Height);
                    canvas.SetTool(_currentTool);
                    canvas.SetColor(_currentColor);
                    canvas.SetPenWidth((float)(_widthInput?.Value ?? 3));

                    // The extra 28×52 px leave room for the 30-px page label plus the canvas
                    // offset of 12,38 below it.
                    var container = new Panel
                    {
                        Width = pageImage.Width + 28,
                        Height = pageImage.Height + 52,
                        Margin = new Padding(0, 0, 0, 24),
                        BackColor = Color.White,
                        BorderStyle = BorderStyle.FixedSingle
                    };

                    var pageLabel = new Label
                    {
                        Text = (i + 1) + "쪽",
                        Dock = DockStyle.Top,
                        Height = 30,
                        TextAlign = ContentAlignment.MiddleLeft,
                        Padding = new Padding(12, 0, 0, 0),
                        BackColor = Color.FromArgb(248, 248, 248)
                    };

                    canvas.Location = new Point(12, 38);
                    container.Controls.Add(canvas);
                    container.Controls.Add(pageLabel);
                    _pagesPanel.Controls.Add(container);
                    _canvases.Add(canvas);

                    _statusLabel.Text = "PDF 불러오는 중 " + (i + 1) + "/" + pageCount;
                    Application.DoEvents();
                }

                // Replaces the loading text with the current tool's hint and re-applies the tool
                // to every canvas.
                SetTool(_currentTool);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "PDF 편집창을 열지 못했습니다.\n" + ex.Message, "PDF 편집", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }

        /// <summary>
        /// Accepts only x64 processes and loads the first pdfium.dll found among three build-output
        /// locations. This puts the library in the process before PdfiumViewer first calls it. If
        /// none exists, it throws.
        /// </summary>
        private static void EnsurePdfiumNativeLoaded()
        {
            if (RuntimeInformation.ProcessArchitecture != Architecture.X64)
            {
                throw new InvalidOperationException("PDF 편집기는 64비트로 실행되어야 합니다. renraNor 프로젝트를 x64로 빌드해 주세요.");
            }

            string baseDir = AppContext.BaseDirectory;
            string[] candidates =
            {
                Path.Combine(baseDir, "pdfium.dll"),
                Path.Combine(baseDir, "x64", "pdfium.dll"),
                Path.Combine(baseDir, "runtimes", "win-x64", "native", "pdfium.dll"),
            };

            foreach (string candidate in candidates)
            {
                if (File.Exists(candidate))
                {
                    NativeLibrary.Load(candidate);
                    return;
                }
            }

            throw new FileNotFoundException(
                "PDF 편집에 필요한 pdfium.dll을 찾을 수 없습니다. Visual Studio에서 NuGet 복원 후 x64로 다시 빌드해 주세요. 빌드 출력 폴더에 pdfium.dll이 함께 있어야 합니다.",
                Path.Combine(baseDir, "pdfium.dll"));
        }

        /// <summary>
        /// Stores the tool for canvases created later, pushes it to existing ones, then refreshes
        /// the highlight and status hint.
        /// </summary>
        private void SetTool(PdfAnnotationTool tool)
        {
            _currentTool = tool;
            foreach (PdfAnnotationCanvas canvas in _canvases)
            {
                canvas.SetTool(tool);
            }

            UpdateToolHighlight();
            if (_statusLabel is not null)
            {
                _statusLabel.Text = tool switch
                {
                    PdfAnnotationTool.Pen => "펜 모드: 화면에 바로 필기할 수 있습니다.",
                    PdfAnnotationTool.Check => "체크 모드: 원하는 위치를 클릭하세요.",
                    PdfAnnotationTool.Text => "글자 모드: 위치를 클릭한 뒤 글자를 입력하세요.",
                    PdfAnnotationTool.Eraser => "지우개 모드: 지울 부분을 클릭하거나 드래그하세요.",
                    _ => ""
                };
            }
        }

        /// <summary>
        /// Cancelling the dialog leaves the colour unchanged; OK applies the new colour to every
        /// loaded canvas.
        /// </summary>
        private void PickColor()
        {
            using var dialog = new ColorDialog { Color = _currentColor, FullOpen = true };
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                _currentColor = dialog.Color;
                foreach (PdfAnnotationCanvas canvas in _canvases)
                {
                    canvas.SetColor(_currentColor);
                }
            }
        }

        private void ApplyPenWidth()
        {
            // Falls back to 3 when the input has not been created.
            float width = (float)(_widthInput?.Value ?? 3);
            foreach (PdfAnnotationCanvas canvas in _canvases)
            {
                canvas.SetPenWidth(width);
            }
        }

        /// <summary>
        /// Asks first; only Yes clears, and it clears every page.
        /// </summary>
        private void ClearAll()
        {
            if (MessageBox.Show(this, "작성한 내용을 모두 지울까요?", "PDF 편집", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            foreach (PdfAnnotationCanvas canvas in _canvases)
            {
                canvas.ClearAnnotations();
            }
        }

        /// <summary>
        /// Returns without a message when no pages loaded. After a successful save it closes the
        /// form without the unsaved prompt. On a failed write, CreateAnnotatedPdfFile has already
        /// shown the error and the form stays open.
        /// </summary>
        private void SaveAnnotatedPdf()
        {
            if (_canvases.Count == 0)
            {
                return;
            }

            DialogResult result = MessageBox.Show(
                this,
                "편집한 PDF를 보낼파일에 저장할까요?\n\n저장 위치: " + _outputDir,
                "PDF 저장",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (result != DialogResult.Yes)
            {
                return;
            }

            string outputPath = CreateAnnotatedPdfFile();
            if (string.IsNullOrWhiteSpace(outputPath))
            {
                return;
            }

            _statusLabel.Text = "저장됨: " + outputPath;
            MessageBox.Show(
                this,
                "PDF 작성본을 보낼파일에 저장했습니다.\n" + outputPath,
                "PDF 편집",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);

            try
            {
                // The /select switch opens Explorer with the new file highlighted.
                Process.Start("explorer.exe", "/select,\"" + outputPath + "\"");
            }
            catch
            {
                // 저장 경로 안내가 실패해도 저장 성공 상태는 유지합니다.
            }

            _closeWithoutUnsavedPrompt = true;
            Close();
        }

        /// <summary>
        /// Unlike save, this keeps the form open. A failed write shows two messages: the save
        /// error, then this warning. Exceptions from the handler are caught and shown, not
        /// rethrown.
        /// </summary>
        private void SubmitAnnotatedPdf()
        {
            if (_canvases.Count == 0)
            {
                return;
            }

            if (_submitHandler is null)
            {
                MessageBox.Show(this, "학생 제출 연결을 사용할 수 없습니다.", "PDF 제출", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            DialogResult result = MessageBox.Show(
                this,
                "작성한 PDF를 저장한 뒤 선생님께 제출할까요?",
                "PDF 제출",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (result != DialogResult.Yes)
            {
                return;
            }

            string outputPath = CreateAnnotatedPdfFile();
            if (string.IsNullOrWhiteSpace(outputPath))
            {
                MessageBox.Show(this, "PDF 작성본을 저장하지 못했습니다.", "PDF 제출", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                _statusLabel.Text = "전송창 여는 중: " + Path.GetFileName(outputPath);
                _submitHandler(outputPath);
                _statusLabel.Text = "전송창 열림: " + Path.GetFileName(outputPath);
            }
            catch (Exception ex)
            {
                _statusLabel.Text = "제출 실패: " + Path.GetFileName(outputPath);
                MessageBox.Show(
                    this,
                    "PDF 제출 전송창을 열 수 없습니다.\n" + ex.Message,
                    "PDF 제출",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Produces a PDF made only of page images. Each canvas's merged bitmap is encoded as PNG
        /// and stretched across a new page of the source page's point size, so the original text
        /// and vectors survive only as pixels. It returns the path, or null after showing an error.
        /// </summary>
        private string CreateAnnotatedPdfFile()
        {
            try
            {
                Directory.CreateDirectory(_outputDir);
                string originalName = Path.GetFileNameWithoutExtension(_pdfPath);
                // The millisecond timestamp keeps repeated saves of the same source from
                // overwriting each other.
                string outputPath = Path.Combine(_outputDir, SanitizeFileName(originalName) + "_작성본_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".pdf");
                using (var output = new PdfSharpCore.Pdf.PdfDocument())
                {
                    foreach (PdfAnnotationCanvas canvas in _canvases)
                    {
                        using Bitmap merged = canvas.CreateMergedBitmap();
                        using var ms = new MemoryStream();
                        merged.Save(ms, ImageFormat.Png);
                        ms.Position = 0;

                        PdfPage newPage = output.AddPage();
                        newPage.Width = XUnit.FromPoint(canvas.PagePointWidth);
                        newPage.Height = XUnit.FromPoint(canvas.PagePointHeight);
                        using XGraphics xg = XGraphics.FromPdfPage(newPage);

                        // The byte array lets the factory lambda hand XImage a fresh stream each
                        // time it reads the image.
                        byte[] bytes = ms.ToArray();
                        using XImage image = XImage.FromStream(() => new MemoryStream(bytes));
                        xg.DrawImage(image, 0, 0, newPage.Width, newPage.Height);
                    }

                    output.Save(outputPath);
                    return outputPath;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "PDF 저장에 실패했습니다.\n" + ex.Message, "PDF 편집", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
        }

        /// <summary>
        /// May be called from any thread. Off the UI thread it re-posts itself with BeginInvoke and
        /// returns. The flag is set first so the closing handler does not prompt. If Close or
        /// BeginInvoke throws, the form is disposed instead, and errors there are ignored.
        /// </summary>
        public void ForceCloseFromClassEnd()
        {
            try
            {
                _closeWithoutUnsavedPrompt = true;
                if (InvokeRequired)
                {
                    BeginInvoke(new Action(ForceCloseFromClassEnd));
                    return;
                }

                Close();
            }
            catch
            {
                try
                {
                    Dispose();
                }
                catch
                {
                    // 수업종료 정리 중 닫기 실패는 무시합니다.
                }
            }
        }

        /// <summary>
        /// Prompts only when no bypass flag is set and some canvas still has annotations; answering
        /// No cancels the close. Submitting does not set the flag, so closing after a submit still
        /// prompts.
        /// </summary>
        private void PdfAnnotationForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (_closeWithoutUnsavedPrompt)
            {
                return;
            }

            if (!HasUnsavedAnnotations())
            {
                return;
            }

            DialogResult result = MessageBox.Show(
                this,
                "저장하지 않고 닫으면 편집한 내용이 모두 사라집니다.\n\nPDF 편집창을 닫을까요?",
                "PDF 편집 닫기",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);

            if (result != DialogResult.Yes)
            {
                e.Cancel = true;
            }
        }

        private bool HasUnsavedAnnotations()
        {
            return _canvases.Any(c => c.HasAnnotations);
        }

        /// <summary>
        /// Disposes each page bitmap, then its canvas, each in its own try so one failure does not
        /// skip the rest. The list is then emptied.
        /// </summary>
        private void DisposeCanvases()
        {
            foreach (PdfAnnotationCanvas canvas in _canvases)
            {
                try { canvas.PageImage.Dispose(); } catch { }
                try { canvas.Dispose(); } catch { }
            }
            _canvases.Clear();
        }

        /// <summary>
        /// Replaces each character invalid in file names with '_', so "a:b" becomes "a_b". A blank
        /// result becomes "PDF".
        /// </summary>
        private static string SanitizeFileName(string value)
        {
            string result = value;
            foreach (char ch in Path.GetInvalidFileNameChars())
            {
                result = result.Replace(ch, '_');
            }
            return string.IsNullOrWhiteSpace(result) ? "PDF" : result;
        }

        /// <summary>
        /// Paints checked buttons with their own BackColor (red if unset) and a dark red 2-px
        /// border. It shrinks the rectangle by one pixel so the border stays inside the item; other
        /// buttons use the default look.
        /// </summary>
        private sealed class ActiveToolStripRenderer : ToolStripProfessionalRenderer
        {
            protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e)
            {
                if (e.Item is ToolStripButton button && button.Checked)
                {
                    var bounds = new Rectangle(Point.Empty, e.Item.Size);
                    using Brush brush = new SolidBrush(button.BackColor == Color.Empty ? Color.FromArgb(220, 53, 69) : button.BackColor);
                    using Pen pen = new Pen(Color.FromArgb(120, 0, 0), 2.0f);
                    e.Graphics.FillRectangle(brush, bounds);
                    bounds.Width -= 1;
                    bounds.Height -= 1;
                    e.Graphics.DrawRectangle(pen, bounds);
                    return;
                }

                base.OnRenderButtonBackground(e);
            }
        }
    }

    /// <summary>
    /// Pairs a success flag with a message; a null message is stored as an empty string.
    /// </summary>
    internal sealed class PdfSubmitResult
    {
        public bool Success { get; }
        public string Message { get; }

        public PdfSubmitResult(bool success, string message)
        {
            Success = success;
            Message = message ?? string.Empty;
        }
    }

    /// <summary>
    /// A fixed-size dialog driven by its caller: SetStatus is called as work proceeds, then
    /// SetCompleted or SetFailed enables the close button. WaitForUserCloseAsync completes once the
    /// dialog is closed.
    /// </summary>
    internal sealed class PdfSubmitProgressForm : Form
    {
        private readonly Label _titleLabel;
        private readonly Label _statusLabel;
        private readonly ProgressBar _progressBar;
        private readonly Button _closeButton;
        /// <summary>
        /// RunContinuationsAsynchronously keeps awaiting code from running inline inside the
        /// FormClosed handler that completes this task.
        /// </summary>
        private readonly System.Threading.Tasks.TaskCompletionSource<bool> _closeCompletion = new System.Threading.Tasks.TaskCompletionSource<bool>(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);

        public PdfSubmitProgressForm()
        {
            Text = "PDF 제출";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(470, 190);
            Font = new Font("맑은 고딕", 10.0f);

            _titleLabel = new Label
            {
                AutoSize = false,
                Text = "작성한 PDF 제출",
                Font = new Font(Font, FontStyle.Bold),
                Location = new Point(24, 20),
                Size = new Size(420, 28)
            };

            _statusLabel = new Label
            {
                AutoSize = false,
                Text = "준비 중...",
                Location = new Point(24, 55),
                Size = new Size(420, 46)
            };

            _progressBar = new ProgressBar
            {
                Location = new Point(24, 108),
                Size = new Size(420, 22),
                Minimum = 0,
                Maximum = 100,
                Value = 0,
                Style = ProgressBarStyle.Continuous
            };

            // Stays disabled until SetCompleted or SetFailed, so the user cannot dismiss the
            // dialog mid-progress with this button.
            _closeButton = new Button
            {
                Text = "닫기",
                Size = new Size(90, 32),
                Location = new Point(354, 145),
                Enabled = false
            };
            _closeButton.Click += (_, _) => Close();
            // TrySetResult tolerates the event firing more than once.
            FormClosed += (_, _) => _closeCompletion.TrySetResult(true);

            Controls.Add(_titleLabel);
            Controls.Add(_statusLabel);
            Controls.Add(_progressBar);
            Controls.Add(_closeButton);
        }

        /// <summary>
        /// Clamps the percentage, so 150 shows as 100 and -5 as 0. It then repaints and pumps
        /// messages so the change is visible while the caller keeps the UI thread busy.
        /// </summary>
        public void SetStatus(string message, int percent)
        {
            _statusLabel.Text = message ?? string.Empty;
            _progressBar.Value = Math.Max(0, Math.Min(100, percent));
            Refresh();
            Application.DoEvents();
        }

        /// <summary>
        /// A null or blank message falls back to the default success text.
        /// </summary>
        public void SetCompleted(string title, string message)
        {
            _titleLabel.Text = title;
            _statusLabel.Text = string.IsNullOrWhiteSpace(message) ? "작성한 PDF가 선생님에게 제출되었습니다." : message;
            _progressBar.Value = 100;
            _closeButton.Enabled = true;
            _closeButton.Focus();
            Refresh();
        }

        /// <summary>
        /// Returns an already completed task when the dialog was never shown or is already gone, so
        /// awaiting it cannot hang.
        /// </summary>
        public System.Threading.Tasks.Task WaitForUserCloseAsync()
        {
            if (IsDisposed || !Visible)
            {
                return System.Threading.Tasks.Task.CompletedTask;
            }

            return _closeCompletion.Task;
        }

        /// <summary>
        /// Only a null message falls back to the default text; an empty one is shown as is. The bar
        /// resets to 0.
        /// </summary>
        public void SetFailed(string message)
        {
            _titleLabel.Text = "제출 실패";
            _statusLabel.Text = message ?? "PDF 제출에 실패했습니다.";
            _progressBar.Value = 0;
            _closeButton.Enabled = true;
            _closeButton.Focus();
            Refresh();
        }
    }
}
