/*
 * These tests drive renraNor's PDF class lesson from the student program's side. StudentPipe
 * serves the named pipe and sends JSON commands as "CMD|number|base64" lines. It also records what
 * renraNor writes back, such as READY|1 and base64 EVENT| lines. Each test starts with NewLesson,
 * which resets the test home, sets pdfClassPending to "1" and writes small PDF files. The form's
 * private fields and methods are then read or called through Priv to check tabs, viewers, queued
 * commands and the scripts run in the viewer. WebServer serves slow or failing pages on loopback
 * so a test can hold the viewer in a loading or failed state.
 */
using System.Collections;
using System.Globalization;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace renraNor.Tests
{
    /// <summary>The PDF class lesson; the tests play the student program's end of the pipe (as stubs/ClientStudent does).</summary>
    public class PdfClassTests
    {
        [Fact]
        public void LessonOpensTakesAViewAndClosesThroughThePipe()
        {
            // NewLesson leaves pdfClassPending at "1"; once the lesson has opened, the test
            // expects it to read "0".
            string pdf = NewLesson();
            using (var pipe = new StudentPipe())
            {
                // Sent before renraNor connects: they arrive while its shell is still being built.
                pipe.Send(131, OpenJson("s1", pdf, "r1"));
                // Command 135 carries a view: page, scroll fraction, zoom, follow, visible ratio
                // and playing flag. The assertion below expects these in that order as the
                // arguments of pdfClassSetView.
                pipe.Send(135, "{\"sessionId\":\"s1\",\"page\":2,\"scroll\":0.25,\"zoom\":1.5,\"follow\":true,\"visibleRatio\":0.5,\"isPlaying\":true}");
                // The current culture is saved first so that the finally block can put it back
                // even if an assertion fails.
                CultureInfo culture = Ui.Run(() => CultureInfo.CurrentCulture);
                // de-DE writes decimals with a comma, so seeing "0.25" and "1.5" in the script
                // proves the numbers are formatted independently of culture.
                Ui.Run(() => CultureInfo.CurrentCulture = new CultureInfo("de-DE"));
                try
                {
                    // The form is created only after both commands have been sent, so they sit
                    // buffered in StudentPipe until renraNor connects.
                    using (var run = new RunningForm())
                    {
                        // After the page is loaded: the open's own view, then the view sent with it (numbers in invariant form).
                        Assert.True(Ui.WaitUntil(() => Scripts(run).Count(s => s.Contains("pdfClassSetView(")) == 2));
                        List<string> scripts = Ui.Run(() => Scripts(run));
                        string[] views = scripts.Where(s => s.Contains("pdfClassSetView(")).ToArray();
                        // The open payload gives only page 1 and follow true; scroll, zoom,
                        // visible ratio and playing flag come out as 0, 1, 0 and null.
                        Assert.Contains("window.pdfClassSetView(1,0,1,true,0,null)", views[0]);
                        Assert.Contains("window.pdfClassSetView(2,0.25,1.5,true,0.5,true)", views[1]);
                        // The bridge-ready script has to run before the first view is set.
                        Assert.True(scripts.FindIndex(s => s.Contains("pdfClassBridgeReady")) < scripts.IndexOf(views[0]));
                        Assert.True(pipe.WaitFor(l => l == "READY|1"));
                        Assert.Equal(("tab_pdf_class", pdf), Ui.Run(() => (Tabs(run).SelectedTab.Name, Viewer(run).Source.AbsoluteUri)));
                        // t.bin holds one PDF_CLASS line per open lesson, made of the session id
                        // and the PDF URL.
                        Assert.Equal(new[] { "PDF_CLASS|s1|" + pdf }, PdfClassLines());
                        using (var key = TestHome.Clf())
                            Assert.Equal("0", key.GetValue("pdfClassPending"));

                        // Command 132 closes session s1: the tab goes, the form hides and the
                        // PDF_CLASS line is removed.
                        pipe.Send(132, "{\"sessionId\":\"s1\"}");
                        Assert.True(Ui.WaitUntil(() => Tabs(run).TabCount == 0 && !run.Form.Visible));
                        Assert.Empty(PdfClassLines());
                    }
                }
                finally
                {
                    Ui.Run(() => CultureInfo.CurrentCulture = culture);
                }
            }
        }

        [Fact]
        public void SamePlanFoldsANewSessionAnotherPlanReplacesItAndAStrangeCloseIsIgnored()
        {
            string pdf = NewLesson();
            using (var pipe = new StudentPipe())
            using (var run = new RunningForm())
            {
                // Waiting for READY|1 means later commands go straight down the live pipe instead
                // of being buffered.
                Assert.True(pipe.WaitFor(l => l == "READY|1"));
                // The layout is captured before any lesson so that it can be compared after the
                // lesson closes.
                string layout = Ui.Run(() => Layout(run));
                pipe.Send(131, OpenJson("s1", pdf, "r1", ",\"fusionPlanId\":\"p1\""));
                Assert.True(Ui.WaitUntil(() => run.Get<bool>("_pdfClassReady")));
                TabPage lessonTab = run.Get<TabPage>("_pdfClassTab");

                // s2 shares fusionPlanId p1 with s1. It therefore folds into s1: the same tab and
                // session id stay, and s2 is recorded as an alias of s1.
                pipe.Send(131, OpenJson("s2", pdf, "r1", ",\"fusionPlanId\":\"p1\""));
                // A close for a session that was never opened must change nothing.
                pipe.Send(132, "{\"sessionId\":\"other\"}");
                // A view addressed to the alias s2 still reaches the viewer, as page 7.
                pipe.Send(135, "{\"sessionId\":\"s2\",\"page\":7}");
                Assert.True(Ui.WaitUntil(() => Scripts(run).Any(s => s.Contains("pdfClassSetView(7,"))));
                Assert.Same(lessonTab, run.Get<TabPage>("_pdfClassTab"));
                Assert.Equal("s1", run.Get<string>("_pdfClassSessionId"));
                Assert.Equal("s1", run.Get<Dictionary<string, string>>("_pdfClassSessionAliases")["s2"]);
                Assert.Equal(new[] { "PDF_CLASS|s1|" + pdf }, PdfClassLines());

                // A different plan, p2, replaces the lesson. The old tab is disposed, the aliases
                // are cleared, one tab remains and t.bin names s3.
                pipe.Send(131, OpenJson("s3", pdf, "r1", ",\"fusionPlanId\":\"p2\""));
                Assert.True(Ui.WaitUntil(() => run.Get<string>("_pdfClassSessionId") == "s3" && run.Get<bool>("_pdfClassReady")));
                Assert.Equal(1, Ui.Run(() => Tabs(run).TabCount));
                Assert.True(lessonTab.IsDisposed);
                Assert.Empty(run.Get<Dictionary<string, string>>("_pdfClassSessionAliases"));
                Assert.Equal(new[] { "PDF_CLASS|s3|" + pdf }, PdfClassLines());

                // The lesson was opened into an empty workspace: its end hides the window and puts the layout back.
                pipe.Send(132, "{\"sessionId\":\"s3\"}");
                Assert.True(Ui.WaitUntil(() => Tabs(run).TabCount == 0 && !run.Form.Visible));
                // Layout joins the split collapse flags, toolstrip visibility and the panel's
                // dock, size and scroll into one string, so any change shows as a mismatch.
                Assert.Equal(layout, Ui.Run(() =>
                {
                    run.Form.Show(); // Visible reads false on every child of a hidden form
                    return Layout(run);
                }));
            }
        }

        [Fact]
        public void AnOpenWhileTheLastOneStartsTakesItsPlace()
        {
            string pdf = NewLesson();
            using (var pipe = new StudentPipe())
            using (var run = new RunningForm())
            {
                Assert.True(pipe.WaitFor(l => l == "READY|1"));
                // Queued together: the second replaces the first while that one waits for its view.
                Ui.Run(() =>
                {
                    // Both posts run in one call, so the second open is queued before the first
                    // can finish loading. s2 with plan p2 is expected to take over.
                    Priv.Call(run.Form, "PostPdfClassCommandToUi", (byte)131, OpenJson("s1", pdf, "r1", ",\"fusionPlanId\":\"p1\""));
                    Priv.Call(run.Form, "PostPdfClassCommandToUi", (byte)131, OpenJson("s2", pdf, "r1", ",\"fusionPlanId\":\"p2\""));
                });
                Assert.True(Ui.WaitUntil(() => run.Get<string>("_pdfClassSessionId") == "s2" && run.Get<bool>("_pdfClassReady")));
                // The pause gives any work left over from s1 time to surface as an extra tab or
                // viewer before the counts are checked.
                Thread.Sleep(500);
                Assert.Equal(1, Ui.Run(() => Tabs(run).TabCount));
                // Exactly one resource viewer must remain, and its WebView must be the form's
                // current lesson viewer.
                Assert.Same(Ui.Run(() => Viewer(run)), Ui.Run(() => Priv.Get<WebView2>(Viewers(run).Values.Cast<object>().Single(), "WebView")));
                Assert.DoesNotContain("PDF Class operation failed.", File.ReadAllText(Path.Combine(TestHome.LocalData, "AIClass", "pdfclass-debug.log")));
            }
        }

        [Fact]
        public void NewResourceAddsAViewerTheStudentMaySwitchAndFollowBringsBackTheTeachersOne()
        {
            string pdf = NewLesson();
            string pdf2 = pdf.Replace("book.pdf", "book2.pdf");
            // The tabs fragment lists resources r1 and r2 and allows the student to navigate
            // between them freely.
            string tabs = ",\"fusionTabs\":[" + Tab("r1", "교재") + "," + Tab("r2", "학습지") + "],\"fusionStudentNavigationAllowed\":true";
            using (var pipe = new StudentPipe())
            using (var run = new RunningForm())
            {
                Assert.True(pipe.WaitFor(l => l == "READY|1"));
                pipe.Send(131, OpenJson("s1", pdf, "r1", ",\"fusionTabs\":[" + Tab("r1", "교재") + "]"));
                Assert.True(Ui.WaitUntil(() => run.Get<bool>("_pdfClassReady")));
                string open = OpenJson("s1", pdf2, "r2", "");
                // Expected classification: the same session and resource gives "switch", the same
                // session with a new resource gives "add", another session gives "open", and no
                // resource id gives "".
                Assert.Equal(("switch", "add", "open", ""), Ui.Run(() => (ResourceAction(run, OpenJson("s1", pdf, "r1", "")), ResourceAction(run, open),
                    ResourceAction(run, OpenJson("s9", pdf2, "r2", "")), ResourceAction(run, OpenJson("s1", pdf2, null, "")))));

                // The teacher adds r2 while the student may move freely: r2 loads hidden, the student stays on r1.
                pipe.Send(131, open.Replace(",\"page\"", tabs + ",\"page\""));
                Assert.True(Ui.WaitUntil(() => Viewers(run).Count == 2 && Priv.Get<bool>(Viewers(run)["r2"], "Ready")));
                var labels = run.Get<Dictionary<string, Label>>("_pdfClassResourceTabLabels");
                // The r2 label is visible, and its text is "PDF " followed by the tab title.
                Assert.Equal((true, "PDF 학습지"), Ui.Run(() => (labels["r2"].Parent.Visible, labels["r2"].Text)));
                Assert.Equal("r1", ShownResource(run));

                // Clicking the label is allowed to move the student to r2 because navigation is
                // allowed.
                Ui.Run(() => Priv.Call(labels["r2"], "OnClick", EventArgs.Empty));
                Assert.Equal("r2", ShownResource(run));

                // The teacher goes back to r1: the student keeps r2 until a view asks to follow.
                pipe.Send(131, OpenJson("s1", pdf, "r1", tabs));
                Assert.True(Ui.WaitUntil(() => run.Get<string>("_pdfClassTeacherActiveResourceId") == "r1"));
                Assert.Equal("r2", ShownResource(run));
                // A view with follow true pulls the student back to the teacher's resource.
                pipe.Send(135, "{\"sessionId\":\"s1\",\"page\":3,\"follow\":true}");
                Assert.True(Ui.WaitUntil(() => ShownResource(run) == "r1"));
                // After following, a click on r2 leaves r1 shown.
                Ui.Run(() => Priv.Call(labels["r2"], "OnClick", EventArgs.Empty));
                Assert.Equal("r1", ShownResource(run));
            }
        }

        [Fact]
        public void CommandsWaitForTheViewerFocusAndHeartbeatKeepingOnlyTheNewest()
        {
            NewLesson();
            using (var web = new WebServer())
            using (var pipe = new StudentPipe())
            using (var run = new RunningForm())
            {
                Assert.True(pipe.WaitFor(l => l == "READY|1"));
                // The slow URL keeps the viewer loading for 3 s, so the commands below pile up in
                // _pdfClassPending.
                pipe.Send(131, OpenJson("s1", web.Url("/slow/book"), "r1"));
                // One at a time, each once the one before is queued, while the page is still loading.
                foreach (var (command, json) in new[] { (133, "{\"n\":1}"), (135, "{\"page\":3}"), (133, "{\"n\":2}"), (134, "{\"n\":1}"),
                    (137, "{\"n\":1}"), (134, "{\"n\":2}"), (139, "{\"n\":1}") })
                {
                    // Each send waits until the queue has an entry, then until the newest entry is
                    // its own payload, so the queue order is fixed.
                    Assert.True(Ui.WaitUntil(() => Pending(run).Count > 0));
                    pipe.Send(command, json);
                    Assert.True(Ui.WaitUntil(() => Pending(run).Last().Payload == json));
                }
                // For 133 and 134, a newer command drops the queued one with the same number and
                // is appended at the end. That is why 133 n:2 lands after the page-3 view. The
                // open's own view is the first 135 entry, labelled "page 1" because its payload
                // holds pdfUrl.
                Assert.Equal(new[] { "135 page 1", "135 {\"page\":3}", "133 {\"n\":2}", "137 {\"n\":1}", "134 {\"n\":2}", "139 {\"n\":1}" },
                    Ui.Run(() => Pending(run)).Select(p => p.Command + " " + (p.Payload.Contains("\"pdfUrl\"") ? "page 1" : p.Payload)));
                // Queueing commands must not restart the navigation: the slow page is fetched
                // once.
                Assert.Equal(1, web.Count("/slow/book"));

                Assert.True(Ui.WaitUntil(() => Scripts(run).Any(s => s.Contains("pdfClassAddStroke"))));
                string[] expected = { "pdfClassBridgeReady", "pdfClassSetView(1,", "pdfClassSetView(3,", "pdfClassAddStroke({\"n\":1})" };
                // Each script is mapped to the first key it contains and the rest are dropped, so
                // the four keys must appear in exactly this order.
                Assert.Equal(expected, Ui.Run(() => Scripts(run)).Select(s => expected.FirstOrDefault(s.Contains)).Where(k => k != null));
            }
        }

        [Fact]
        public void ACompletionOfASupersededNavigationIsStaleAndAFailedLoadIsTriedOnceMore()
        {
            NewLesson();
            using (var web = new WebServer())
            using (var pipe = new StudentPipe())
            using (var run = new RunningForm())
            {
                Assert.True(pipe.WaitFor(l => l == "READY|1"));
                pipe.Send(131, OpenJson("s1", web.Url("/slow/a"), "r1"));
                Assert.True(Ui.WaitUntil(() => web.Count("/slow/a") == 1));
                CoreWebView2 core = Ui.Run(() => Viewer(run).CoreWebView2);
                // The first navigation of the lesson gets id 1.
                Assert.Equal(1ul, run.Get<ulong>("_pdfClassNavigationId"));

                // The runtime reports a newer navigation's start before the superseded one completes.
                object newer = Activator.CreateInstance(typeof(CoreWebView2NavigationStartingEventArgs), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { web.Url("/slow/b"), 2ul }, null);
                Ui.Run(() => Priv.Call(run.Form, "PdfClassNavigationStarting", core, newer));
                // The server sets the title to the path, so this title means the superseded
                // /slow/a load has completed.
                Assert.True(Ui.WaitUntil(() => core.DocumentTitle == "/slow/a"));
                Thread.Sleep(300);
                // That completion is stale: the lesson must not become ready and no view may be
                // set.
                Assert.False(run.Get<bool>("_pdfClassReady"));
                Assert.DoesNotContain(Ui.Run(() => Scripts(run)), s => s.Contains("pdfClassSetView"));

                // An address that answers with an error: one more try, then no more.
                pipe.Send(131, OpenJson("s2", web.Url("/fail"), "r1"));
                Assert.True(Ui.WaitUntil(() => web.Count("/fail") == 2));
                Thread.Sleep(3000);
                // Two requests are expected, the first and one retry. After a further 3 s there is
                // still no third.
                Assert.Equal(2, web.Count("/fail"));
                Assert.False(run.Get<bool>("_pdfClassReady"));
            }
        }

        [Fact]
        public void PageMessagesBecomeEventLinesAndClipboardAnswers()
        {
            string pdf = NewLesson();
            using (var pipe = new StudentPipe())
            using (var run = new RunningForm())
            {
                Assert.True(pipe.WaitFor(l => l == "READY|1"));
                pipe.Send(131, OpenJson("s1", pdf, "r1"));
                Assert.True(Ui.WaitUntil(() => run.Get<bool>("_pdfClassReady")));
                // Once the viewer is ready, a viewerHealth event for s1 is sent back as an EVENT
                // line.
                Assert.True(pipe.WaitFor(l => Event(l).Contains("\"kind\":\"viewerHealth\"") && Event(l).Contains("\"sessionId\":\"s1\"")));

                CoreWebView2 core = Ui.Run(() => Viewer(run).CoreWebView2);
                Ui.Run(() =>
                {
                    // The payload object must come back as an EVENT line with the Korean text and
                    // the escaped newline intact.
                    core.SimulateWebMessageAsJson("{\"type\":\"pdfClassStudentEvent\",\"payload\":{\"kind\":\"answer\",\"text\":\"한글\\n둘째 줄\"}}");
                    // A message that is not an object, and one without a payload, must produce no
                    // event. The single-event assertion below checks this.
                    core.SimulateWebMessageAsJson("\"not an object\"");
                    core.SimulateWebMessageAsJson("{\"type\":\"pdfClassStudentEvent\"}");
                    // A clipboard request is answered by a message posted to the page that carries
                    // the same requestId and a status.
                    core.SimulateWebMessageAsJson("{\"type\":\"activityBoardClipboardRequest\",\"requestId\":\"q1\"}");
                });
                Assert.True(pipe.WaitFor(l => Event(l) == "{\"kind\":\"answer\",\"text\":\"한글\\n둘째 줄\"}"));
                Assert.Single(pipe.Received, l => l.StartsWith("EVENT|") && !Event(l).Contains("viewerHealth"));
                string answer = Assert.Single(Ui.Run(() => core.PostedWebMessages.ToList()));
                Assert.Contains("\"type\":\"activityBoardClipboardResponse\",\"requestId\":\"q1\",\"status\":", answer);
            }
        }

        // ---- helpers ----

        private static string NewLesson()
        {
            TestHome.Reset();
            using (var key = TestHome.Clf())
                key.SetValue("pdfClassPending", "1");
            Directory.CreateDirectory(TestHome.Cloud);
            // The content is only a PDF header. The files exist so that file URIs to them resolve.
            File.WriteAllText(Path.Combine(TestHome.Cloud, "book.pdf"), "%PDF-1.4");
            File.WriteAllText(Path.Combine(TestHome.Cloud, "book2.pdf"), "%PDF-1.4");
            return new Uri(Path.Combine(TestHome.Cloud, "book.pdf")).AbsoluteUri;
        }

        private static string Tab(string id, string title) => "{\"resourceId\":\"" + id + "\",\"title\":\"" + title + "\",\"resourceType\":\"Pdf\"}";

        /// <summary>
        /// OpenJson("s1", u, "r1") gives
        /// {"sessionId":"s1","pdfUrl":"u","fusionActiveResourceId":"r1","fusionActiveResourceType":"Pdf","page":1,"follow":true}.
        /// A null resource leaves out both resource fields, and extra goes just before page.
        /// </summary>
        private static string OpenJson(string session, string url, string resource, string extra = "")
        {
            return "{\"sessionId\":\"" + session + "\",\"pdfUrl\":\"" + url + "\""
                + (resource == null ? "" : ",\"fusionActiveResourceId\":\"" + resource + "\",\"fusionActiveResourceType\":\"Pdf\"")
                + extra + ",\"page\":1,\"follow\":true}";
        }

        private static string Layout(RunningForm run)
        {
            var split1 = Priv.Get<SplitContainer>(run.Form, "splitContainer1");
            var split2 = Priv.Get<SplitContainer>(run.Form, "splitContainer2");
            var panel = Priv.Get<Panel>(run.Form, "paneltabcontrol");
            return string.Join(",", split1.Panel1Collapsed, split1.Panel2Collapsed, split2.Panel1Collapsed, split2.Panel2Collapsed,
                Priv.Get<Panel>(run.Form, "paneltoolstrip").Visible, panel.Dock, panel.Size, panel.AutoScroll);
        }

        private static TabControl Tabs(RunningForm run) => Priv.Get<TabControl>(run.Form, "tabControl");

        private static WebView2 Viewer(RunningForm run) => Priv.Get<WebView2>(run.Form, "_pdfClassWebView");

        /// <summary>
        /// This is a snapshot copy of the queue, so callers can inspect it without holding onto the
        /// form's own collection.
        /// </summary>
        private static List<(byte Command, string Payload)> Pending(RunningForm run) =>
            Priv.Get<Queue<(byte Command, string Payload)>>(run.Form, "_pdfClassPending").ToList();

        /// <summary>
        /// It returns an empty list while the viewer or its core does not exist yet, so the wait
        /// loops can poll from the start.
        /// </summary>
        private static List<string> Scripts(RunningForm run) => Viewer(run)?.CoreWebView2?.ExecutedScripts.ToList() ?? new List<string>();

        private static IDictionary Viewers(RunningForm run) => Priv.Get<IDictionary>(run.Form, "_pdfClassResourceViewers");

        /// <summary>
        /// Split('"') on OpenJson output gives "{", "sessionId", ":", "s1", …, so index 3 is the
        /// session id.
        /// </summary>
        private static string ResourceAction(RunningForm run, string payload) =>
            (string)Priv.Call(run.Form, "ResolvePdfClassResourceAction", payload, payload.Split('"')[3]);

        /// <summary>The resource whose viewer is the active one and the only one shown.</summary>
        private static string ShownResource(RunningForm run) => Ui.Run(() =>
        {
            // The result is the keys of visible viewers joined by commas, so it equals "r1" only
            // when r1 alone is visible.
            var shown = Viewers(run).Keys.Cast<string>().Where(k => Priv.Get<WebView2>(Viewers(run)[k], "WebView").Visible).ToList();
            return shown.Count == 1 && Priv.Get<WebView2>(Viewers(run)[shown[0]], "WebView") == Viewer(run) ? shown[0] : string.Join(",", shown);
        });

        private static string[] PdfClassLines() =>
            File.ReadAllLines(Path.Combine(TestHome.Cloud, "t.bin")).Where(l => l.StartsWith("PDF_CLASS|")).ToArray();

        /// <summary>
        /// "EVENT|" is 6 characters; the rest is base64 of UTF-8 text. Any other line gives "".
        /// </summary>
        private static string Event(string line) =>
            line.StartsWith("EVENT|") ? Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(6))) : "";

        /// <summary>Plays the student program's end of the PDF class pipe: lines sent before renraNor connects wait for it.</summary>
        private sealed class StudentPipe : IDisposable
        {
            /// <summary>
            /// _pending buffers lines sent before a connection. It is also the lock that guards
            /// _received, _writer and _server.
            /// </summary>
            private readonly List<string> _pending = new List<string>();
            private readonly List<string> _received = new List<string>();
            /// <summary>
            /// The field is volatile so that the Serve loop sees Dispose's stop request without a
            /// lock.
            /// </summary>
            private volatile bool _stopped;
            private NamedPipeServerStream _server;
            private StreamWriter _writer;

            /// <summary>
            /// A background thread does not keep the test process alive if Dispose is never
            /// reached.
            /// </summary>
            public StudentPipe() => new Thread(Serve) { IsBackground = true }.Start();

            public List<string> Received
            {
                // It returns a copy taken under the lock, so callers can enumerate it while Serve
                // keeps appending.
                get { lock (_pending) return _received.ToList(); }
            }

            public void Send(int command, string json)
            {
                // Send(132, "{}") writes "CMD|132|e30=".
                string line = "CMD|" + command + "|" + Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
                lock (_pending)
                {
                    // With no client connected the line is buffered. Otherwise it goes straight
                    // out, and AutoFlush pushes it at once.
                    if (_writer == null) _pending.Add(line);
                    else _writer.WriteLine(line);
                }
            }

            public bool WaitFor(Func<string, bool> match)
            {
                // It polls every 50 ms up to 400 times, about 20 s, then checks one last time.
                for (int i = 0; i < 400 && !Received.Any(match); i++)
                    Thread.Sleep(50);
                return Received.Any(match);
            }

            private void Serve()
            {
                // There is no byte order mark, so the first line renraNor reads is not prefixed by
                // one.
                var utf8 = new UTF8Encoding(false);
                while (!_stopped)
                {
                    try
                    {
                        // There is one instance at a time, recreated after each disconnect, so a
                        // form that reconnects is served again.
                        using (var server = new NamedPipeServerStream("AIClass.PdfClass.ClientStudent", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                        {
                            Task connected = server.WaitForConnectionAsync();
                            // Waiting in 100 ms slices lets a stop request end the wait even if no
                            // client ever connects.
                            while (!connected.Wait(100))
                            {
                                if (_stopped) return;
                            }
                            var reader = new StreamReader(server, utf8);
                            // The buffered lines are flushed under the same lock as Send, so no
                            // line can slip in between or arrive out of order.
                            lock (_pending)
                            {
                                _server = server;
                                _writer = new StreamWriter(server, utf8) { AutoFlush = true };
                                _pending.ForEach(_writer.WriteLine);
                                _pending.Clear();
                            }
                            // ReadLine returns null once the client closes its end, which ends
                            // this connection.
                            for (string line; (line = reader.ReadLine()) != null;)
                            {
                                lock (_pending) _received.Add(line);
                            }
                        }
                    }
                    catch
                    {
                        // Any failure is retried after a short pause until the pipe is stopped.
                        Thread.Sleep(100);
                    }
                    // Clearing the writer makes Send buffer again until the next client connects.
                    lock (_pending) _writer = null;
                }
            }

            public void Dispose()
            {
                // The flag is set first so that Serve exits instead of listening again once its
                // server is disposed.
                _stopped = true;
                lock (_pending)
                {
                    // Disposing the stream ends the blocking read in Serve, whose catch absorbs
                    // any exception.
                    try { _server?.Dispose(); } catch { }
                }
                // The closed form's pipe loop may still be trying to connect; the next test's server must not meet it.
                Thread.Sleep(500);
            }
        }

        /// <summary>A local web server: /slow/… answers a page after 3 s, /fail answers 503 at once.</summary>
        private sealed class WebServer : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system pick a free port; Url reads the actual port back from the
            /// endpoint.
            /// </summary>
            private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            private readonly List<string> _requests = new List<string>();

            public WebServer()
            {
                _listener.Start();
                new Thread(Accept) { IsBackground = true }.Start();
            }

            public string Url(string path) => "http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port + path;

            public int Count(string path)
            {
                lock (_requests) return _requests.Count(p => p == path);
            }

            private void Accept()
            {
                try
                {
                    while (true)
                    {
                        // Each connection gets its own thread, so a slow answer does not hold up
                        // the others. Stop in Dispose makes Accept throw, which ends the loop.
                        TcpClient client = _listener.AcceptTcpClient();
                        new Thread(() => Answer(client)) { IsBackground = true }.Start();
                    }
                }
                catch { }
            }

            private void Answer(TcpClient client)
            {
                using (client)
                {
                    try
                    {
                        var reader = new StreamReader(client.GetStream(), Encoding.ASCII);
                        // A request line such as "GET /slow/a HTTP/1.1" gives "/slow/a".
                        string path = reader.ReadLine().Split(' ')[1];
                        // Headers are skipped up to the blank line that ends them.
                        while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                        // The path is recorded before the delay, so Count sees a slow request
                        // while it is still pending.
                        lock (_requests) _requests.Add(path);
                        if (path.StartsWith("/slow")) Thread.Sleep(3000);
                        // The title is set to the path so that a test can tell from DocumentTitle
                        // which page finished loading.
                        string body = "<html><head><title>" + path + "</title></head></html>";
                        // The body is ASCII, so its character count equals the byte count given in
                        // Content-Length.
                        byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 " + (path == "/fail" ? "503 Service Unavailable" : "200 OK")
                            + "\r\nContent-Type: text/html\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n" + body);
                        client.GetStream().Write(answer, 0, answer.Length);
                    }
                    catch { }
                }
            }

            public void Dispose() => _listener.Stop();
        }
    }
}
