/*
 * Tests drive Form1's internet tab on the UI thread through Ui.Run and reach its private members
 * by reflection through Priv. The pages come from one loopback HttpListener site that the class
 * starts once, in its static Site field. Each test goes through StartLesson, which writes registry
 * values and a lesson zip naming Site + "a", then waits until the first tab is titled "a".
 * Navigation, tab creation and registry polling finish asynchronously, so assertions poll with
 * Ui.WaitUntil or sleep briefly. Hits counts requests per page so a reload of an unchanged address
 * can be detected.
 */
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using renraNor;
using Xunit;

namespace renraNor.Tests
{
    /// <summary>The internet tab WebSetup builds for a lesson with 인터넷파일: toolbar, address box, tabs.</summary>
    public class BrowserTabTests
    {
        /// <summary>
        /// Request counts per unescaped path name; the listener thread writes them while tests
        /// read. The indexer throws on a missing key, so a name is read only after its page has
        /// loaded.
        /// </summary>
        private static readonly ConcurrentDictionary<string, int> Hits = new ConcurrentDictionary<string, int>();
        private static readonly string Site = StartSite();
        /// <summary>
        /// Prefix the address box is expected to fall back to when the typed text is searched
        /// rather than opened.
        /// </summary>
        private const string Searcher = "https://search.naver.com/search.naver?query=";

        [Fact]
        public void ToolbarMovesThroughHistoryRefreshesAndGoesHome()
        {
            using (var run = StartLesson(teacher: true, second: "book.pdf"))
            {
                Form1 form = run.Form;
                // Navigating the current tab from a to b gives it a one-step history, so back must
                // become enabled.
                Ui.Run(() => Priv.Call(form, "UpdateCurrentTab", Site + "b"));
                Assert.True(Ui.WaitUntil(() => Selected(form) == "b" && Button(form, "backButton").Enabled));

                Ui.Run(() => Button(form, "backButton").PerformClick());
                // After going back to a, forward is enabled and back is not, since a is the start
                // of the history.
                Assert.True(Ui.WaitUntil(() => Selected(form) == "a" && Button(form, "forwardButton").Enabled && !Button(form, "backButton").Enabled));
                Ui.Run(() => Button(form, "forwardButton").PerformClick());
                Assert.True(Ui.WaitUntil(() => Selected(form) == "b" && !Button(form, "forwardButton").Enabled));

                // A refresh keeps the same address, so it is detected by the server's counter for
                // b rising.
                int loads = Hits["b"];
                Ui.Run(() => Button(form, "refreshButton").PerformClick());
                Assert.True(Ui.WaitUntil(() => Hits["b"] > loads));

                Ui.Run(() => Button(form, "homeButton").PerformClick());
                // Home returns to the lesson's first address; both the tab title and the view's
                // source are checked.
                Assert.True(Ui.WaitUntil(() => Selected(form) == "a" && SelectedView(form).Source.AbsoluteUri == Site + "a"));
            }
        }

        [Fact]
        public void AddressBoxFollowsTheAddressRulesAndKeepsAMonthOfHistory()
        {
            // The history file is seeded after the reset, and the lesson then starts with reset:
            // false so the seeded file survives.
            TestHome.Reset();
            string history = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "renraNor.exe.WebView2", "EBWebView", "history.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(history));
            // Lines are url|yyyyMMdd; the 40-day-old entry must be dropped and the 5-day-old one
            // kept.
            File.WriteAllLines(history, new[] { "http://old.example/|" + Day(-40), "http://recent.example/|" + Day(-5) });
            using (var run = StartLesson(teacher: true, reset: false))
            {
                Form1 form = run.Form;
                var box = Ui.Run(() => Priv.Get<ToolStripTextBox>(form, "urlTextBox"));
                Assert.True(Ui.Run(() => box.Available && Button(form, "goButton").Available));
                Assert.True(Ui.WaitUntil(() => box.AutoCompleteCustomSource.Contains("http://recent.example/")));
                Assert.False(Ui.Run(() => box.AutoCompleteCustomSource.Contains("http://old.example/")));
                // The expired entry is removed from the file itself, not only left out of
                // autocomplete.
                Assert.DoesNotContain(File.ReadAllLines(history), l => l.StartsWith("http://old.example/"));

                // An IPv4 address opens over http, a dotted number and a name that does not resolve are
                // searched, a name that resolves opens; each visit is written as url|yyyyMMdd.
                string local = Site.Replace("127.0.0.1", "localhost") + "c";
                var cases = new[]
                {
                    ("127.0.0.1", "http://127.0.0.1/", "http://127.0.0.1"),
                    ("3.14", Searcher + "3.14", Searcher + "3.14"),
                    ("nosuchhost.invalid", Searcher + "nosuchhost.invalid", Searcher + "nosuchhost.invalid"),
                    (local, local, local),
                };
                foreach (var (typed, opened, recorded) in cases)
                {
                    Ui.Run(() =>
                    {
                        box.Text = typed;
                        Button(form, "goButton").PerformClick();
                    });
                    Assert.True(Ui.WaitUntil(() => SelectedView(form).Source.AbsoluteUri == opened), typed);
                    // Each visit appends a line dated today, e.g. the search for 3.14 is recorded
                    // as Searcher + "3.14" followed by |yyyyMMdd.
                    Assert.True(Ui.WaitUntil(() => File.ReadAllLines(history).Contains(recorded + "|" + Day(0))), typed);
                }
                // Searched addresses also reach the autocomplete list, not only opened ones.
                Assert.True(Ui.WaitUntil(() => box.AutoCompleteCustomSource.Contains(Searcher + "3.14")));
            }
        }

        [Fact]
        public void PlusTabAndPageNewWindowsOpenTabsButBlockedOnesDoNot()
        {
            using (var run = StartLesson(teacher: true))
            {
                Form1 form = run.Form;
                // The mouse rests on "+": a move there marks its close area as hovered, as before a real click.
                TabControl tabs = Tabs(form);
                // The last page is the "+" tab; its rectangle comes from the form's map of close
                // areas keyed by TabPage.
                Rectangle plus = Ui.Run(() => Priv.Get<Dictionary<TabPage, Rectangle>>(form, "closeButtonRectangles")[tabs.TabPages[tabs.TabCount - 1]]);
                var at = new MouseEventArgs(MouseButtons.Left, 1, plus.X + plus.Width / 2, plus.Y + plus.Height / 2, 0);
                Ui.Run(() => Priv.Call(form, "tabControl_MouseMove", tabs, at));
                Ui.Run(() => Priv.Call(form, "TabControl_MouseClick", tabs, at));
                // Without a second file the strip starts as a and "+", so the new home tab makes
                // three, with "+" still last.
                Assert.True(Ui.WaitUntil(() => SelectedView(form)?.Source?.AbsoluteUri == "https://www.naver.com/" && Titles(form).Last() == "+" && Titles(form).Count == 3));

                CoreWebView2 page = Ui.Run(() => SelectedView(form).CoreWebView2);
                // A page's new-window request is handled by opening it in a tab inserted before
                // "+", giving four tabs.
                Assert.True(Ui.Run(() => page.SimulateNewWindowRequest(Site + "c.html").Handled));
                Assert.True(Ui.WaitUntil(() => Selected(form) == "c.html" && Titles(form).Last() == "+" && Titles(form).Count == 4));
                Assert.Equal(Site + "c.html", Ui.Run(() => SelectedView(form).Source.AbsoluteUri));

                // Two further window requests are made: this one is handled but must open nothing;
                // the next is left unhandled.
                Assert.True(Ui.Run(() => page.SimulateNewWindowRequest("about:blank#blocked").Handled));
                Assert.False(Ui.Run(() => page.SimulateNewWindowRequest("https://accounts.google.com/o/oauth2/auth?client=x").Handled));
                Thread.Sleep(500);
                // After a short wait the count is still four, so neither request added a tab.
                Assert.Equal(4, Titles(form).Count);

                // Held on a tab, a selection is refused with one notice, after the pop-up as at start.
                Func<int> held = () => Ui.Run(() => Application.OpenForms.OfType<WinFormsApp17.NotificationForm>().Count(f => f.Controls[0].Text == "현재 탭에 주목중입니다."));
                Assert.True(Ui.WaitUntil(() => held() == 0));
                // The flag is set only around the index change and cleared right after it; exactly
                // one notice must follow.
                Ui.Run(() => { Priv.Set(form, "suspendSelecting", true); tabs.SelectedIndex = 0; Priv.Set(form, "suspendSelecting", false); });
                Thread.Sleep(500);
                Assert.Equal(1, held());

                // A click on the strip beside the headers hits no tab and throws nothing.
                var beside = new MouseEventArgs(MouseButtons.Left, 1, Ui.Run(() => tabs.Width) - 5, 5, 0);
                // Exceptions from async void handlers are posted to the synchronization context,
                // so Thrown catches them there.
                Assert.Empty(Ui.Run(() => Thrown(() => Priv.Call(form, "TabControl_MouseClick", tabs, beside))));

                // Selecting a tab shows its address and makes it the last page.
                Ui.Run(() => tabs.SelectedIndex = 0);
                // Both the address box and lastpage take the selected tab's address.
                Assert.Equal((Site + "a", Site + "a"), Ui.Run(() => (Priv.Get<ToolStripTextBox>(form, "urlTextBox").Text, Priv.Get<string>(form, "lastpage"))));
            }
        }

        [Fact]
        public void TabsShowTitleAndIconAndCloseOnlyWhereTheRulesAllow()
        {
            TestHome.Reset();
            // inSchool is written before the form starts, and the lesson starts without reset so
            // the value survives.
            using (var key = TestHome.Clf())
                key.SetValue("inSchool", "1");
            using (var run = StartLesson(teacher: false, reset: false))
            {
                Form1 form = run.Form;
                TabControl tabs = Tabs(form);
                // In a student lesson the address box is not shown.
                Assert.False(Ui.Run(() => Priv.Get<ToolStripTextBox>(form, "urlTextBox").Available));
                Assert.True(Ui.WaitUntil(() => Priv.Get<Dictionary<TabPage, Bitmap>>(form, "tabIcons").ContainsKey(tabs.TabPages[0])));
                using (var strip = Ui.Run(() => { var b = new Bitmap(tabs.Width, tabs.Height); tabs.DrawToBitmap(b, new Rectangle(Point.Empty, b.Size)); return b; }))
                    Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), strip.GetPixel(tabs.GetTabRect(0).X + 10, tabs.GetTabRect(0).Y + tabs.GetTabRect(0).Height / 2).ToArgb());

                // Each page is titled after its path, so the strip should read a,b,통합학습창,c.
                foreach (var (url, tag) in new[] { (Site + "b", "탭"), (Site + "통합학습창", "검색|"), (Site + "c", "검색|") })
                {
                    int count = Titles(form).Count;
                    Ui.Run(() => Priv.CallAsync(form, "CreateNewTab", url, tag, false));
                    Assert.True(Ui.WaitUntil(() => Titles(form).Count == count + 1));
                }
                Assert.True(Ui.WaitUntil(() => string.Join(",", Titles(form)) == "a,b,통합학습창,c"));
                // t.bin lists the three addresses; closing c must remove only its line.
                File.WriteAllLines(TBin, new[] { Site + "a", Site + "b", Site + "c" });

                // inSchool "1": the first tab, a 부모 tab and the 통합학습창 tab stay; another tab closes.
                foreach (int index in new[] { 0, 1, 2 })
                    ClickClose(form, index);
                // Close clicks on the first three tabs leave all four in place.
                Assert.Equal(4, Titles(form).Count);
                ClickClose(form, 3);
                Assert.True(Ui.WaitUntil(() => string.Join(",", Titles(form)) == "a,b,통합학습창"));
                Assert.Equal(new[] { Site + "a", Site + "b" }, File.ReadAllLines(TBin));
                // The closed address also leaves the static openedUrls set.
                Assert.DoesNotContain(Site + "c", Priv.Get<HashSet<string>>(typeof(Form1), "openedUrls"));

                // The registry timer follows inSchool; with "0" the 부모 tab closes too.
                using (var key = TestHome.Clf())
                    key.SetValue("inSchool", "0");
                // preInSchool shows that the timer has read the new registry value before the
                // close is tried.
                Assert.True(Ui.WaitUntil(() => Priv.Get<string>(form, "preInSchool") == "0"));
                ClickClose(form, 1);
                Assert.True(Ui.WaitUntil(() => string.Join(",", Titles(form)) == "a,통합학습창"));
            }
        }

        [Fact]
        public void LocalPdfTabHasAnnotateAndZoomButtons()
        {
            TestHome.Reset();
            using (var run = StartLesson(teacher: false, reset: false, second: "book.pdf"))
            {
                Form1 form = run.Form;
                Assert.True(Ui.WaitUntil(() => Titles(form).Contains("book.pdf")));
                // Selecting the PDF tab is needed before its buttons and view are used.
                TabPage pdfTab = Ui.Run(() => Tabs(form).SelectedTab = Tabs(form).TabPages.Cast<TabPage>().First(t => t.Text.Trim() == "book.pdf"));
                var buttons = Ui.Run(() => All(pdfTab).ToList());
                Assert.Contains(buttons, c => c is Button && c.Text == "작성하기");
                Label label = buttons.OfType<Label>().Single(l => l.Text == "100%");
                WebView2 view = Ui.Run(() => (WebView2)Priv.Call(form, "FindWebView2", pdfTab));
                foreach (var (text, percent) in new[] { ("−", "90%"), ("맞춤", "100%"), ("+", "110%"), ("맞춤", "100%") })
                {
                    Ui.Run(() => buttons.OfType<Button>().Single(b => b.Text == text).PerformClick());
                    Assert.Equal(percent, Ui.Run(() => label.Text));
                    // The label and the zoom factor agree, e.g. "110%" gives 1.10, compared to
                    // three decimals.
                    Assert.Equal(int.Parse(percent.TrimEnd('%')) / 100.0, Ui.Run(() => view.ZoomFactor), 3);
                }
            }
        }

        [Fact]
        public void SearchLockInTheRegistryOpensAndClosesTheSearchTab()
        {
            using (var run = StartLesson(teacher: false))
            {
                Form1 form = run.Form;
                using (var key = TestHome.Clf())
                {
                    key.SetValue("searchUrl", Site + "search");
                    key.SetValue("searchLock", "1");
                }
                // The tab's title comes from the path "search" on the local site.
                Assert.True(Ui.WaitUntil(() => Titles(form).Contains("search")));
                Thread.Sleep(2500);
                // After several more seconds exactly one search tab exists, so repeated checks of
                // the lock do not open duplicates.
                Assert.Single(Titles(form), t => t == "search");

                using (var key = TestHome.Clf())
                    key.SetValue("searchLock", "0");
                Assert.True(Ui.WaitUntil(() => !Titles(form).Contains("search")));
                Assert.False(Priv.Get<bool>(typeof(Form1), "SearchBoxOpened"));
                // Unlocking closes the search tab, clears SearchBoxOpened and leaves only the
                // lesson tab.
                Assert.Equal(new[] { "a" }, Titles(form));
            }
        }

        // ---- helpers ----

        private static RunningForm StartLesson(bool teacher, bool reset = true, string second = null)
        {
            // Tests that seed the registry or history first pass reset: false.
            if (reset)
                TestHome.Reset();
            using (var key = TestHome.Clf())
                key.SetValue("isTeacher", teacher ? "1" : "0");
            var xml = new Dictionary<string, string> { { "제목", "인터넷 수업" }, { "인터넷파일", Site + "a" } };
            if (second != null)
                xml["인터넷파일2"] = second;
            // The zip always holds book.pdf, whose content is only a PDF header line; the lesson
            // names it only when second is given.
            TestHome.WriteLessonZip(xml, ("book.pdf", "%PDF-1.4"));
            var run = new RunningForm();
            // The first tab titled "a" means the lesson's page has loaded, so callers can start at
            // once.
            Assert.True(Ui.WaitUntil(() => Titles(run.Form).FirstOrDefault() == "a"));
            return run;
        }

        private static void ClickClose(Form1 form, int index)
        {
            Ui.Run(() =>
            {
                TabControl tabs = Tabs(form);
                tabs.SelectedIndex = index;
                Rectangle rect = tabs.GetTabRect(index);
                // The click lands 10 px in from the header's right and top edges.
                Priv.Call(form, "TabControl_MouseClick", tabs, new MouseEventArgs(MouseButtons.Left, 1, rect.Right - 10, rect.Top + 10, 0));
            });
            // Closing is given time to finish before the caller checks the strip.
            Thread.Sleep(300);
        }

        /// <summary>What an async void handler run by the action throws; it reaches the context only after the call returns.</summary>
        private static List<Exception> Thrown(Action action)
        {
            var context = new Posts();
            SynchronizationContext previous = SynchronizationContext.Current;
            // The capturing context is installed only for the call and restored in finally, even
            // if the action throws.
            SynchronizationContext.SetSynchronizationContext(context);
            try { action(); }
            finally { SynchronizationContext.SetSynchronizationContext(previous); }
            return context.Thrown;
        }

        private sealed class Posts : SynchronizationContext
        {
            public readonly List<Exception> Thrown = new List<Exception>();

            /// <summary>
            /// Only Post is overridden: each callback runs inline at once, and whatever it throws
            /// is kept rather than rethrown.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state)
            {
                try { d(state); }
                catch (Exception e) { Thrown.Add(e); }
            }
        }

        /// <summary>
        /// Depth-first: each control, then all of its descendants.
        /// </summary>
        private static IEnumerable<Control> All(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        private static string TBin => Path.Combine(TestHome.Cloud, "t.bin");

        /// <summary>
        /// Invariant culture keeps the Gregorian calendar, so the dates match the yyyyMMdd lines
        /// the form writes.
        /// </summary>
        private static string Day(int offset) => DateTime.Now.AddDays(offset).ToString("yyyyMMdd", CultureInfo.InvariantCulture);

        private static TabControl Tabs(Form1 form) => Ui.Run(() => Priv.Get<TabControl>(form, "tabControl"));

        private static ToolStripButton Button(Form1 form, string name) => Priv.Get<ToolStripButton>(form, name);

        /// <summary>
        /// Returns null when no tab is selected, which the ?. in the waiting predicates relies on.
        /// </summary>
        private static WebView2 SelectedView(Form1 form) =>
            Ui.Run(() => Tabs(form)?.SelectedTab == null ? null : (WebView2)Priv.Call(form, "FindWebView2", Tabs(form).SelectedTab));

        /// <summary>
        /// Titles are trimmed since the tab text may carry padding.
        /// </summary>
        private static string Selected(Form1 form) => Ui.Run(() => Tabs(form)?.SelectedTab?.Text.Trim());

        private static List<string> Titles(Form1 form) =>
            Ui.Run(() => Tabs(form)?.TabPages.Cast<TabPage>().Select(t => t.Text.Trim()).ToList() ?? new List<string>());

        /// <summary>A loopback site: /x has the title "x" and a red icon.</summary>
        private static string StartSite()
        {
            // Binding port 0 makes the system pick a free port, which is read and released so that
            // HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string root = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            // One 16x16 solid red PNG is kept in memory and copied out with ToArray for each
            // request.
            var icon = new MemoryStream();
            using (var bitmap = new Bitmap(16, 16))
            {
                using (var g = Graphics.FromImage(bitmap))
                    g.Clear(Color.FromArgb(255, 0, 0));
                bitmap.Save(icon, ImageFormat.Png);
            }
            var listener = new HttpListener { Prefixes = { root } };
            listener.Start();
            // The background thread does not keep the test process alive; it serves one request at
            // a time without end.
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    // The name is the path without slashes, unescaped, so an escaped Korean path
                    // such as 통합학습창 becomes the page title.
                    string name = Uri.UnescapeDataString(context.Request.Url.AbsolutePath.Trim('/'));
                    Hits.AddOrUpdate(name, 1, (_, n) => n + 1);
                    // fav.png returns the icon; any other name returns a page titled with that
                    // name and linking /fav.png as its icon.
                    byte[] body = name == "fav.png" ? icon.ToArray() : Encoding.UTF8.GetBytes("<title>" + name + "</title><link rel=\"icon\" href=\"/fav.png\">");
                    context.Response.ContentType = name == "fav.png" ? "image/png" : "text/html; charset=utf-8";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return root;
        }
    }
}
