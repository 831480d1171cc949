/*
 * Drives the PDF annotation editor through reflection on the UI thread. Tests open it from Form1's
 * book panel or by constructing the editor type on a generated PDF, then drag on its page
 * canvases, click toolbar items and answer each message box an action raises. Clicks are posted
 * with BeginInvoke so a modal box can open without blocking the test thread; Answer then finds the
 * box in Application.OpenForms, reads its text and sets its DialogResult. Each test starts from a
 * reset test home, and boxes or editors left open are closed first. In a non-x64 process the
 * helpers check the editor's 64-bit refusal instead and return null, so the test ends early.
 */
using System.Collections;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using PdfSharpCore.Drawing;
using Xunit;

namespace renraNor.Tests
{
    public class PdfEditorTests
    {
        /// <summary>
        /// Decides whether the editor is expected to open at all; otherwise OpenFromBookPanel and
        /// OpenEditor expect the 64-bit refusal box.
        /// </summary>
        private static readonly bool X64 = RuntimeInformation.ProcessArchitecture == Architecture.X64;
        /// <summary>
        /// The editor is reached only by reflection, so its type is looked up by name in Form1's
        /// assembly; GetType returns null if that name is absent.
        /// </summary>
        private static readonly Type EditorType = typeof(Form1).Assembly.GetType("renraNor.PdfAnnotationForm");

        /// <summary>
        /// Saved and submitted PDFs are expected in this folder under the test profile; Fresh
        /// deletes it before each editor test.
        /// </summary>
        private static string SendDir => Path.Combine(TestHome.Profile, "AI 클래스 공유폴더", "보낼파일");

        [Fact]
        public void BookPanelEditorDrawsSavesAndReadsBack()
        {
            // WithLesson supplies a running Form1 whose lesson book is a generated two-page PDF
            // (portrait A4, then landscape A4).
            WithLesson(run =>
            {
                // The toolbar pointed at another book opens that one.
                Action<string> book = name => Ui.Run(() => { Priv.Set(run.Form, "conPdf", name); Priv.Call(run.Form, "EnsureBookPdfEditButton"); });
                // A second copy of the book lets the toolbar point at another file name, so the
                // test can check that the prompt names that file.
                File.Copy(Path.Combine(TestHome.Cloud, "book.pdf"), Path.Combine(TestHome.Cloud, "other.pdf"));
                book("other.pdf");
                Post(run.Form, BookButton(run).PerformClick);
                // The prompt is the question followed directly by the file name; No declines, so
                // no editor opens for other.pdf.
                Assert.Equal("PDF 편집창을 열까요?other.pdf", Answer(DialogResult.No));
                // Pointing conPdf back at book.pdf makes the next button click open the original
                // book.
                book("book.pdf");

                Form editor = OpenFromBookPanel(run);
                if (editor == null) return;
                List<Control> pages = Canvases(editor, 2);
                // A 595x842 pt page gets a 952x1347 canvas (1.6 px per point), and the 842x595
                // landscape page gets 1300x919.
                Assert.Equal(new[] { new Size(952, 1347), new Size(1300, 919) }, Ui.Run(() => pages.Select(c => c.Size).ToArray()));
                // At 1.6 px per point, the dark 50x40 pt box at 50,50 pt covers x 80..160 and y
                // 80..144, so (120,110) lies inside it.
                Assert.True(Ui.Run(() => IsDark(Merged(pages[0]).GetPixel(120, 110))), "page 1 is rendered");

                // A horizontal stroke across the first page at y 600, from x 300 to x 600.
                Ui.Run(() => Drag(pages[0], new Point(300, 600), new Point(600, 600)));
                Click(editor, "저장");
                Assert.StartsWith("편집한 PDF를 보낼파일에 저장할까요?", Answer(DialogResult.Yes));
                // The OK box's second line holds the saved file's full path.
                string saved = Answer(DialogResult.OK).Split('\n')[1];
                // After a successful save, closing raises no unsaved-changes prompt, and Form1
                // drops its reference to the active editor.
                Assert.True(Ui.WaitUntil(() => editor.IsDisposed), "closes without the unsaved prompt");
                Assert.Null(run.Get<Form>("_activePdfAnnotationEditor"));

                Assert.Equal(SendDir, Path.GetDirectoryName(saved));
                // The name is the PDF's base name, then an 8-digit date, a 6-digit time and a
                // 3-digit millisecond part.
                Assert.Matches(@"^book_작성본_\d{8}_\d{6}_\d{3}\.pdf$", Path.GetFileName(saved));
                // Page 1 is rendered at the canvas's 952x1347 size with annotations, so canvas
                // coordinates map one-to-one onto the image.
                using (var pdf = PdfiumViewer.PdfDocument.Load(saved))
                using (var image = (Bitmap)pdf.Render(0, 952, 1347, 96, 96, PdfiumViewer.PdfRenderFlags.Annotations))
                {
                    // Page sizes in points survive the save unchanged.
                    Assert.Equal(new[] { new SizeF(595, 842), new SizeF(842, 595) }, pdf.PageSizes.ToArray());
                    // (450,600) is the midpoint of the stroke drawn at y 600, and (120,110) is
                    // still inside the dark box.
                    Assert.True(IsRed(image.GetPixel(450, 600)) && IsDark(image.GetPixel(120, 110)), "stroke and page in the saved PDF");
                }
            });
        }

        [Fact]
        public void PageSizeRuleAndSavedFileNames()
        {
            Fresh();
            // Four pages: a tiny landscape page, A4 portrait, A4 landscape and a very large wide
            // page.
            Form editor = OpenEditor(WritePdf("작은 표.pdf", (200, 100), (595, 842), (842, 595), (2000, 1000)));
            if (editor == null) return;
            List<Control> pages = Canvases(editor, 4);
            // Not every canvas keeps its page's aspect ratio. The A4 pages scale as in the book
            // test, while the 200x100 and 2000x1000 pages get 720x900 and 1300x900.
            Assert.Equal(new[] { new Size(720, 900), new Size(952, 1347), new Size(1300, 919), new Size(1300, 900) },
                Ui.Run(() => pages.Select(c => c.Size).ToArray()));

            // Two saves in a row must get different names, which here rests on the timestamp's
            // millisecond part.
            string first = Ui.Run(() => (string)Priv.Call(editor, "CreateAnnotatedPdfFile"));
            string second = Ui.Run(() => (string)Priv.Call(editor, "CreateAnnotatedPdfFile"));
            Assert.NotEqual(first, second);
            Assert.All(new[] { first, second }, p => Assert.Matches(@"^작은 표_작성본_\d{8}_\d{6}_\d{3}\.pdf$", Path.GetFileName(p)));
            // Every original page size is kept in the saved file, whatever size its canvas had.
            using (var saved = PdfiumViewer.PdfDocument.Load(second))
                Assert.Equal(new[] { new SizeF(200, 100), new SizeF(595, 842), new SizeF(842, 595), new SizeF(2000, 1000) }, saved.PageSizes.ToArray());
            // Close is posted rather than called directly because closing may raise a prompt.
            Post(editor, editor.Close);
        }

        [Fact]
        public void ToolsColourWidthAndClearAll()
        {
            Fresh();
            Form editor = OpenEditor(WritePdf("tools.pdf", (595, 842), (595, 842)));
            if (editor == null) return;
            List<Control> pages = Canvases(editor, 2);

            Ui.Run(() =>
            {
                // The first stroke uses the default colour and width; only the stroke after the
                // changes takes width 12 and blue.
                Drag(pages[0], new Point(100, 300), new Point(400, 300));
                Priv.Get<NumericUpDown>(editor, "_widthInput").Value = 12;
                // SetColor is public on the canvas type, so plain GetMethod finds it.
                pages[0].GetType().GetMethod("SetColor").Invoke(pages[0], new object[] { Color.Blue });
                Drag(pages[0], new Point(100, 400), new Point(400, 400));
            });
            Click(editor, "체크");
            Ui.Run(() => Drag(pages[1], new Point(500, 500)));
            Click(editor, "글자");
            Ui.Run(() => Drag(pages[1], new Point(100, 700)));
            // The 글자 click leaves exactly one TextBox on the page; Single fails if there are none
            // or several.
            Ui.Run(() => pages[1].Controls.OfType<TextBox>().Single().Text = "42");
            Click(editor, "펜");

            Bitmap one = Ui.Run(() => Merged(pages[0]));
            // Red at y 300 but not at y 304 bounds the default stroke, which the message says is 3
            // px wide.
            Assert.True(IsRed(one.GetPixel(250, 300)) && !IsRed(one.GetPixel(250, 304)), "the first stroke stays red, width 3");
            // y 405 lies inside a 12 px line centred on y 400 (about 394..406).
            Assert.True(IsBlue(one.GetPixel(250, 405)), "the next stroke takes the new colour and width");
            Bitmap two = Ui.Run(() => Merged(pages[1]));
            // The check mark made by clicking at (500,500) has red at x 474, left of the click
            // point.
            Assert.True(IsRed(two.GetPixel(474, 500)), "a check mark at the click");
            // Scans a 40x30 block right of and below the text position for any red pixel, since
            // the glyphs' exact pixels depend on the font.
            Assert.Contains(Enumerable.Range(100, 40).SelectMany(x => Enumerable.Range(700, 30).Select(y => two.GetPixel(x, y))), IsRed);

            Click(editor, "지우개");
            // The eraser is applied at the same point where the check mark's red pixel was found.
            Ui.Run(() => Drag(pages[1], new Point(474, 500)));
            Assert.False(IsRed(Ui.Run(() => Merged(pages[1])).GetPixel(474, 500)), "the eraser removes the check mark");
            Assert.True(Ui.Run(() => HasMarks(pages[1])), "the text stays");

            Click(editor, "전체지우기");
            // Answering No must leave the marks on both pages.
            Assert.Equal("작성한 내용을 모두 지울까요?", Answer(DialogResult.No));
            Assert.True(Ui.Run(() => HasMarks(pages[0]) && HasMarks(pages[1])));
            Click(editor, "전체지우기");
            Answer(DialogResult.Yes);
            // The clear happens after the posted box is answered, so the test waits for it.
            Assert.True(Ui.WaitUntil(() => !HasMarks(pages[0]) && !HasMarks(pages[1])));
            Post(editor, editor.Close);
            // With every mark cleared, nothing is unsaved, so Close disposes the editor without a
            // prompt.
            Assert.True(Ui.WaitUntil(() => editor.IsDisposed), "nothing drawn: closes without asking");
        }

        [Fact]
        public void SubmitRepliesShowInTheEditor()
        {
            WithLesson(run =>
            {
                Form editor = OpenFromBookPanel(run);
                if (editor == null) return;
                // Only waits for both pages to load; the canvases themselves are not used.
                Canvases(editor, 2);
                Label status = Priv.Get<Label>(editor, "_statusLabel");

                // The fake server answers OK with a copy path; the sent file must exist in the
                // send folder, and the status shows its name.
                string sent = Submit(editor, path => "OK|/copy/" + Path.GetFileName(path));
                Assert.True(File.Exists(sent) && Path.GetDirectoryName(sent) == SendDir);
                Assert.Equal("전송창 열림: " + Path.GetFileName(sent), Ui.Run(() => status.Text));

                // On an ERR reply, the box shows a fixed first line followed by the text after the
                // bar, and the status reports 제출 실패.
                sent = Submit(editor, path => "ERR|제출할 파일을 찾을 수 없습니다: " + path);
                Assert.Equal("PDF 제출 전송창을 열 수 없습니다.\n제출할 파일을 찾을 수 없습니다: " + sent, Answer(DialogResult.OK));
                Assert.Equal("제출 실패: " + Path.GetFileName(sent), Ui.Run(() => status.Text));

                // An unknown reply and a pipe closed without a reply each lead to their own
                // message.
                Submit(editor, path => "HELLO");
                Assert.EndsWith("알 수 없는 전송창 응답입니다: HELLO", Answer(DialogResult.OK));
                Submit(editor, path => null);
                Assert.EndsWith("학생 프로그램에서 전송창 실행 결과를 받지 못했습니다.", Answer(DialogResult.OK));

                // With no pipe server, the editor gives up after a wait that must fall between 2.5
                // and 8 seconds, and the editor stays open.
                var watch = Stopwatch.StartNew();
                Submit(editor, null);
                Assert.Contains("실행 중인지 확인하세요.", Answer(DialogResult.OK));
                Assert.InRange(watch.ElapsedMilliseconds, 2500, 8000);
                Assert.False(editor.IsDisposed, "the editor stays open");
            });
        }

        [Fact]
        public void CloseGuardSecondOpenAndClassEnd()
        {
            WithLesson(run =>
            {
                Form editor = OpenFromBookPanel(run);
                if (editor == null) return;
                List<Control> pages = Canvases(editor, 2);
                // This stroke is never saved, so the editor holds unsaved marks.
                Ui.Run(() => Drag(pages[1], new Point(100, 100), new Point(200, 200)));

                Post(editor, editor.Close);
                // Closing with unsaved marks asks first, and No cancels the close.
                Assert.StartsWith("저장하지 않고 닫으면", Answer(DialogResult.No));
                Assert.False(Ui.Run(() => editor.IsDisposed), "No keeps the editor open");

                // A second click on the book button with an editor open reuses it: Form1 keeps the
                // same instance and owns only one editor.
                Post(run.Form, BookButton(run).PerformClick);
                Assert.Same(editor, run.Get<Form>("_activePdfAnnotationEditor"));
                Assert.Single(Ui.Run(() => run.Form.OwnedForms.Where(f => f.GetType() == EditorType).ToArray()));

                // Setting clfend in the class key makes Form1 report a class end; closing
                // auxiliary windows then disposes the editor without the unsaved prompt.
                using (var key = TestHome.Clf()) key.SetValue("clfend", "1");
                Assert.True(Ui.Run(() => (bool)Priv.Call(run.Form, "IsTeacherClassEndRequested")));
                Post(run.Form, () => Priv.Call(run.Form, "CloseAuxiliaryWindowsForTeacherClassEnd"));
                Assert.True(Ui.WaitUntil(() => editor.IsDisposed), "class end closes without asking");
            });
        }

        /// <summary>Form1 on a lesson whose book, beside a tool page, is a generated two-page PDF.</summary>
        private static void WithLesson(Action<RunningForm> body)
        {
            // The lesson zip carries only a PDF header as book.pdf beside the tool page; a real
            // PDF is written once the form is up.
            Fresh();
            TestHome.WriteLessonZip(
                new Dictionary<string, string> { { "제목", "작성" }, { "교재파일", "book.pdf" }, { "수업도구파일", "tool.html" } },
                ("tool.html", "<html><body>도구</body></html>"), ("book.pdf", "%PDF-1.4"));
            using (var run = new RunningForm())
            {
                try
                {
                    // The book panel's button must exist before the test can drive it.
                    Assert.True(Ui.WaitUntil(() => run.Form.Controls.Find("btnPdfAnnotationBook", true).Length == 1));
                    // A two-page PDF, A4 portrait then landscape, is written under cloudplatform
                    // in the profile for the editor to load.
                    WritePdf(Path.Combine("cloudplatform", "book.pdf"), (595, 842), (842, 595));
                    body(run);
                }
                finally
                {
                    // Runs even when the body fails, so left-open boxes and editors can't answer
                    // for the next test.
                    CloseLeftovers();
                }
            }
        }

        private static Button BookButton(RunningForm run) => Ui.Run(() => run.Form.Controls.Find("btnPdfAnnotationBook", true).OfType<Button>().Single());

        /// <summary>작성하기, Yes; not x64: the editor's refusal is checked instead (null).</summary>
        private static Form OpenFromBookPanel(RunningForm run)
        {
            // Posted so this thread can answer the confirmation box while the click waits on it.
            Post(run.Form, BookButton(run).PerformClick);
            Assert.Equal("PDF 편집창을 열까요?book.pdf", Answer(DialogResult.Yes));
            if (!X64)
            {
                Assert.Contains("64비트로 실행되어야 합니다", Answer(DialogResult.OK));
                return null;
            }
            Form editor = null;
            // The editor reference is captured inside the wait lambda once Form1 has set its
            // field.
            Assert.True(Ui.WaitUntil(() => (editor = Priv.Get<Form>(run.Form, "_activePdfAnnotationEditor")) != null));
            return editor;
        }

        private static Form OpenEditor(string pdf)
        {
            Form editor = Ui.Run(() =>
            {
                // Constructed directly with the PDF path, "1-학생", the send folder and null,
                // bypassing Form1.
                var form = (Form)Activator.CreateInstance(EditorType, pdf, "1-학생", SendDir, null);
                form.Show();
                return form;
            });
            if (X64) return editor;
            Assert.Contains("64비트로 실행되어야 합니다", Answer(DialogResult.OK));
            return null;
        }

        private static void Fresh()
        {
            CloseLeftovers();
            TestHome.Reset();
            // Removes files saved by an earlier test so directory and file-name checks start
            // empty.
            if (Directory.Exists(SendDir)) Directory.Delete(SendDir, true);
        }

        /// <summary>Boxes or editors a failed test left open must not answer for the next test.</summary>
        private static void CloseLeftovers()
        {
            // Closes at most 10 boxes, so a box that keeps reappearing can't loop forever; each is
            // cancelled and awaited until it leaves OpenForms.
            for (int i = 0; i < 10; i++)
            {
                Form box = Ui.Run(() => OpenBox());
                if (box == null) break;
                Ui.Run(() => box.DialogResult = DialogResult.Cancel);
                Ui.WaitUntil(() => !Application.OpenForms.Cast<Form>().Contains(box), 5000);
            }
            Ui.Run(() =>
            {
                // ToArray takes a snapshot because closing editors changes OpenForms while it is
                // iterated; each editor is closed through its class-end method.
                foreach (Form editor in Application.OpenForms.Cast<Form>().Where(f => f.GetType() == EditorType).ToArray())
                    Priv.Call(editor, "ForceCloseFromClassEnd");
            });
        }

        /// <summary>One page per size, each with a dark box at 50,50 pt.</summary>
        private static string WritePdf(string name, params (double W, double H)[] sizes)
        {
            string path = Path.Combine(TestHome.Profile, name);
            using (var doc = new PdfSharpCore.Pdf.PdfDocument())
            {
                foreach (var size in sizes)
                {
                    var page = doc.AddPage();
                    page.Width = XUnit.FromPoint(size.W);
                    page.Height = XUnit.FromPoint(size.H);
                    // Each page gets a dark 50x40 pt box at 50,50 pt, which the tests find after
                    // scaling.
                    using (XGraphics g = XGraphics.FromPdfPage(page))
                        g.DrawRectangle(XBrushes.Black, 50, 50, 50, 40);
                }
                doc.Save(path);
            }
            return path;
        }

        private static List<Control> Canvases(Form editor, int count)
        {
            // The load ends with the tool's hint in the status; its DoEvents would otherwise let a click run before that.
            Assert.True(Ui.WaitUntil(() => Priv.Get<IList>(editor, "_canvases").Count == count
                && !Priv.Get<Label>(editor, "_statusLabel").Text.StartsWith("PDF 불러오는 중")), "pages loaded");
            // Returned as a list of the canvases in the editor's own order, one per page.
            return Ui.Run(() => Priv.Get<IList>(editor, "_canvases").Cast<Control>().ToList());
        }

        private static void Click(Form editor, string text)
        {
            // An item's text may carry a leading "● ", so both forms match; Single fails if none
            // or more than one item matches.
            ToolStripItem item = Ui.Run(() => editor.Controls.OfType<ToolStrip>().Single().Items.Cast<ToolStripItem>()
                .Single(i => i.Text == text || i.Text == "● " + text));
            Post(editor, item.PerformClick);
        }

        /// <summary>Runs on the UI thread without waiting: a click may ask first.</summary>
        private static void Post(Control target, Action action)
        {
            // BeginInvoke queues the action and returns, so a modal box it opens doesn't block
            // this thread.
            Ui.Run(() => target.BeginInvoke(action));
            // The empty call passes through the UI thread once more after the action is queued.
            Ui.Run(() => { });
        }

        /// <summary>Answers the next message box; returns its text.</summary>
        private static string Answer(DialogResult result)
        {
            Form box = null;
            // OpenBox skips boxes whose DialogResult is already set, so a box answered but not yet
            // gone isn't answered twice.
            Assert.True(Ui.WaitUntil(() => (box = OpenBox()) != null), "a message box");
            // msgbox_text is the text field of Mono's message box form.
            string text = Ui.Run(() => Priv.Get<string>(box, "msgbox_text"));
            // Setting DialogResult ends the modal box, which the next line waits for.
            Ui.Run(() => box.DialogResult = result);
            Assert.True(Ui.WaitUntil(() => !Application.OpenForms.Cast<Form>().Contains(box)));
            return text;
        }

        /// <summary>제출, Yes; the pipe is served with the reply (null: no server). Returns the path sent.</summary>
        private static string Submit(Form editor, Func<string, string> reply)
        {
            string path = null;
            // A null reply means no server at all, so the editor's connection attempt fails.
            Task server = reply == null ? Task.CompletedTask : Task.Run(() =>
            {
                // The pipe name must match the one the editor connects to; a single instance is
                // allowed.
                using (var pipe = new NamedPipeServerStream("AIClass.TeacherSend.ClientStudent", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                {
                    Assert.True(pipe.WaitForConnectionAsync().Wait(20000));
                    // The editor sends the file path as one line of Base64-encoded UTF-8.
                    path = Encoding.UTF8.GetString(Convert.FromBase64String(new StreamReader(pipe).ReadLine()));
                    string answer = reply(path);
                    // A null answer closes the pipe without writing, so the editor gets no result.
                    if (answer == null) return;
                    // UTF8Encoding(false) writes no byte-order mark, so the line starts with the
                    // reply itself; AutoFlush sends it at once.
                    new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true }.WriteLine(answer);
                    // Keeps the pipe open briefly after writing so the editor can read the line
                    // before disposal.
                    Thread.Sleep(200);
                }
            });
            Click(editor, "제출");
            Assert.Equal("작성한 PDF를 저장한 뒤 선생님께 제출할까요?", Answer(DialogResult.Yes));
            Assert.True(server.Wait(20000));
            // The status leaves 전송창 여는 중 once the editor has handled the reply.
            Assert.True(Ui.WaitUntil(() => !Priv.Get<Label>(editor, "_statusLabel").Text.StartsWith("전송창 여는 중")));
            return path;
        }

        private static Form OpenBox() => Application.OpenForms.Cast<Form>()
            .FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.DialogResult == DialogResult.None);

        private static void Drag(Control canvas, params Point[] points)
        {
            // Calls the canvas's protected mouse handlers directly; one point makes a click, with
            // down and up at the same place.
            Priv.Call(canvas, "OnMouseDown", Mouse(points[0]));
            foreach (Point p in points.Skip(1)) Priv.Call(canvas, "OnMouseMove", Mouse(p));
            Priv.Call(canvas, "OnMouseUp", Mouse(points.Last()));
        }

        private static MouseEventArgs Mouse(Point p) => new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0);

        private static Bitmap Merged(Control canvas) => (Bitmap)Priv.Call(canvas, "CreateMergedBitmap");

        private static bool HasMarks(Control canvas) => Priv.Get<bool>(canvas, "HasAnnotations");

        /// <summary>
        /// Thresholds leave room for antialiasing around pure red and pure blue.
        /// </summary>
        private static bool IsRed(Color c) => c.R > 180 && c.G < 90 && c.B < 90;

        private static bool IsBlue(Color c) => c.B > 180 && c.R < 90 && c.G < 90;

        private static bool IsDark(Color c) => c.GetBrightness() < 0.2f;
    }
}
