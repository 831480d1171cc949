/*
 * Checks start-up from a lesson package. The test writes a clf.zip whose cloudplatform.xml names
 * an HTML page and a PDF textbook, then shows Form1 and waits for both web views to load. It then
 * checks the split layout and full opacity, and after closing the form it checks that the package
 * was unpacked and removed.
 */
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace renraNor.Tests
{
    public class StartupTests
    {
        [Fact]
        public void LessonPackageOpensHtmlAndPdfPanels()
        {
            TestHome.Reset();
            TestHome.WriteLessonZip(
                new Dictionary<string, string> { { "제목", "수업" }, { "교재파일", "book.pdf" }, { "html파일", "page.html" } },
                ("page.html", "<html><head><title>수업 페이지</title></head><body>수업</body></html>"),
                ("book.pdf", "%PDF-1.4"));

            using (var run = new RunningForm())
            {
                Assert.True(Ui.WaitUntil(() => run.Get<WebView2>("webView21").Source?.ToString() == "https://local.app/page.html"));
                Assert.True(Ui.WaitUntil(() => run.Get<WebView2>("webView22").Source?.ToString().Contains("/cloudplatform/book.pdf") == true));

                var split1 = run.Get<SplitContainer>("splitContainer1");
                var split2 = run.Get<SplitContainer>("splitContainer2");
                // splitContainer1 shows only its first panel, while splitContainer2 shows both.
                Assert.Equal((false, true), Ui.Run(() => (split1.Panel1Collapsed, split1.Panel2Collapsed)));
                Assert.Equal((false, false), Ui.Run(() => (split2.Panel1Collapsed, split2.Panel2Collapsed)));
                Assert.Equal(1d, Ui.Run(() => run.Form.Opacity));
            }

            // These checks run after disposal: the package file is gone, but its entries stay
            // extracted in cloudplatform.
            Assert.False(File.Exists(Path.Combine(TestHome.Cloud, "clf.zip")));
            Assert.True(File.Exists(Path.Combine(TestHome.Cloud, "page.html")));
        }
    }
}
