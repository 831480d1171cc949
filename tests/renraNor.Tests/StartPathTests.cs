/*
 * Starts Form1 against lesson packages written into a reset test home and checks how it lays
 * itself out from the files a lesson names: which split panels collapse, which tabs exist and
 * which is selected, what each WebView2 shows, and whether a lesson program is started. Other
 * tests cover unpacking of lesson and example zips, the YouTube embed page, the sample-file
 * button, and the download form shown when only pdf-class evidence exists. The last two start
 * renraNor.exe under mono in a throwaway HOME seeded with stale registry values. They check the
 * exit code, the run time, the rewritten registry, the debug log and the files left behind. The
 * /proc lookup and the mono registry layout tie these tests to Linux.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Xml.Linq;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace renraNor.Tests
{
    public class StartPathTests
    {
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// The stub lesson program's build output, found by a relative path from the test binaries.
        /// </summary>
        private static readonly string LessonProgram =
            Path.GetFullPath(Path.Combine(Bin, "../../../../../stubs/LessonProgram/bin/Debug/net48/LessonProgram.exe"));

        /// <summary>
        /// Packed into every lesson zip, whatever the lesson names.
        /// </summary>
        private static readonly (string Name, string Content)[] Files =
        {
            ("lesson.html", "<title>수업</title>"),
            ("tool.html", "<title>도구</title>"),
            ("book.pdf", "%PDF-1.4"),
            ("sample.txt", "print(1)")
        };

        // Collapsed flags as split1.Panel1, split1.Panel2, split2.Panel1, split2.Panel2; tabs in order, * = selected.
        [Theory]
        [InlineData("html파일=lesson.html", "0101", "*수업|인터넷")]
        [InlineData("교재파일=book.pdf", "0110", "*수업|인터넷")]
        [InlineData("실행파일=EXE", "1000", "*수업")]
        [InlineData("html파일=lesson.html;실행파일=EXE", "0001", "*수업")]
        [InlineData("html파일=lesson.html;인터넷파일=https://example.com/", "0001", "*인터넷")]
        [InlineData("교재파일=book.pdf;실행파일=EXE", "0010", "*수업")]
        [InlineData("교재파일=book.pdf;인터넷파일=https://example.com/", "0010", "*인터넷")]
        [InlineData("html파일=lesson.html;교재파일=book.pdf;실행파일=EXE", "0000", "*수업")]
        [InlineData("수업도구파일=tool.html", "1000", "*수업")]
        [InlineData("수업도구파일=tool.html;교재파일=book.pdf", "0010", "*수업")]
        [InlineData("수업도구파일=tool.html;html파일=lesson.html", "0001", "*수업|인터넷")]
        [InlineData("수업도구파일=tool.html;html파일=lesson.html;교재파일=book.pdf", "0000", "*수업|인터넷")]
        [InlineData("인터넷파일=https://example.com/;인터넷파일2=https://example.org/", "1000", "*인터넷")]
        public void LessonLayoutFollowsTheFilesItNames(string lesson, string collapsed, string tabs)
        {
            // Lesson turns the pairs into zip elements and replaces the value EXE with the stub
            // program's path.
            var elements = Lesson(lesson);
            // A program lesson also gets a sample file; the started program's command line then
            // holds a path under TestHome.Cloud, which LessonProgramPids matches.
            if (elements.ContainsKey("실행파일"))
                elements["예제파일"] = "sample.txt";
            TestHome.Reset();
            TestHome.WriteLessonZip(elements, Files);

            var run = new RunningForm();
            try
            {
                // The failure message shows the layout actually reached, in the same encoding as
                // the expected strings.
                Assert.True(Ui.WaitUntil(() => Collapsed(run.Form) == collapsed && Tabs(run.Form) == tabs), Collapsed(run.Form) + " " + Tabs(run.Form));
                if (elements.ContainsKey("html파일"))
                    Assert.True(Ui.WaitUntil(() => Source(run, "webView21") == "https://local.app/lesson.html"));
                if (elements.ContainsKey("교재파일"))
                    Assert.True(Ui.WaitUntil(() => Source(run, "webView22").EndsWith("/cloudplatform/book.pdf#view=FitH")));
                if (elements.ContainsKey("수업도구파일"))
                    Assert.True(Ui.WaitUntil(() => Source(run, "webView2ToolHtml") == "https://local.app/tool.html"));
                if (elements.ContainsKey("인터넷파일"))
                {
                    // Expects one browser tab per 인터넷파일 key, numbered or not, showing those values
                    // in sequence.
                    string[] expected = elements.Where(e => e.Key.StartsWith("인터넷파일")).Select(e => e.Value).ToArray();
                    Assert.True(Ui.WaitUntil(() => BrowserTabs(run).SequenceEqual(expected)), string.Join(" ", BrowserTabs(run)));
                }
                if (elements.ContainsKey("실행파일"))
                    Assert.True(Ui.WaitUntil(() => LessonProgramPids().Any()));
            }
            finally
            {
                // A started program's window check leaves a 10 s timer reading the form's Handle: keep that form, hidden.
                if (elements.ContainsKey("실행파일"))
                    Ui.Run(() =>
                    {
                        Priv.Call(run.Form, "DisposePdfClassIntegration");
                        run.Form.Hide();
                    });
                else
                    run.Dispose();
                // Kills the stub programs this case started so the next case starts with none
                // running.
                foreach (int pid in LessonProgramPids())
                    Process.GetProcessById(pid).Kill();
            }
        }

        [Fact]
        public void AiPdfAnswerLayoutKeepsHalfTheWidthOnResize()
        {
            TestHome.Reset();
            TestHome.WriteLessonZip(Lesson("수업도구파일=tool.html;교재파일=book.pdf"), Files);

            using (var run = new RunningForm())
            {
                var split = run.Get<SplitContainer>("splitContainer1");
                // The splitter must sit at half the width left beside the splitter bar, rounded;
                // with a 900 px client width and a 4 px splitter that is 448.
                Func<bool> half = () => split.SplitterDistance == (int)Math.Round((split.ClientSize.Width - split.SplitterWidth) * 0.5);
                // A lesson with both a tool page and a book uses the AI PDF answer layout.
                Assert.True(Ui.WaitUntil(() => run.Get<bool>("_isAiPdfAnswerLayout") && half()));
                Ui.Run(() =>
                {
                    // Leaves the maximized state first so the new width takes effect.
                    run.Form.WindowState = FormWindowState.Normal;
                    run.Form.Width = 900;
                });
                // After the shrink, the splitter must have moved back to half of the new width.
                Assert.True(Ui.WaitUntil(() => split.Width < 900 && half()), split.Width + " " + split.SplitterDistance);
            }
        }

        [Fact]
        public void BranelixLessonZipIsUnpackedIntoCloudplatform()
        {
            TestHome.Reset();
            TestHome.WriteLessonZip(Lesson("교재파일=book.pdf"), Files);
            string lessonZip = Path.Combine(TestHome.Profile, "branelix", "lesson.zip");
            Directory.CreateDirectory(Path.GetDirectoryName(lessonZip));
            // The lesson zip is moved to branelix/lesson.zip, the other place the program looks
            // for a package.
            File.Move(Path.Combine(TestHome.Cloud, "clf.zip"), lessonZip);

            using (var run = new RunningForm())
            {
                Assert.True(Ui.WaitUntil(() => Source(run, "webView22").EndsWith("/cloudplatform/book.pdf#view=FitH")));
                // The layout matches a book-only lesson from the cloud folder.
                Assert.Equal("0110", Ui.Run(() => Collapsed(run.Form)));
            }
            // The package is consumed, and its contents, including cloudplatform.xml, land in the
            // cloud folder.
            Assert.False(File.Exists(lessonZip));
            Assert.True(File.Exists(Path.Combine(TestHome.Cloud, "cloudplatform.xml")));
        }

        [Fact]
        public void YouTubeWatchAddressOpensAWrittenEmbedPage()
        {
            TestHome.Reset();
            TestHome.WriteLessonZip(Lesson("인터넷파일=https://www.youtube.com/watch?v=abc123XYZ"), Files);
            // The page written for the video is named after the video id.
            string page = Path.Combine(TestHome.Cloud, "abc123XYZ.html");

            using (var run = new RunningForm())
            {
                // The first browser tab shows the local page's file URI instead of the watch
                // address.
                Assert.True(Ui.WaitUntil(() => BrowserTabs(run).FirstOrDefault() == new Uri(page).AbsoluteUri));
            }
            // The embed address carries the same id and starts playing at once.
            Assert.Contains("src='https://www.youtube.com/embed/abc123XYZ?autoplay=1", File.ReadAllText(page));
        }

        // The base 예제파일 is counted with the non-empty numbered ones; without it nothing is shown.
        [Theory]
        [InlineData("예제파일=sample.txt;예제파일1=a.txt;예제파일2=b.txt;예제파일3=", "예제파일열기(3개)")]
        [InlineData("예제파일=sample.txt", "예제파일열기(1개)")]
        [InlineData("예제파일1=a.txt", null)]
        [InlineData("", null)]
        public void SampleButtonCountsTheSampleFiles(string samples, string button)
        {
            TestHome.Reset();
            TestHome.WriteLessonZip(Lesson("html파일=lesson.html;" + samples), Files);

            using (var run = new RunningForm())
            {
                // Waits for the lesson page, which means loading has got far enough to set up the
                // sample button.
                Assert.True(Ui.WaitUntil(() => Source(run, "webView21") != ""));
                var btnSam = run.Get<Button>("btnSam");
                var lblsam = run.Get<Label>("lblsam");
                // The button and its label are shown or hidden together.
                Assert.Equal((button != null, button != null), Ui.Run(() => (btnSam.Visible, lblsam.Visible)));
                if (button != null)
                    Assert.Equal((button, "실행중인 예제: sample.txt"), Ui.Run(() => (btnSam.Text, lblsam.Text)));
            }
        }

        [Fact]
        public void ExampleFilesZipGoesToTheDesktopFolder()
        {
            TestHome.Reset();
            TestHome.WriteLessonZip(Lesson("html파일=lesson.html"), Files);
            // files.zip under branelix holds a single empty ex1.py.
            string filesZip = Zip(Path.Combine(TestHome.Profile, "branelix", "files.zip"), "ex1.py");
            string example = Path.Combine(TestHome.Profile, "Desktop", "renraNor 예제파일", "ex1.py");

            using (var run = new RunningForm())
            {
                // The example is unpacked into a desktop folder and the zip is removed.
                Assert.True(Ui.WaitUntil(() => File.Exists(example) && !File.Exists(filesZip)));
            }
        }

        [Fact]
        public void PdfClassEvidenceWithoutLessonHidesTheWindowForTheDownloadForm()
        {
            TestHome.Reset();
            Directory.CreateDirectory(TestHome.Cloud);
            // Only a t.bin whose URL has a pdfclass path is present; there is no lesson zip.
            File.WriteAllText(Path.Combine(TestHome.Cloud, "t.bin"), "https://class.example/files/pdfclass/book.pdf\n");

            Form down = null;
            using (var run = new RunningForm())
            {
                try
                {
                    // Form1 hides itself and the download form appears instead.
                    Assert.True(Ui.WaitUntil(() => !run.Form.Visible && (down = Application.OpenForms.OfType<frmDown>().FirstOrDefault()) != null));
                    // With no teacher ID known, the label says 없음.
                    Assert.Contains("선생님 ID : 없음", Ui.Run(() => down.Controls.OfType<Label>().Single().Text));

                    // 받기 with no package says so and keeps the form (Mono's message box is a form of its own).
                    Ui.Run(() => down.BeginInvoke(new Action(() => down.Controls.OfType<Button>().Single().PerformClick())));
                    Form box = null;
                    Assert.True(Ui.WaitUntil(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm")) != null));
                    Assert.Equal("받은 수업 자료가 없습니다.", Ui.Run(() => Priv.Get<string>(box, "msgbox_text")));
                    Ui.Run(() => box.Close());
                    // Closing the box leaves the download form visible.
                    Assert.True(Ui.WaitUntil(() => !box.Visible && down.Visible));
                }
                finally
                {
                    // Disposed, not closed: closing the download form ends the process.
                    if (down != null) Ui.Run(() => down.Dispose());
                }
            }
        }

        [Fact]
        public void PackageWithoutXmlShowsNoticeAndEnds()
        {
            // files.zip is unpacked only when Load goes on past FirstSet, not on its error path.
            var (code, seconds, registry, _, files) = RunProgram(home =>
            {
                // The package holds only lesson.html, with no cloudplatform.xml.
                Zip(Path.Combine(home, "cloudplatform", "clf.zip"), "lesson.html");
                Zip(Path.Combine(home, "branelix", "files.zip"), "ex1.py");
            });

            Assert.Equal(0, code);
            // ex1.py on the desktop shows that files.zip was unpacked in this run.
            Assert.Contains("Desktop/renraNor 예제파일/ex1.py", files);
            // The program must end by itself between 4 and 12 seconds.
            Assert.InRange(seconds, 4, 12);
            // The stale pid 4242 is reset to 0, and pdfClassPending is written as 0.
            Assert.Equal("0", registry["exe_txt_pid"]);
            Assert.Equal("0", registry["pdfClassPending"]);
        }

        [Fact]
        public void NothingReceivedResetsRegistryAndEndsAfterGrace()
        {
            // An empty home: no lesson, package or evidence is received.
            var (code, seconds, registry, log, _) = RunProgram(home => { });

            Assert.Equal(0, code);
            // This path waits out a startup grace, so the run takes 12 to 25 seconds.
            Assert.InRange(seconds, 12, 25);
            Assert.Equal("0", registry["exe_txt_pid"]);
            // The stale samplePath value old.txt is cleared.
            Assert.Equal("", registry["samplePath"]);
            Assert.Contains("No lesson material confirmed after startup grace.", log);
        }

        /// <summary>
        /// Splits on ';' and then on the first '=' only, so values such as a watch?v= address keep
        /// their '='; "예제파일3=" gives an empty value, and a repeated key throws.
        /// </summary>
        private static Dictionary<string, string> Lesson(string pairs) =>
            pairs.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split(new[] { '=' }, 2))
                .ToDictionary(p => p[0], p => p[1] == "EXE" ? LessonProgram : p[1]);

        /// <summary>
        /// Creates a zip holding one empty entry, making the folders first.
        /// </summary>
        private static string Zip(string path, string entry)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
                zip.CreateEntry(entry);
            return path;
        }

        private static string Collapsed(Form1 form)
        {
            var split1 = Priv.Get<SplitContainer>(form, "splitContainer1");
            var split2 = Priv.Get<SplitContainer>(form, "splitContainer2");
            // Four flags in the theory's order, e.g. "0110" for a book-only lesson.
            return string.Concat(new[] { split1.Panel1Collapsed, split1.Panel2Collapsed, split2.Panel1Collapsed, split2.Panel2Collapsed }.Select(b => b ? "1" : "0"));
        }

        private static string Tabs(Form1 form)
        {
            var tabs = Priv.Get<TabControl>(form, "tabControl1");
            // Tab texts joined by '|', with '*' before the selected one, e.g. "*수업|인터넷".
            return string.Join("|", tabs.TabPages.Cast<TabPage>().Select(t => (t == tabs.SelectedTab ? "*" : "") + t.Text));
        }

        /// <summary>
        /// Yields "" when the control or its source is missing, so waits can compare strings.
        /// </summary>
        private static string Source(RunningForm run, string name) => Ui.Run(() => run.Get<WebView2>(name)?.Source?.ToString() ?? "");

        /// <summary>
        /// An empty array when there is no browser tab control; a tab without a web view gives a
        /// null entry.
        /// </summary>
        private static string[] BrowserTabs(RunningForm run) => Ui.Run(() =>
            run.Get<TabControl>("tabControl")?.TabPages.Cast<TabPage>()
                .Select(t => ((WebView2)Priv.Call(run.Form, "FindWebView2", t))?.Source?.ToString())
                .ToArray() ?? new string[0]);

        // The stand-in runs under mono: found by its command line, which names the sample in this HOME.
        private static int[] LessonProgramPids() =>
            Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(n => n.All(char.IsDigit)).Where(n =>
            {
                try
                {
                    // cmdline separates arguments with NUL, so this matches the program followed
                    // by an argument starting with this test's cloud path.
                    return File.ReadAllText("/proc/" + n + "/cmdline").Contains("LessonProgram.exe\0" + TestHome.Cloud);
                }
                catch
                {
                    // A process can exit between the listing and the read.
                    return false;
                }
            }).Select(int.Parse).ToArray();

        // Runs renraNor.exe with its own HOME and a registry holding old values; returns how it ended.
        private static (int Code, double Seconds, Dictionary<string, string> Registry, string Log, string[] Files) RunProgram(Action<string> prepare)
        {
            // A unique HOME keeps runs apart from each other and from TestHome.
            string home = Path.Combine(Path.GetTempPath(), "renraNor-start-" + Guid.NewGuid().ToString("N"));
            // Mono keeps the CurrentUser registry as XML under HOME/.mono/registry; the file is
            // seeded with a stale pid and sample path.
            string regFolder = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "clfplatform");
            Directory.CreateDirectory(regFolder);
            File.WriteAllText(Path.Combine(regFolder, "values.xml"),
                "<values><value name=\"exe_txt_pid\" type=\"int\">4242</value><value name=\"samplePath\" type=\"string\">old.txt</value></values>");
            try
            {
                prepare(home);
                var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "renraNor.exe") + "\"") { UseShellExecute = false };
                info.EnvironmentVariables["HOME"] = home;
                // MONO_IOMAP=all makes mono ignore case in file paths.
                info.EnvironmentVariables["MONO_IOMAP"] = "all";
                var watch = Stopwatch.StartNew();
                using (Process process = Process.Start(info))
                {
                    // A run that doesn't end within 30 seconds is killed and fails the test.
                    if (!process.WaitForExit(30000))
                    {
                        process.Kill();
                        throw new TimeoutException("renraNor did not end by itself");
                    }
                    // The registry file is read back after the process has written it.
                    var registry = XDocument.Load(Path.Combine(regFolder, "values.xml")).Root.Elements("value")
                        .ToDictionary(v => (string)v.Attribute("name"), v => v.Value);
                    // Throws if the run wrote no debug log.
                    string log = File.ReadAllText(Path.Combine(home, ".local", "share", "AIClass", "pdfclass-debug.log"));
                    // Paths relative to HOME, with '/' separators as on Linux.
                    string[] files = Directory.GetFiles(home, "*", SearchOption.AllDirectories).Select(f => f.Substring(home.Length + 1)).ToArray();
                    return (process.ExitCode, watch.Elapsed.TotalSeconds, registry, log, files);
                }
            }
            finally
            {
                // The throwaway HOME is removed whatever the outcome.
                Directory.Delete(home, true);
            }
        }
    }
}
