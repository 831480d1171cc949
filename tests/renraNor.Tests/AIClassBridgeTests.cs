using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using WinFormsApp17;
using Xunit;

namespace renraNor.Tests
{
    /// <summary>
    /// The AIClass bridge of the lesson and tool pages, and the site helpers of browser tabs (hi.goe sign-in,
    /// aiep ID, playentry permissions). Sites are loopback addresses on a closed port whose path names them: the load
    /// fails, the navigation still completes with its address.
    /// </summary>
    public class AIClassBridgeTests
    {
        /// <summary>
        /// Port 1 on loopback is closed, so every load fails fast but still completes with its
        /// address. The site helpers match on the path (hi.goe.go.kr/login, aiep/...), since the
        /// host is always 127.0.0.1.
        /// </summary>
        private const string Site = "http://127.0.0.1:1/";
        /// <summary>
        /// Marker of one hi.goe sign-in attempt; each attempt also runs HiCheck, so both counts
        /// equal the number of attempts.
        /// </summary>
        private const string HiRun = "window.__tgHiAutoLoginRunning = true;";
        private const string HiCheck = "window.__HI_LOGIN_CLICKED === true";

        private static string Outbox => Path.Combine(TestHome.LocalData, "AIClassStudent", "aiclass_outbox");

        [Fact]
        public void SubmitResultFromLessonPageWritesOutboxAndMarksViews()
        {
            StartFresh("12");
            WriteLesson(("html파일", "page.html"), ("교재파일", "book.pdf"), ("수업도구파일", "tool.html"));
            // As RunningForm, but webView21 is watched from before Show.
            int scriptsAtFirstLoad = -1;
            var form = Ui.Run(() =>
            {
                var f = new Form1();
                var htmlView = Priv.Get<WebView2>(f, "webView21");
                // Attached before Show so the first completion cannot be missed.
                htmlView.NavigationCompleted += (s, e) => { if (scriptsAtFirstLoad < 0) scriptsAtFirstLoad = htmlView.CoreWebView2.DocumentCreatedScripts.Count; };
                f.Show();
                return f;
            });
            try
            {
                var html = Ui.Run(() => Priv.Get<WebView2>(form, "webView21"));
                Assert.True(Ui.WaitUntil(() => html.Source?.ToString() == "https://local.app/page.html" && scriptsAtFirstLoad >= 0));
                Assert.True(Ui.WaitUntil(() => Priv.Get<WebView2>(form, "webView2ToolHtml")?.Source?.ToString() == "https://local.app/tool.html"));
                var tool = Ui.Run(() => Priv.Get<WebView2>(form, "webView2ToolHtml"));
                Assert.Equal(1, scriptsAtFirstLoad);
                foreach (var view in new[] { html, tool })
                {
                    string bridge = Ui.Run(() => Assert.Single(view.CoreWebView2.DocumentCreatedScripts));
                    Assert.Contains("\"usrName\":\"12-Kim\"", bridge);
                    Assert.Contains("\"devName\":\"3\\uD559\\uB144 2\\uBC18\"", bridge);   // "3학년 2반"
                }
                Ui.Run(() => Priv.CallAsync(form, "EnsureAIClassBridgeAsync", html));   // once per view
                Assert.Equal(1, Ui.Run(() => html.CoreWebView2.DocumentCreatedScripts.Count));

                Post(html, Msg("submitResult", "{\"activityId\":\"q1\",\"score\":3}"));
                string file = Assert.Single(Directory.GetFiles(Outbox));
                // Eight, six and three digits, then 32 lowercase hex digits.
                Assert.Matches(@"^\d{8}_\d{6}_\d{3}_[0-9a-f]{32}\.json$", Path.GetFileName(file));
                // Only the payload object is saved, not the envelope with its type.
                Assert.Equal("{\"activityId\":\"q1\",\"score\":3}", File.ReadAllText(file));
                Assert.True(Ui.WaitUntil(() => NoticeShown("답안 제출됨")));
                // The mark runs in both views, so a result sent from one page shows as submitted
                // in the other.
                Assert.Contains(Mark("q1"), Scripts(html));
                Assert.Contains(Mark("q1"), Scripts(tool));

                Post(tool, Msg("goPdfQuestion", "{\"page\":3,\"y\":120}"));
                // The tool view's message moves the book view; y does not reach the address.
                Assert.True(Ui.WaitUntil(() => Priv.Get<WebView2>(form, "webView22").Source.ToString().EndsWith("/cloudplatform/book.pdf#page=3")));
            }
            finally
            {
                // The form was built here rather than by RunningForm, so its teardown is done by
                // hand.
                Ui.Run(() =>
                {
                    Priv.Call(form, "DisposePdfClassIntegration");
                    form.Dispose();
                });
            }
        }

        [Fact]
        public void SubmitResultPayloadFallbacksAndFailingWrite()
        {
            // No serveraddr.bin is written.
            StartFresh(null);
            using (var run = StartLesson(("html파일", "page.html")))
            {
                var html = run.Get<WebView2>("webView21");
                Assert.True(Ui.WaitUntil(() => html.CoreWebView2?.DocumentCreatedScripts.Count == 1));
                // Without serveraddr.bin the student is the user name.
                Assert.Contains("\"usrName\":\"" + Environment.UserName + "\"", Ui.Run(() => html.CoreWebView2.DocumentCreatedScripts[0]));

                // No payload: the message is its own; a quote in activityId is escaped.
                string own = "{\"type\":\"AIClass.submitResult\",\"activityId\":\"a'b\"}";
                Assert.Equal(own, Submit(html, own));
                // The quote is backslash-escaped, so it cannot end the single-quoted localStorage
                // key.
                Assert.Contains(Mark("a\\'b"), Scripts(html));
                // No activityId marks "default"; a non-string one is saved but not marked.
                Submit(html, Msg("submitResult", "{\"score\":1}"));
                Assert.Contains(Mark("default"), Scripts(html));
                // A non-string activityId adds no script, so the count must not change.
                int count = Scripts(html).Count;
                Assert.Equal("{\"activityId\":5}", Submit(html, Msg("submitResult", "{\"activityId\":5}")));
                Assert.Equal(count, Scripts(html).Count);

                // A file in the outbox folder's place makes the write fail.
                Directory.Delete(Outbox, true);
                File.WriteAllText(Outbox, "");
                Post(html, Msg("submitResult", "{\"activityId\":\"q9\"}"));
                Assert.True(Ui.WaitUntil(() => NoticeShown("답안 제출 저장 실패")));
                Assert.Equal("", File.ReadAllText(Outbox));
            }
        }

        [Fact]
        public void GoPdfQuestionClampsPageAndKeepsUrlBook()
        {
            StartFresh("12");
            using (var run = StartLesson(("html파일", "page.html"), ("교재파일", "book.pdf")))
            {
                var html = run.Get<WebView2>("webView21");
                var book = run.Get<WebView2>("webView22");
                Assert.True(Ui.WaitUntil(() => html.CoreWebView2 != null && book.Source?.ToString().Contains("book.pdf") == true));
                // 0 and negative pages clamp to 1, the string "4" is read as 4, and 2.5 is not a
                // whole page, so it gives 1.
                foreach (var (payload, page) in new[] { ("{\"page\":0}", 1), ("{\"page\":-4,\"y\":9}", 1), ("{\"page\":\"4\"}", 4), ("{\"page\":2.5}", 1) })
                {
                    Post(html, Msg("goPdfQuestion", payload));
                    // The payload names the failing case.
                    Assert.True(Ui.WaitUntil(() => book.Source.ToString().EndsWith("/cloudplatform/book.pdf#page=" + page)), payload);
                }

                // With an http book address the page goes onto that address instead of
                // /cloudplatform/, and a page on the message itself, without payload, is used.
                Ui.Run(() => Priv.Set(run.Form, "conPdf", Site + "b/book.pdf"));
                Post(html, "{\"type\":\"AIClass.goPdfQuestion\",\"page\":2}");
                Assert.True(Ui.WaitUntil(() => book.Source.ToString() == Site + "b/book.pdf#page=2"));
            }
        }

        [Fact]
        public void HiLearningTabRunsEscapedSignInScriptTenTimes()
        {
            StartFresh("07");
            // A quote and a backslash in the password and a quote in the school name; the expected
            // lines at the end show each escaped.
            SetReg(("hi.goe", "pw'1\\x"), ("HiLearningSchoolId", "S1"), ("HiLearningSchoolName", "한빛'초"));
            using (var run = StartLesson(("html파일", "page.html"), ("인터넷파일", Site + "hi.goe.go.kr/login")))
            {
                WebView2 tab = null;
                // The lesson page is under local.app, so the only loopback view is the internet
                // tab.
                Assert.True(Ui.WaitUntil(() => (tab = Descendants(run.Form).OfType<WebView2>().FirstOrDefault(v => v.Source?.Host == "127.0.0.1")) != null));
                // The test relies on this script running only after the ten attempts; up to 15
                // seconds are allowed.
                Assert.True(Ui.WaitUntil(() => tab.CoreWebView2.ExecutedScripts.Any(s => s.Contains("getElementById('hi-hide-ui'); if(s) s.remove()")), 15000));

                var scripts = Scripts(tab);
                Assert.Equal(10, scripts.Count(s => s.Contains(HiRun)));
                Assert.Equal(10, scripts.Count(s => s == HiCheck));
                string hi = scripts.First(s => s.Contains(HiRun));
                // Grade, class and number come from serveraddr.bin; "07" becomes 7번.
                foreach (string line in new[] { "SchoolID = 'S1';", "SchoolName = '한빛\\'초';", "Grade = '3학년';", "Class = '2반';", "Num = '7번';", "PW = 'pw\\'1\\\\x';" })
                    Assert.Contains("var target" + line, hi);
            }
        }

        [Fact]
        public void HiLearningWithoutSchoolOrOnTodayRunsNoSignInLoop()
        {
            StartFresh("12");
            using (var run = StartLesson(("html파일", "page.html")))
            {
                // Set after the lesson starts; each new helper view reads the values when it is
                // set up.
                SetReg(("hi.goe", "base"), ("hi.goe.personal", "my'pw"), ("use_personal_pw", "1"));
                // No school: the password script runs once, with the personal password escaped.
                var scripts = Settled(NewHelperView(run, Site + "hi.goe.go.kr/login"));
                Assert.Single(scripts, s => s.Contains("ns.call(pw, 'my\\'pw')"));
                Assert.DoesNotContain(scripts, s => s.Contains(HiRun) || s == HiCheck);

                // A blank personal password falls back to hi.goe; no password at all runs nothing.
                SetReg(("hi.goe.personal", " "));
                Assert.Single(Settled(NewHelperView(run, Site + "hi.goe.go.kr/login")), s => s.Contains("ns.call(pw, 'base')"));
                using (RegistryKey key = TestHome.Clf())
                    key.DeleteValue("hi.goe");
                // With neither password present, no password script runs.
                Assert.DoesNotContain(Settled(NewHelperView(run, Site + "hi.goe.go.kr/login")), s => s.Contains("ns.call(pw"));

                // With a school, a "today" address runs no sign-in script.
                SetReg(("hi.goe", "base"), ("HiLearningSchoolId", "S1"));
                scripts = Settled(NewHelperView(run, Site + "hi.goe.go.kr/today"));
                Assert.DoesNotContain(scripts, s => s.Contains(HiRun) || s.Contains("ns.call(pw"));
            }
        }

        [Fact]
        public void AiepTabRunsTenTimesAndKeepsIdUntilStudentMainPage()
        {
            StartFresh("12");
            using (var run = StartLesson(("html파일", "page.html")))
            {
                SetReg(("aiepID", "old'id"), ("hi.goe", "pw"));
                WebView2 view = NewHelperView(run, Site + "aiep/gbe/login");
                // After ten scripts, the pause gives an eleventh time to appear, so the count of
                // exactly ten is meaningful.
                Assert.True(Ui.WaitUntil(() => view.CoreWebView2?.ExecutedScripts.Count >= 10, 15000));
                Thread.Sleep(800);
                var scripts = Scripts(view);
                Assert.Equal(10, scripts.Count(s => s.Contains("postMessage('aiepTempId|' + val)")));
                // The first attempt fills in the stored ID with its quote escaped.
                Assert.Contains("inputAndTrigger(idEl, 'old\\'id');", scripts[0]);

                // The captured ID is trimmed to "stu07"; a blank one does not replace it.
                Ui.Run(() => view.CoreWebView2.SimulateWebMessageAsString("aiepTempId| stu07 "));
                Ui.Run(() => view.CoreWebView2.SimulateWebMessageAsString("aiepTempId|  "));   // blank: the capture stays
                NavigateAndSettle(view, Site + "aiep/gbe/other");
                // The capture is saved only on mainStdntEl.do.
                Assert.Equal("old'id", RegValue("aiepID"));
                NavigateAndSettle(view, Site + "aiep/gbe/mainStdntEl.do");
                Assert.Equal("stu07", RegValue("aiepID"));

                // The capture is used once.
                SetReg(("aiepID", "kept"));
                // The capture was cleared after saving, so this visit leaves "kept" alone.
                NavigateAndSettle(view, Site + "aiep/gbe/mainStdntEl.do?x=1");
                Assert.Equal("kept", RegValue("aiepID"));
            }
        }

        [Fact]
        public void PlayentryGetsMicrophoneAndCameraOnly()
        {
            StartFresh("12");
            using (var run = StartLesson(("html파일", "page.html")))
            {
                WebView2 view = NewHelperView(run, Site + "playentry.org/ws");
                Assert.Single(Settled(view), s => s.Contains("getUserMedia({ audio: true })"));
                var mic = CoreWebView2PermissionKind.Microphone;
                var cam = CoreWebView2PermissionKind.Camera;
                // Only microphone and camera are allowed, and only for playentry.org and its
                // subdomains. Allowed requests come back as Allow and handled; the rest stay
                // Default and unhandled.
                foreach (var (kind, host, allowed) in new[]
                {
                    (mic, "playentry.org/ws", true), (cam, "space.playentry.org", true), (CoreWebView2PermissionKind.Geolocation, "playentry.org", false),
                    (mic, "notplayentry.org", false), (cam, "example.org/playentry.org", false),
                })
                {
                    var args = Ui.Run(() => view.CoreWebView2.SimulatePermissionRequest(kind, "https://" + host));
                    Assert.Equal((allowed ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Default, allowed), (args.State, args.Handled));
                }
            }
        }

        private static void StartFresh(string number)
        {
            TestHome.Reset();
            if (number == null) return;
            Directory.CreateDirectory(TestHome.LocalData);
            File.WriteAllLines(Path.Combine(TestHome.LocalData, "serveraddr.bin"), new[] { "server", "port", "3", "2", number, "Kim" });
        }

        private static RunningForm StartLesson(params (string Name, string Value)[] elements)
        {
            WriteLesson(elements);
            return new RunningForm();
        }

        private static void WriteLesson(params (string Name, string Value)[] elements)
        {
            var xml = new Dictionary<string, string> { { "제목", "수업" } };
            foreach (var e in elements) xml[e.Name] = e.Value;
            // Every lesson zip holds all three files, whichever ones the XML names.
            TestHome.WriteLessonZip(xml, ("page.html", "<title>수업</title>"), ("tool.html", "<title>도구</title>"), ("book.pdf", "%PDF-1.4"));
        }

        private static string Msg(string type, string payload) => "{\"type\":\"AIClass." + type + "\",\"payload\":" + payload + "}";

        private static string Mark(string id) => "try{localStorage.setItem('AIClass.submitted." + id + "','1');}catch(e){}";

        private static void Post(WebView2 view, string json) => Ui.Run(() => view.CoreWebView2.SimulateWebMessageAsJson(json));

        private static List<string> Scripts(WebView2 view) => Ui.Run(() => view.CoreWebView2.ExecutedScripts.ToList());

        private static string Submit(WebView2 view, string json)
        {
            // The outbox is emptied first, so Assert.Single finds the file of this post.
            if (Directory.Exists(Outbox)) Directory.Delete(Outbox, true);
            Post(view, json);
            return File.ReadAllText(Assert.Single(Directory.GetFiles(Outbox)));
        }

        private static bool NoticeShown(string text) =>
            Application.OpenForms.OfType<NotificationForm>().Any(f => f.Controls.OfType<Label>().Any(l => l.Text == text));

        private static void SetReg(params (string Name, string Value)[] values)
        {
            using (RegistryKey key = TestHome.Clf())
                foreach (var v in values) key.SetValue(v.Name, v.Value);
        }

        private static string RegValue(string name)
        {
            using (RegistryKey key = TestHome.Clf())
                return Convert.ToString(key.GetValue(name));
        }

        private static IEnumerable<Control> Descendants(Control c) => c.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(Descendants(k)));

        // A view set up by InitializeTabWebViewAsync, in the form but in no tab.
        private static WebView2 NewHelperView(RunningForm run, string url)
        {
            return Ui.Run(() =>
            {
                var view = new WebView2 { Visible = false };
                run.Form.Controls.Add(view);
                // The task is discarded; the tests wait on executed scripts instead. The view
                // belongs to no tab.
                _ = Priv.CallAsync(run.Form, "InitializeTabWebViewAsync", view, url, 0);
                return view;
            });
        }

        private static List<string> Settled(WebView2 view)
        {
            Assert.True(Ui.WaitUntil(() => view.CoreWebView2?.ExecutedScripts.Count > 0));
            // The pause lets later scripts run, so assertions that a script is absent mean
            // something.
            Thread.Sleep(1500);
            return Scripts(view);
        }

        private static void NavigateAndSettle(WebView2 view, string url)
        {
            Ui.Run(() => view.Source = new Uri(url));
            Assert.True(Ui.WaitUntil(() => view.Source.ToString() == url));
            // The pause gives the completion handlers time to write the registry.
            Thread.Sleep(300);
        }
    }
}
