using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Web.WebView2.WinForms;
using renraNor;
using Xunit;

namespace renraNor.Tests
{
    /// <summary>
    /// The teacher side steers the student's browser tabs through t.bin, tc.bin, ts.bin and tf.bin in
    /// ~/cloudplatform; the 1 s poll WebSetup starts syncs the tabs to them.
    /// </summary>
    public class TabSyncTests
    {
        private static readonly string Site = StartSite();

        [Fact]
        public void TeacherFilesSyncTheTabsThroughThePoll()
        {
            using (var run = StartLesson(("local.html", "<html><head><title>로컬 사본</title></head></html>"), ("book.pdf", "%PDF-1.4")))
            {
                Form1 form = run.Form;
                string tbin = CloudFile("t.bin");
                string yt = "https://www.youtube.com/watch?v=abcdefghijk";

                // New lines open once per lesson; the same lesson again is removed from t.bin.
                WriteLines(tbin, Site + "a", Site + "b", Site + "b?utm_source=mail", yt, "https://youtu.be/abcdefghijk",
                    Site + "local.html", Site + "other/local.html", "book.pdf", "https://nct.ontactedu.co.kr/join/AB12?from=hi.goe.go.kr",
                    "https://nct.ontactedu.co.kr/invite_link/AB12?from=hi.goe.go.kr");
                Assert.True(Ui.WaitUntil(() => Titles(form).Count == 6), string.Join(",", Titles(form)));
                Assert.Empty(File.ReadAllLines(tbin).Intersect(new[] { Site + "b?utm_source=mail", "https://youtu.be/abcdefghijk",
                    Site + "other/local.html", "https://nct.ontactedu.co.kr/invite_link/AB12?from=hi.goe.go.kr" }));
                Assert.Contains(Ui.Run(() => Tabs(form).TabPages.Cast<TabPage>().Select(t => Source(form, t)).ToList()),
                    s => s == new Uri(CloudFile("local.html")).AbsoluteUri);
                // Its own rewrite of t.bin is taken as seen, so it sets off no further sync.
                Assert.Equal(File.GetLastWriteTime(tbin), Priv.Get<DateTime>(typeof(Form1), "lastModifiedTime"));

                // A later change of t.bin opens nothing twice; a line taken out closes its tab.
                WriteLines(tbin, File.ReadAllLines(tbin).Where(l => l != Site + "b").ToArray());
                Assert.True(Ui.WaitUntil(() => !Titles(form).Contains("b")));
                Thread.Sleep(1500);
                Assert.Single(Titles(form), t => t == "book.pdf");
                Assert.Equal(5, Titles(form).Count);

                // tc.bin closes the matching tab and is consumed.
                WriteLines(CloudFile("tc.bin"), yt);
                Assert.True(Ui.WaitUntil(() => !File.Exists(CloudFile("tc.bin")) && Titles(form).Count == 4));
                Assert.DoesNotContain(yt, File.ReadAllLines(tbin));

                // ts.bin: a .html target opens only once its file is in cloudplatform; a PDF class
                // target with no viewer opens nothing; any other target with no tab opens.
                File.WriteAllText(CloudFile("ts.bin"), "later.html");
                Thread.Sleep(1500);
                Assert.Equal(4, Titles(form).Count);
                File.WriteAllText(CloudFile("later.html"), "<html><head><title>later</title></head></html>");
                Assert.True(Ui.WaitUntil(() => Titles(form).Count == 5 && Selected(form) == "later"));
                File.WriteAllText(CloudFile("ts.bin"), "pdfclass");
                Thread.Sleep(1500);
                Assert.Equal(5, Titles(form).Count);
                File.WriteAllText(CloudFile("ts.bin"), Site + "c");
                Assert.True(Ui.WaitUntil(() => Selected(form) == "c"));
                Assert.True(Ui.WaitUntil(() => Priv.Get<bool>(form, "suspendSelecting")));
                Ui.Run(() => Tabs(form).SelectedIndex = 0);
                Assert.Equal("c", Selected(form));

                // tf.bin: selected once, both files gone, the hold released.
                File.WriteAllText(CloudFile("tf.bin"), Site + "a");
                Assert.True(Ui.WaitUntil(() => Selected(form) == "a"
                    && !File.Exists(CloudFile("ts.bin")) && !File.Exists(CloudFile("tf.bin"))));
                Assert.False(Ui.Run(() => Priv.Get<bool>(form, "suspendSelecting")));
                Ui.Run(() => Tabs(form).SelectedIndex = 1);
                Assert.Equal(1, Ui.Run(() => Tabs(form).SelectedIndex));

                // A t.bin left missing beside t.bin.bak (a cut-off swap) is restored before the read.
                File.WriteAllLines(tbin + ".bak", File.ReadAllLines(tbin).Concat(new[] { Site + "d" }));
                File.Delete(tbin);
                Assert.True(Ui.WaitUntil(() => Titles(form).Contains("d")));
                Assert.True(File.Exists(tbin));
                Assert.False(File.Exists(tbin + ".bak"));

                // An empty list stays an empty file: the poll reads it and no backup is put back.
                File.WriteAllLines(tbin + ".bak", new[] { Site + "d" });
                WriteLines(tbin);
                Assert.True(Ui.WaitUntil(() => Priv.Get<DateTime>(typeof(Form1), "lastModifiedTime") == File.GetLastWriteTime(tbin)));
                Thread.Sleep(1200);
                Assert.Empty(File.ReadAllLines(tbin));
            }
        }

        [Fact]
        public void TcBinRecordLineClosesThePdfClassTab()
        {
            using (var run = StartLesson(("book.pdf", "%PDF-1.4")))
            {
                Form1 form = run.Form;
                string pdf = new Uri(CloudFile("book.pdf")).AbsoluteUri;
                Ui.Run(() => Priv.Call(form, "PostPdfClassCommandToUi", (byte)131, "{\"sessionId\":\"s1\",\"pdfUrl\":\"" + pdf + "\",\"page\":1}"));
                Assert.True(Ui.WaitUntil(() => PdfClassTabs(form) == 1));
                // The record line t.bin holds for it.
                WriteLines(CloudFile("tc.bin"), File.ReadAllLines(CloudFile("t.bin")).Single(l => l.StartsWith("PDF_CLASS|s1|")));
                Assert.True(Ui.WaitUntil(() => PdfClassTabs(form) == 0 && !File.Exists(CloudFile("tc.bin"))));
            }
        }

        [Fact]
        public void RemoteFocusPicksTheBestScoredTab()
        {
            WithTabs(form =>
            {
                Func<string, int> find = target => Tabs(form).TabPages.IndexOf((TabPage)Priv.Call(form, "FindTabForRemoteFocus", target));
                Assert.Equal(1, find("https://nct.ontactedu.co.kr/join/1"));                // 통합학습창 title, 1000
                Assert.Equal(2, find("https://youtu.be/abcdefghijk"));                      // YouTube id in the tag, 950
                Assert.Equal(3, find("https://school.example/lesson?utm_source=mail"));     // target in the tag, 900
                Assert.Equal(4, find("https://www.school.example/lesson"));                 // same address 800, 부모 +20
                Assert.Equal(6, find("title.example"));                                     // in the title, 500
                Assert.Equal(6, find("https://plain.example"));                             // equal scores: the first
                Assert.Equal(5, find("교과수업"));
                Assert.Equal(-1, find("https://nothing.example/"));
            });
        }

        [Fact]
        public void RemoteCloseMatchesTheAddressAndKeepsTheLastTab()
        {
            WithTabs(form =>
            {
                string tbin = CloudFile("t.bin");
                Directory.CreateDirectory(TestHome.Cloud);
                File.WriteAllLines(tbin, new[] { "https://start.example/", "https://school.example/lesson", "PDF_CLASS|s1|https://school.example/lesson" });
                File.WriteAllText(CloudFile("ts.bin"), "https://school.example/lesson");
                Priv.Get<HashSet<string>>(typeof(Form1), "openedUrls").UnionWith(new[] { "https://start.example/", "https://www.school.example/lesson/" });
                Priv.Set(form, "preSelectedTab", "https://school.example/lesson");
                Priv.Set(form, "suspendSelecting", true);

                // www, a trailing slash and utm_ parameters do not matter; the PDF class tab and its record stay.
                Priv.CallAsync(form, "CloseRemoteTabAsync", "http://www.school.example/lesson/").Wait();
                Assert.Equal(new[] { "시작", "통합학습창", "영상", "교과수업", "메모 https://title.example", "메모 2" }, Titles(form));
                Assert.Equal(new[] { "https://start.example/", "PDF_CLASS|s1|https://school.example/lesson" }, File.ReadAllLines(tbin));
                Assert.Equal(new[] { "https://start.example/" }, Priv.Get<HashSet<string>>(typeof(Form1), "openedUrls"));
                // Closing the held tab releases the hold and drops ts.bin.
                Assert.False(Priv.Get<bool>(form, "suspendSelecting"));
                Assert.False(File.Exists(CloudFile("ts.bin")));

                Priv.CallAsync(form, "CloseRemoteTabAsync", "https://nct.ontactedu.co.kr/room/7").Wait();
                Assert.DoesNotContain("통합학습창", Titles(form));

                while (Tabs(form).TabCount > 1)
                    Tabs(form).TabPages.RemoveAt(1);
                Priv.CallAsync(form, "CloseRemoteTabAsync", "https://start.example").Wait();
                Assert.Equal(new[] { "시작" }, Titles(form));
            });
        }

        // ---- helpers ----

        /// <summary>A Form1 that is not shown, with a tab control holding tabs as the sync leaves them.</summary>
        private static void WithTabs(Action<Form1> test)
        {
            TestHome.Reset();
            Ui.Run(() =>
            {
                var form = new Form1();
                try
                {
                    var tabs = new Form1.MyTabControl();
                    foreach (var (text, tag) in new[]
                    {
                        ("시작", "메인탭|부모|https://start.example/"), ("통합학습창", "x|https://hub.example/"),
                        ("영상", "탭|https://www.youtube.com/watch?v=abcdefghijk"), ("수업", "검색|https://school.example/lesson?utm_source=mail"),
                        ("수업 복사", "부모|https://school.example/lesson/"), ("교과수업", "PDF_CLASS|s1|https://school.example/lesson"),
                        ("메모 https://title.example", "검색|https://plain.example/"), ("메모 2", "검색|https://plain.example/"),
                    })
                        tabs.TabPages.Add(new TabPage(text) { Tag = tag });
                    Priv.Set(form, "tabControl", tabs);
                    test(form);
                }
                finally
                {
                    Priv.Call(form, "DisposePdfClassIntegration");
                    form.Dispose();
                }
            });
        }

        private static int PdfClassTabs(Form1 form) =>
            Ui.Run(() => Tabs(form).TabPages.Cast<TabPage>().Count(t => (t.Tag?.ToString() ?? "").StartsWith("PDF_CLASS|")));

        private static RunningForm StartLesson(params (string Name, string Content)[] files)
        {
            TestHome.Reset();
            TestHome.WriteLessonZip(new Dictionary<string, string> { { "제목", "인터넷 수업" }, { "인터넷파일", Site + "a" } }, files);
            var run = new RunningForm();
            Assert.True(Ui.WaitUntil(() => Titles(run.Form).FirstOrDefault() == "a"));
            return run;
        }

        private static string CloudFile(string name) => Path.Combine(TestHome.Cloud, name);

        private static TabControl Tabs(Form1 form) => Priv.Get<TabControl>(form, "tabControl");

        private static string Selected(Form1 form) => Ui.Run(() => Tabs(form).SelectedTab?.Text.Trim());

        private static List<string> Titles(Form1 form) =>
            Ui.Run(() => Tabs(form)?.TabPages.Cast<TabPage>().Select(t => t.Text.Trim()).ToList() ?? new List<string>());

        private static string Source(Form1 form, TabPage tab) =>
            ((WebView2)Priv.Call(form, "FindWebView2", tab))?.Source?.AbsoluteUri;

        private static void WriteLines(string path, params string[] lines)
        {
            File.WriteAllLines(path, lines);
            // The poll compares write times; make each write a new one.
            File.SetLastWriteTime(path, DateTime.Now.AddSeconds(1));
        }

        /// <summary>A loopback site: /x has the title "x".</summary>
        private static string StartSite()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string root = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            var listener = new HttpListener { Prefixes = { root } };
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    byte[] body = Encoding.UTF8.GetBytes("<title>" + Path.GetFileNameWithoutExtension(context.Request.Url.AbsolutePath) + "</title>");
                    context.Response.ContentType = "text/html; charset=utf-8";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return root;
        }
    }
}
