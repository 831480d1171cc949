/*
 * Reads a lesson description XML from the user profile and fills the form's content fields from
 * it: title, PDF, executable, HTML page, tool page, internet URL and sample files. It then chooses
 * a window arrangement from which of those fields are non-empty, collapsing split panels, showing
 * or hiding buttons and removing tab pages before opening content. HTML and tool pages load in
 * WebView2 controls through MapAndNavigateAsync. Before the first navigation,
 * EnsureAIClassBridgeAsync injects a window.AIClass script into each WebView2 core once, and pages
 * use it to post results back as web messages. YouTube watch links are turned into local embed
 * pages, and StopAllWebViewVideosAsync blanks the views and kills the WebView2 processes listed in
 * WebViewProcessTracker.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Collections.Concurrent;
using PdfSharpCore;
using static renraNor.Form1;
using WinFormsApp17;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;
using PdfSharpCore.Utils;
using System.Net.Http;
using PdfiumViewer;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.IO.Compression;
using System.Data.Common;

namespace renraNor
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Runs once at session start and reads only the Books elements. The content fields it
        /// assigns (conExe, conPdf, conHtml, conToolHtml, conInternet, conSam, samCnt) are not
        /// cleared first. If the XML holds several Books nodes, later nodes overwrite earlier
        /// values, samCnt keeps adding up, and the layout branch runs again for each node.
        /// </summary>
        private void FirstSet()
        {
            // New session: old receipt/progress cache must never affect this run.
            try
            {
                // The receipt file lives under LocalApplicationData\CloudPlatForm, the same folder
                // FolderWrite creates. Any failure to delete it is swallowed, so a locked file
                // does not stop startup.
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string oldReceiptFile = Path.Combine(localAppData, "CloudPlatForm", "txtPid.txt");
                if (File.Exists(oldReceiptFile)) File.Delete(oldReceiptFile);
            }
            catch { }

            XmlDocument doc = new XmlDocument();

            // The lesson XML is expected at UserProfile\cloudplatform\cloudplatform.xml. The same
            // folder receives the generated YouTube embed pages.
            string sourceRoot = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); // 사용자 기본 폴더
            string sourceFile = Path.Combine(sourceRoot, "cloudplatform", "cloudplatform.xml");   // xml 파일 위치
            if (System.IO.File.Exists(sourceFile))
                doc.Load(sourceFile); //xml 파일 불러오기
            else
            {
                // When the XML is missing, doc stays empty, so the Books loop below finds no nodes
                // and no layout is applied while the shutdown task runs.
                NotificationForm.ShowNotification("바탕화면의 " + Program.programName + " 프로그램을 다시 실행해 주세요.", this.Location);
                // The shutdown runs on a pool thread, so FirstSet returns at once. endReg is
                // awaited first, then a 4 second pause keeps the notification visible before the
                // process exits.
                Task.Run(async () =>
                {
                    await endReg();
                    await Task.Delay(4000);
                    System.Environment.Exit(0);
                });
            }


            // Each element lookup below is guarded by a null check, so a missing element leaves
            // that field at its previous value instead of throwing.
            XmlNodeList Booklists = doc.SelectNodes("//Books");
            foreach (XmlNode node in Booklists)
            {
                if (node.SelectSingleNode("제목 ") != null)
                {
                    conTitle = node.SelectSingleNode("제목 ")!.InnerText;
                }
 
                if (node.SelectSingleNode("교재파일 ") != null)
                {
                    conPdf = node.SelectSingleNode("교재파일 ")!.InnerText;
                }


                // exeFilePath stays empty when the element is absent. In that case the resolution
                // block is skipped and conExe keeps whatever value it already had.
                string exeFilePath = "";

                if (node.SelectSingleNode("실행파일 ") != null)
                    exeFilePath = node.SelectSingleNode("실행파일 ")!.InnerText;

                if (exeFilePath != "")
                {

                    // Only Environment.NewLine ("\r\n" on Windows) is removed. Other whitespace in
                    // the element text is kept in the path.
                    string exeRunPath = exeFilePath.Replace(Environment.NewLine, string.Empty);
                    // The existence of ProgramList.xml under UserProfile\cloudplatformviewer
                    // decides which lookup order is used, and programListExists records the
                    // outcome as "1" or "0".
                    string casepath_ProgramList_xml = System.IO.Path.Combine(sourceRoot, "cloudplatformviewer", "ProgramList.xml"); //설치 되어 있나 확인 하기
                    //파일의 이름을 잘라내서 원래 경로에 있는지 확인 
                    if (System.IO.File.Exists(casepath_ProgramList_xml))
                    {
                        programListExists = "1";
                        // The file name is everything after the last backslash. For
                        // "C:\Apps\tool.exe" this gives "tool.exe"; a path with no backslash gives
                        // LastIndexOf -1, so the substring starts at 0 and the whole string is
                        // used.
                        string FileName = exeRunPath.Substring(exeRunPath.LastIndexOf('\\') + 1);
                        // This call must run before programListFound and PLIST_DIR_EXE_PATH are
                        // read on the next lines, since those fields decide the branch.
                        ProgramList_Path_Confirm(FileName);

                        if (programListFound == "1") //프로그램이 설치 되어 있으있으면
                        {
                            // When the program list reports the program, its listed path is
                            // preferred over the path in the lesson XML. If that file is absent, a
                            // search by file name follows instead.
                            if (System.IO.File.Exists(PLIST_DIR_EXE_PATH))
                            {
                                conExe = PLIST_DIR_EXE_PATH;
                            }
                            else
                            {
                                // When neither the listed nor the original path exists, conExe is
                                // not assigned here. Its value then depends on what
                                // Search_File_Exe does with the file name.
                                Search_File_Exe(FileName);//파일이 있는지 down검색
                            }
                        }
                        else
                        {
                            //파일이 원래 경로에 있는지 확인
                            if (System.IO.File.Exists(exeRunPath))
                            {
                                // 원래 경로가 있으면 conExe 변수에 할당
                                conExe = exeRunPath;
                            }
                            else
                            {
                                Search_File_Exe(FileName);//파일이 있는지 down검색                  
                            }
                        }
                    }
                    else
                    {
                        // Without a program list, the path from the XML is checked first, and a
                        // file-name search is only the fallback.
                        programListExists = "0";
                        //파일이 원래 경로에 있는지 확인
                        if (System.IO.File.Exists(exeRunPath))
                        {
                            conExe = exeRunPath;
                        }
                        else
                        {
                            //파일의 이름을 잘라내서  파일이 있는지 down검색
                            string FileName = exeRunPath.Substring(exeRunPath.LastIndexOf('\\') + 1);
                            Search_File_Exe(FileName);
                        }
                    }
                }
                if (node.SelectSingleNode("인터넷파일 ") != null)
                {
                    conInternet = node.SelectSingleNode("인터넷파일 ")!.InnerText;
                    // originalUrl keeps the URL as written in the XML. conInternet itself can be
                    // rewritten later to a local embed page in the internet-only branch.
                    originalUrl = conInternet;
                }
                else
                {
                    // An absent internet element sets conInternet to empty here. The layout
                    // branches below use that empty value to decide whether a tab page is removed.
                    conInternet = "";
                }
                // Each non-empty numbered sample element adds one to samCnt. The unnumbered main
                // sample adds one more below, but only when conSam is non-empty.
                if (node.SelectSingleNode("예제파일1") != null)
                {
                    sam2 = node.SelectSingleNode("예제파일1")!.InnerText;
                    if (sam2 != "") { samCnt = samCnt + 1; }
                }
                if (node.SelectSingleNode("예제파일2") != null)
                {
                    sam3 = node.SelectSingleNode("예제파일2")!.InnerText;                    
                    if (sam3 != "") { samCnt = samCnt + 1; }
                }
                if (node.SelectSingleNode("예제파일3") != null)
                {
                    sam4 = node.SelectSingleNode("예제파일3")!.InnerText;
                    if (sam4 != "") { samCnt = samCnt + 1; }
                }
                if (node.SelectSingleNode("예제파일4") != null)
                {
                    sam5 = node.SelectSingleNode("예제파일4")!.InnerText;
                    if (sam5 != "") { samCnt = samCnt + 1; }
                }

                // Only the unnumbered sample sets conSam, and newlines are stripped from it. The
                // numbered samples are stored raw in sam2 to sam5.
                if (node.SelectSingleNode("예제파일") != null)
                {
                    sam1 = node.SelectSingleNode("예제파일")!.InnerText;
                    if (sam1 != "")
                    {
                        conSam = node.SelectSingleNode("예제파일")!.InnerText.Replace(Environment.NewLine, string.Empty);
                    }
                }


                // With conSam empty, the sample controls are hidden even if numbered samples
                // exist. Example: two non-empty numbered samples plus a main sample make samCnt 3,
                // so the button reads "예제파일열기(3개)".
                if (conSam == "")
                {
                    btnSam.Visible = false;
                    lblsam.Visible = false;
                }
                else
                {
                    samCnt = samCnt + 1;
                    btnSam.Text = "예제파일열기(" + samCnt.ToString() + "개)";
                    lblsam.Text = "실행중인 예제: " + conSam;
                }

                if (node.SelectSingleNode("html파일 ") != null)
                {
                    conHtml = node.SelectSingleNode("html파일 ")!.InnerText;
                }
                // GetXmlText tries "수업도구파일" and then "수업도구파일 " with a trailing space. An empty or
                // blank result leaves conToolHtml unchanged, while conQuestionMode below is always
                // overwritten, with "" when absent.
                string conToolHtml_xml = GetXmlText(node, "수업도구파일");
                if (!string.IsNullOrWhiteSpace(conToolHtml_xml))
                {
                    conToolHtml = conToolHtml_xml;
                }

                conQuestionMode = GetXmlText(node, "문제모드");

                // The branches are tested top to bottom and only the first match runs. The four
                // tool-page branches come first and require conExe to be empty; a tool page
                // combined with an executable falls through to the later branches, which do not
                // open it.
                if (conToolHtml != "" && conHtml == "" && conPdf == "" && conExe == "")
                {
                    ArrangeToolOnly();
                    OpenToolHtml(conToolHtml);
                    tabControl1.SelectedTab = tabPage1;
                    // This branch checks Contains before removing by reference, unlike the later
                    // branches, which remove by index. The removed page is kept in hiddenTabPage1
                    // so it can be added back.
                    if (tabControl1.TabPages.Contains(tabPage2))
                    {
                        hiddenTabPage1 = tabPage2;
                        tabControl1.TabPages.Remove(tabPage2);
                    }
                }
                else if (conToolHtml != "" && conHtml == "" && conPdf != "" && conExe == "")
                {
                    // The flag is set before arranging so the layout code can see it. The ratio is
                    // applied now and again through BeginInvoke, which runs it after the current
                    // message finishes, once queued layout work has resized the panels.
                    _isAiPdfAnswerLayout = true;
                    ArrangePdfAndTool();
                    ApplyAiPdfAnswerLayoutRatio();
                    BeginInvoke(new Action(ApplyAiPdfAnswerLayoutRatio));
                    // OpenBook loads the PDF before the edit button is added and before the tool
                    // page opens in panel2.
                    OpenBook();
                    EnsureBookPdfEditButton();
                    OpenToolHtml(conToolHtml);
                    tabControl1.SelectedTab = tabPage1;
                    if (tabControl1.TabPages.Contains(tabPage2))
                    {
                        hiddenTabPage1 = tabPage2;
                        tabControl1.TabPages.Remove(tabPage2);
                    }
                }
                else if (conToolHtml != "" && conHtml != "" && conPdf == "" && conExe == "")
                {
                    ArrangeHtmlAndTool();
                    // OpenHtml and OpenToolHtml return tasks that are not awaited here, so the tab
                    // selection below runs before either navigation has finished.
                    OpenHtml(conHtml);
                    OpenToolHtml(conToolHtml);
                    tabControl1.SelectedTab = tabPage1;
                }
                else if (conToolHtml != "" && conHtml != "" && conPdf != "" && conExe == "")
                {
                    ArrangeAll();
                    OpenHtml(conHtml);
                    OpenBook();
                    OpenToolHtml(conToolHtml);
                    tabControl1.SelectedTab = tabPage1;
                }
                else if (conHtml != "" && conPdf == "" && conExe == "")
                {

                    // In the branches without an executable, a non-empty conInternet selects
                    // tabPage2 and then removes the page at index 0. That page is kept in
                    // hiddenTabPage0, so only the second tab stays visible.
                    if (conInternet == "")
                    {
                        ArrangeHtmlOnly();
                        OpenHtml(conHtml);
                    }
                    else if (conInternet != "")
                    {
                        ArrangeHtmlAndTool();
                        OpenHtml(conHtml);
                        // 인터넷을 웹다른이름으로 열기
                        tabControl1.SelectedTab = tabPage2;
                        hiddenTabPage0 = tabControl1.TabPages[0];
                        tabControl1.TabPages.RemoveAt(0);
                    }
                }
                else if (conHtml == "" && conPdf != "" && conExe == "")
                {
                    if (conInternet == "")
                    {
                        ArrangePdfOnly();
                        OpenBook();           
                    }
                    else if (conInternet != "")
                    {
                        ArrangePdfAndTool();
                        OpenBook();
                        // 인터넷을 웹다른이름으로 열기
                        tabControl1.SelectedTab = tabPage2;
                        hiddenTabPage0 = tabControl1.TabPages[0];
                        tabControl1.TabPages.RemoveAt(0);
                    }
                }
                else if (conHtml == "" && conPdf == "" && conExe != "")
                {
                    // In the branches with an executable but no internet URL, the page at index 1
                    // is removed and kept in hiddenTabPage1. When there is an internet URL, both
                    // tabs stay visible.
                    if (conInternet == "")
                    {
                        ArrangeToolOnly();
                        tabControl1.SelectedTab = tabPage1;
                        hiddenTabPage1 = tabControl1.TabPages[1];
                        tabControl1.TabPages.RemoveAt(1);
                    }
                    else if (conInternet != "")
                    {
                        ArrangeToolOnly();
                        tabControl1.SelectedTab = tabPage1;
                    }
                }
                else if (conHtml != "" && conPdf != "" && conExe == "")
                {
                    if (conInternet == "")
                    {
                        ArrangeHtmlAndPdf();

                        OpenHtml(conHtml);
                        OpenBook();
                    }
                    else if (conInternet != "")
                    {
                        ArrangeAll();
                        OpenHtml(conHtml);
                        OpenBook();
                        // 인터넷을 웹다른이름으로 열기
                        tabControl1.SelectedTab = tabPage2;
                        hiddenTabPage0 = tabControl1.TabPages[0];
                        tabControl1.TabPages.RemoveAt(0);
                    }
                }
                else if (conHtml != "" && conPdf == "" && conExe != "")
                {
                    if (conInternet == "")
                    {
                        ArrangeHtmlAndTool();

                        OpenHtml(conHtml);
                        tabControl1.SelectedTab = tabPage1;
                        hiddenTabPage1 = tabControl1.TabPages[1];
                        tabControl1.TabPages.RemoveAt(1);
                    }
                    else if (conInternet != "")
                    {                      
                        ArrangeHtmlAndTool();
                        OpenHtml(conHtml);
                        tabControl1.SelectedTab = tabPage1;
                    }
                }
                else if (conHtml == "" && conPdf != "" && conExe != "")
                {                   
                    if (conInternet == "")
                    {
                        ArrangePdfAndTool();
                        OpenBook();
                        tabControl1.SelectedTab = tabPage1;
                        hiddenTabPage1 = tabControl1.TabPages[1];
                        tabControl1.TabPages.RemoveAt(1);
                    }
                    else if (conInternet != "")
                    {
                        ArrangePdfAndTool();
                        OpenBook();
                        tabControl1.SelectedTab = tabPage1;                       
                    }
                }
                else if (conHtml != "" && conPdf != "" && conExe != "")
                {
                    if (conInternet == "")
                    {
                        ArrangeAll();

                        OpenHtml(conHtml);
                        OpenBook();
                        tabControl1.SelectedTab = tabPage1;
                        hiddenTabPage1 = tabControl1.TabPages[1];
                        tabControl1.TabPages.RemoveAt(1);
                    }
                    else if (conInternet != "")
                    {
                        ArrangeAll();
                        OpenHtml(conHtml);
                        OpenBook();
                        tabControl1.SelectedTab = tabPage1;                        
                    }
                }
                else if (conHtml == "" && conPdf == "" && conExe == "" && conInternet != "")
                {
                    ArrangeToolOnly();
                    // 인터넷을 웹다른이름으로 열기
                    tabControl1.SelectedTab = tabPage2;
                    hiddenTabPage0 = tabControl1.TabPages[0];
                    tabControl1.TabPages.RemoveAt(0);


                    // Only this internet-only branch converts YouTube links, and it does so after
                    // the tabs have been switched. conInternet is replaced only when a page was
                    // written.
                    if (conInternet.Contains("youtube.com/watch"))
                    {
                        string result = YouTubeWrite(conInternet);
                        if (result != null)
                        {
                            conInternet = new Uri(result).AbsoluteUri;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Writes a full-window embed page named after the video id into UserProfile\cloudplatform.
        /// The return value differs by branch: for watch URLs it is the full path of the written
        /// file, and for other URLs only the last path segment. Null means an exception occurred,
        /// for example a malformed URI or a write failure.
        /// </summary>
        private static string? YouTubeWrite(string YouTubeURL)
        {
            string? strEmbd;

            //유튜브 동영상 주소가 "https://www.youtube.com/watch?v=" 인 경우
            if (YouTubeURL.Contains("youtube.com/watch"))
            {
                try
                {
                    Uri uri = new Uri(YouTubeURL);//URL을 넣어줍니다.
                    string query = uri.Query;
                    System.Collections.Specialized.NameValueCollection coll = HttpUtility.ParseQueryString(query);
                    strEmbd = "https://www.youtube.com/embed/" + coll["v"];
                    // The embed URL passed in does not contain "youtube.com/watch", so
                    // GenerateEmbedHtml takes the text after its last slash as the id. For
                    // ".../embed/abc123" that is "abc123".
                    string sampleHtml = GenerateEmbedHtml(strEmbd);
                    string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); // 사용자 기본 폴더
                    string targetPath = System.IO.Path.Combine(userProfile, "cloudplatform", coll["v"] + ".html"); //임의의 경로를 만들고 파일명을 붙임
                    File.WriteAllText(targetPath, sampleHtml); // html파일을 해당 경로에 저장함
                    return targetPath;//html생성후 webview창으로 전환
                }
                catch
                {
                    return null;
                }
            }
            else
            {
                try
                {
                    strEmbd = "https://www.youtube.com/embed/" + YouTubeURL.Split('/').Last(); //YouTubeURL
                    string sampleHtml = GenerateEmbedHtml(strEmbd);
                    string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); // 사용자 기본 폴더
                    string targetPath = System.IO.Path.Combine(userProfile, "cloudplatform", YouTubeURL.Split('/').Last() + ".html"); //임의의 경로를 만들고 파일명을 붙임
                    File.WriteAllText(targetPath, sampleHtml); // html파일을 해당 경로에 저장함
                    return YouTubeURL.Split('/').Last(); //html생성후 webview창으로 전환
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Builds the embed page for one video id. It returns "" for a blank input or when anything
        /// outside the metadata fetch throws.
        /// </summary>
        private static string GenerateEmbedHtml(string youtubeUrl)
        {
            if (string.IsNullOrWhiteSpace(youtubeUrl))
                return "";

            string videoId = "";
            string videoTitle = "YouTube Video";
            string videoDescription = "유튜브 영상입니다.";

            try
            {
                // YouTube Video ID 추출
                if (youtubeUrl.Contains("youtube.com/watch"))
                {
                    var uri = new Uri(youtubeUrl);
                    var query = HttpUtility.ParseQueryString(uri.Query);
                    // A missing v parameter leaves videoId null, and it interpolates as empty in
                    // the URLs below.
                    videoId = query["v"];
                }
                else
                {
                    videoId = youtubeUrl.Substring(youtubeUrl.LastIndexOf('/') + 1);
                }

                // 썸네일
                string thumbnail = $"https://img.youtube.com/vi/{videoId}/maxresdefault.jpg";

                // 동기식 HTTP 호출로 유튜브 페이지 HTML 가져오기
                try
                {
                    using (var httpClient = new HttpClient())
                    {
                        string pageUrl = $"https://www.youtube.com/watch?v={videoId}";
                        // The fetch blocks the calling thread through .Result until the watch page
                        // downloads. A failure at this point only means the default title and
                        // description are kept.
                        string html = httpClient.GetStringAsync(pageUrl).Result;

                        var doc = new HtmlAgilityPack.HtmlDocument();
                        doc.LoadHtml(html);

                        // HtmlAgilityPack reads the page's meta title and description.
                        // GetAttributeValue falls back to the current default when the content
                        // attribute is absent.
                        var titleMeta = doc.DocumentNode.SelectSingleNode("//meta[@name='title']");
                        if (titleMeta != null)
                            videoTitle = titleMeta.GetAttributeValue("content", videoTitle);

                        var descMeta = doc.DocumentNode.SelectSingleNode("//meta[@name='description']");
                        if (descMeta != null)
                            videoDescription = descMeta.GetAttributeValue("content", videoDescription);
                    }
                }
                catch
                {
                    // 실패 시 기본값 사용
                }

                // YouTube Embed URL
                string embedUrl = $"https://www.youtube.com/embed/{videoId}";

                // HTML 생성
                return $@"
<!DOCTYPE html>
<html lang='kr'>
<head>
<meta charset='UTF-8'>
<meta name='viewport' content='width=device-width, initial-scale=1.0'>
<meta name='description' content='{videoDescription}'>
<title>{videoTitle}</title>
<link rel='icon' href='{thumbnail}' type='image/png'>
<style>
    html, body {{
        margin:0; padding:0;
        width:100%; height:100%;
        overflow:hidden;
        background:black;
    }}
    iframe {{
        position:absolute; top:0; left:0;
        width:100%; height:100%;
        border:0;
    }}
</style>
</head>
<body>
<iframe src='{embedUrl}?autoplay=1&mute=1&playsinline=1'
        allow='autoplay; encrypted-media; picture-in-picture'
        allowfullscreen></iframe>
</body>
</html>";
            }
            catch
            {
                return "";
            }
        }




        /// <summary>
        /// The blanking work is marshalled to the UI thread through Invoke with an async lambda.
        /// Invoke returns at that lambda's first await, so the process kills below can start before
        /// every view has been blanked.
        /// </summary>
        private async Task StopAllWebViewVideosAsync()
        {
            this.Invoke(new Action(async () =>
            {
                // UpdateCurrentTab is called once for each of the three views whose CoreWebView2
                // exists, not on the view itself. Each call is followed by a 100 ms pause, and
                // exceptions from either step are ignored.
                foreach (var wv in new[] { webView21, webView22, webView23 })
                {
                    if (wv?.CoreWebView2 != null)
                        try
                        {
                            UpdateCurrentTab("about:blank");
                            await Task.Delay(100); //현재 비디오 정지시키기 위해 url을 about:blank로 바꿈
                        }
                        catch (Exception)
                        {
                        }
                }
            }));

            // Each tracked entry maps to a list of WebView2 process ids. A pid is cast from uint
            // to int for GetProcessById, and a process that has already exited or cannot be opened
            // is skipped.
            foreach (var kvp in WebViewProcessTracker.GetAll())
            {
                foreach (uint pid in kvp.Value)
                {
                    try
                    {
                        using var process = Process.GetProcessById((int)pid);
                        process.Kill();
                    }
                    catch
                    {
                        // 이미 종료됐거나 권한 없음 → 무시
                    }
                }
            }

            // The tracker is cleared only after every listed process has been attempted, so stale
            // ids are not reused on a later call.
            WebViewProcessTracker.Clear();
        }

        //윈도우 정렬 방식 선택
        private void ArrangeHtmlOnly()
        {
            // Collapses Panel2 of both split containers. The four collapse flags are not reset
            // first, so flags left by an earlier layout stay in effect.
            splitContainer1.Panel2Collapsed = true;
            splitContainer2.Panel2Collapsed = true;
            btnYouTube.Visible = false;
            btnGyojae.Visible = false;
            btnSW.Visible = false;
            btnGyosw.Visible = false;
            btnRestartProgram.Visible = false;
        }
        private void ArrangePdfOnly()
        {
            // Collapses Panel2 of splitContainer1 and Panel1 of splitContainer2, and hides every
            // content-switch button.
            splitContainer1.Panel2Collapsed = true;
            splitContainer2.Panel1Collapsed = true;
            btnYouTube.Visible = false;
            btnGyojae.Visible = false;
            btnSW.Visible = false;
            btnGyosw.Visible = false;
            btnRestartProgram.Visible = false;
        }
        private void ArrangeToolOnly()
        {
            // Only splitContainer1.Panel1 is collapsed. tool_width is then taken from panel2 while
            // it fills the form, and the restart button stays visible for the executable or tool
            // page.
            splitContainer1.Panel1Collapsed = true;
            tool_width = panel2.Width;
            btnYouTube.Visible = false;
            btnGyojae.Visible = false;
            btnSW.Visible = false;
            btnGyosw.Visible = false;
            btnRestartProgram.Visible = true;
        }
        private void ArrangeHtmlAndPdf()
        {
            // All four flags are cleared before splitContainer1.Panel2 is collapsed.
            // splitContainer2 is switched to vertical orientation so the two remaining panes sit
            // side by side.
            splitContainer1.Panel1Collapsed = false;
            splitContainer1.Panel2Collapsed = false;
            splitContainer2.Panel1Collapsed = false;
            splitContainer2.Panel2Collapsed = false;
            splitContainer1.Panel2Collapsed = true;
            splitContainer2.Orientation = Orientation.Vertical;
            tool_width = panel2.Width;
            btnBasic.Visible = true;
            btnYouTube.Visible = true;
            btnGyojae.Visible = true;
            btnSW.Visible = false;
            btnGyosw.Visible = false;
            btnRestartProgram.Visible = false;
        }
        private void ArrangeHtmlAndTool()
        {
            // All four collapse flags are reset to false before one is collapsed, so state left by
            // an earlier layout is cleared. ArrangeHtmlOnly, ArrangePdfOnly and ArrangeToolOnly do not
            // reset them.
            splitContainer1.Panel1Collapsed = false;
            splitContainer1.Panel2Collapsed = false;
            splitContainer2.Panel1Collapsed = false;
            splitContainer2.Panel2Collapsed = false;
            // The HTML pane stays open and splitContainer2.Panel2 is hidden, leaving HTML beside
            // the tool area.
            splitContainer2.Panel2Collapsed = true;
            tool_width = panel2.Width;
            btnBasic.Visible = true;
            btnYouTube.Visible = true;
            btnGyojae.Visible = false;
            btnSW.Visible = true;
            btnGyosw.Visible = false;
            btnRestartProgram.Visible = true;
        }
        private void ArrangePdfAndTool()
        {
            splitContainer1.Panel1Collapsed = false;
            splitContainer1.Panel2Collapsed = false;
            splitContainer2.Panel1Collapsed = false;
            splitContainer2.Panel2Collapsed = false;
            // The opposite of the previous layout: splitContainer2.Panel1 is hidden, leaving the
            // PDF pane beside the tool area.
            splitContainer2.Panel1Collapsed = true;
            tool_width = panel2.Width;
            btnBasic.Visible = true;
            btnYouTube.Visible = false;
            btnGyojae.Visible = true;
            btnSW.Visible = true;
            btnGyosw.Visible = false;
            btnRestartProgram.Visible = true;
        }
        private void ArrangeAll()
        {
            // Nothing is collapsed, and every switch button, including btnGyosw, is shown.
            // tool_width is read last, after all panels are visible.
            splitContainer1.Panel1Collapsed = false;
            splitContainer1.Panel2Collapsed = false;
            splitContainer2.Panel1Collapsed = false;
            splitContainer2.Panel2Collapsed = false;
            btnBasic.Visible = true;
            btnYouTube.Visible = true;
            btnGyojae.Visible = true;
            btnSW.Visible = true;
            btnGyosw.Visible = true;
            btnRestartProgram.Visible = true;
            tool_width = panel2.Width;
        }



        /// <summary>
        /// Ensures LocalApplicationData\CloudPlatForm exists, creating it when missing and doing
        /// nothing otherwise.
        /// </summary>
        private static void FolderWrite()
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string destFolder = Path.Combine(localAppData, "CloudPlatForm");
            DirectoryInfo DInfo = new DirectoryInfo(destFolder);
            if (!DInfo.Exists)
            {
                DInfo.Create();
            }
        }

        /// <summary>
        /// Tries each name in order, first as given and then with a trailing space appended. The
        /// first match returns its text with newlines removed and surrounding whitespace trimmed.
        /// If no name matches, or a lookup throws, for example on an invalid XPath, the result is
        /// "".
        /// </summary>
        private string? GetXmlText(XmlNode node, params string[] names)
        {
            try
            {
                foreach (string name in names)
                {
                    var target = node.SelectSingleNode(name) ?? node.SelectSingleNode(name + " ");
                    if (target != null)
                        return (target.InnerText ?? "").Replace(Environment.NewLine, string.Empty).Trim();
                }
            }
            catch { }
            return "";
        }




        private async Task OpenHtml(string conHtml_new)
        {
            // The core must exist, and the bridge script must be registered, before navigation
            // starts, so the first loaded document already has window.AIClass.
            await webView21.EnsureCoreWebView2Async(null);
            await EnsureAIClassBridgeAsync(webView21);
            // The page path is resolved against sourceFolder. The folder is mapped and only the
            // file name is navigated, so relative links in the page resolve inside that folder.
            var workingFile = Path.Combine(sourceFolder, conHtml_new);
            var parentFolder = Path.GetDirectoryName(workingFile);   // "C:\\...\\html01"
            var fileName = Path.GetFileName(workingFile);           // "index.html"
            await MapAndNavigateAsync(webView21, parentFolder, fileName);
            // Both handlers are attached after MapAndNavigateAsync has been awaited, and no
            // earlier handler is removed first.
            webView21.NavigationCompleted += WebView21_NavigationCompleted;
            webView21.CoreWebView2.NewWindowRequested += CoreWebView21_NewWindowRequested;
        }
        private void EnsureToolHtmlWebView()
        {
            // The tool view is created lazily, docked to fill panel2, and recreated if a previous
            // instance was disposed.
            if (webView2ToolHtml == null || webView2ToolHtml.IsDisposed)
            {
                webView2ToolHtml = new WebView2
                {
                    AllowExternalDrop = true,
                    Dock = DockStyle.Fill,
                    DefaultBackgroundColor = Color.White,
                    Name = "webView2ToolHtml",
                    Visible = true,
                    ZoomFactor = 1D
                };
                panel2.Controls.Add(webView2ToolHtml);
            }

            // The sppython view is hidden and the tool view brought to the front, so only one of
            // them shows in panel2.
            sppython.Visible = false;
            webView2ToolHtml.Visible = true;
            webView2ToolHtml.Dock = DockStyle.Fill;
            webView2ToolHtml.BringToFront();
        }

        private async Task OpenToolHtml(string conToolHtml_new)
        {
            // A blank path returns without creating the view. Otherwise the same order as OpenHtml
            // applies: core, then bridge, then navigation.
            if (string.IsNullOrWhiteSpace(conToolHtml_new)) return;
            EnsureToolHtmlWebView();
            if (webView2ToolHtml == null) return;

            await webView2ToolHtml.EnsureCoreWebView2Async(null);
            await EnsureAIClassBridgeAsync(webView2ToolHtml);

            var workingFile = Path.Combine(sourceFolder, conToolHtml_new);
            var parentFolder = Path.GetDirectoryName(workingFile);
            var fileName = Path.GetFileName(workingFile);
            await MapAndNavigateAsync(webView2ToolHtml, parentFolder, fileName);
            // Pop-ups from the tool page go to the same NewWindowRequested handler used by the
            // main HTML view.
            webView2ToolHtml.CoreWebView2.NewWindowRequested += CoreWebView21_NewWindowRequested;
        }
        // ===================== AI수업 실행 브리지 (Windows) =====================
        // Windows/WebView2에도 Android와 같은 window.AIClass API를 주입한다.
        private async Task EnsureAIClassBridgeAsync(WebView2 webView)
        {
            try
            {
                // _aiClassBridgeHooked records the cores that are already hooked, so each core
                // gets one WebMessageReceived subscription and one startup script. Any failure is
                // swallowed and leaves the page without the bridge.
                if (webView?.CoreWebView2 == null) return;
                if (!_aiClassBridgeHooked.Contains(webView.CoreWebView2))
                {
                    _aiClassBridgeHooked.Add(webView.CoreWebView2);
                    webView.CoreWebView2.WebMessageReceived += AIClass_WebMessageReceived;
                    // The script runs on every later document creation in this core. It is built
                    // once here, so student data and the session id are fixed at hook time, and a
                    // later change to _pdfClassSessionId does not reach this core.
                    await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(BuildAIClassBridgeScript());
                }
            }
            catch { }
        }

        private string BuildAIClassBridgeScript()
        {
            // Student fields come from CheckUserInfo, and null becomes "". For number "7" and name
            // "X", usrName is "7-X"; when both are blank the Windows user name is used. classText
            // for grade 3, class 2 is "3학년 2반".
            string number = CheckUserInfo("number") ?? "";
            string name = CheckUserInfo("name") ?? "";
            string grade = CheckUserInfo("grade") ?? "";
            string cls = CheckUserInfo("class") ?? "";
            string combined = ((string.IsNullOrWhiteSpace(number) ? "" : number.Trim()) + (string.IsNullOrWhiteSpace(name) ? "" : "-" + name.Trim()));
            if (string.IsNullOrWhiteSpace(combined)) combined = System.Environment.UserName;
            string classText = ((grade ?? "") + "학년 " + (cls ?? "") + "반").Trim();
            string sessionId = (_pdfClassSessionId ?? string.Empty).Trim();

            // The values are embedded through JSON serialization, so quotes and backslashes in
            // user data become valid JavaScript literals.
            var studentJson = System.Text.Json.JsonSerializer.Serialize(new
            {
                studentNo = number,
                studentName = name,
                usrName = combined,
                devName = classText,
                grade = grade,
                className = cls,
                platform = "windows"
            });
            // An empty session id serializes to "", which is falsy in JavaScript, so the script
            // falls back to 'windows-pdf-session'.
            var sessionJson = System.Text.Json.JsonSerializer.Serialize(sessionId);

            // The script stores counts and progress in localStorage under keys built from the
            // session and activity id. submitResult allows between 1 and 5 submissions, default 5;
            // with a max of 2, the first two calls post attempts 1 and 2 and the third returns
            // false. Messages travel as {type, payload} through chrome.webview.postMessage to
            // AIClass_WebMessageReceived. The same functions are exposed on window.AIClassAndroid,
            // and 'aiclass-ready' fires on both window and document.
            return @"
(function(){
  try{
    const student = " + studentJson + @";
    const lessonSessionId = " + sessionJson + @" || 'windows-pdf-session';
    const clampMax = function(v){ v=Number(v||5)||5; return Math.max(1,Math.min(5,Math.floor(v))); };
    const safeId = function(v){ try{return encodeURIComponent(String(v||'default'));}catch(e){return String(v||'default');} };
    const countKey = function(activityId){ return 'AIClass.submitCount.' + safeId(lessonSessionId) + '.' + safeId(activityId||'default'); };
    const maxKey = function(activityId){ return 'AIClass.submitMax.' + safeId(lessonSessionId) + '.' + safeId(activityId||'default'); };
    const progressKey = function(activityId){ return 'AIClass.progress.' + safeId(lessonSessionId) + '.' + safeId(activityId||'default'); };
    const getCount = function(activityId){ try{return Math.max(0,Math.min(5,parseInt(localStorage.getItem(countKey(activityId))||'0',10)||0));}catch(e){return 0;} };
    const getMax = function(activityId,fallback){ try{return clampMax(localStorage.getItem(maxKey(activityId))||fallback||5);}catch(e){return clampMax(fallback||5);} };
    const setCount = function(activityId,count,max){ try{localStorage.setItem(countKey(activityId),String(Math.max(0,Math.min(clampMax(max),Number(count)||0))));localStorage.setItem(maxKey(activityId),String(clampMax(max)));}catch(e){} };
    function post(type, payload){
      try { window.chrome.webview.postMessage({ type: type, payload: payload || {} }); } catch(e) {}
    }
    function normalizePayload(payload){
      if (payload == null) payload = {};
      if (typeof payload === 'string') {
        try { payload = JSON.parse(payload); } catch(e) { payload = { value: payload }; }
      }
      if (typeof payload !== 'object') payload = { value: payload };
      payload.studentNo = payload.studentNo || student.studentNo || '';
      payload.studentName = payload.studentName || student.studentName || '';
      payload.usrName = payload.usrName || student.usrName || '';
      payload.devName = payload.devName || student.devName || '';
      payload.grade = payload.grade || student.grade || '';
      payload.className = payload.className || student.className || '';
      payload.platform = payload.platform || 'windows';
      payload.recordType = payload.recordType || 'result';
      payload.savedAt = payload.savedAt || new Date().toISOString();
      payload.activityId = payload.activityId || payload.teacherSetId || document.title || 'default';
      payload.teacherSetId = payload.teacherSetId || payload.activityId;
      payload.lessonSessionId = payload.lessonSessionId || lessonSessionId;
      payload.sessionId = payload.sessionId || lessonSessionId;
      return payload;
    }
    const api = window.AIClass || {};
    api.student = Object.assign({}, student, api.student || {});
    api.submitResult = function(payload){
      payload = normalizePayload(payload);
      const activityId = payload.activityId || 'default';
      const max = clampMax(payload.maxSubmissionCount || getMax(activityId,5));
      const count = getCount(activityId);
      if (count >= max) return false;
      payload.attemptNo = count + 1;
      payload.allowResubmit = max > 1;
      payload.maxSubmissionCount = max;
      setCount(activityId,payload.attemptNo,max);
      post('AIClass.submitResult', payload);
      return true;
    };
    api.saveProgress = function(progress){
      progress = normalizePayload(progress || {});
      try { localStorage.setItem(progressKey(progress.activityId), JSON.stringify(progress)); } catch(e) {}
      post('AIClass.saveProgress', progress);
      return true;
    };
    api.loadProgress = function(activityId){
      try { const v=localStorage.getItem(progressKey(activityId)); return v ? JSON.parse(v) : null; } catch(e) { return null; }
    };
    api.getSubmissionCount = function(activityId){ return getCount(activityId); };
    api.hasSubmitted = function(activityId){ const max=getMax(activityId,5); return getCount(activityId) >= max; };
    api.logEvent = function(event){
      event = normalizePayload(event || {});
      post('AIClass.logEvent', event);
      return true;
    };
    api.goPdfQuestion = function(no, page, y, totalQuestions){
      post('AIClass.goPdfQuestion', { no:no, page:page, y:y, totalQuestions:totalQuestions, lessonSessionId:lessonSessionId, sessionId:lessonSessionId });
      return true;
    };
    window.AIClass = api;
    const androidApi = window.AIClassAndroid || {};
    androidApi.student = androidApi.student || api.student;
    androidApi.submitResult = api.submitResult;
    androidApi.saveProgress = api.saveProgress;
    androidApi.loadProgress = api.loadProgress;
    androidApi.getSubmissionCount = api.getSubmissionCount;
    androidApi.hasSubmitted = api.hasSubmitted;
    androidApi.logEvent = api.logEvent;
    androidApi.goPdfQuestion = api.goPdfQuestion;
    window.AIClassAndroid = androidApi;
    window.dispatchEvent(new CustomEvent('aiclass-ready',{detail:student}));
    document.dispatchEvent(new CustomEvent('aiclass-ready',{detail:student}));
  } catch(e) {}
})();";
        }
    }
}
