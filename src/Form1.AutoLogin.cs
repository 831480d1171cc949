/*
 * Automates logins to two school web pages inside WebView2 controls and also holds a few
 * browser-tab helpers for the main form. The two login methods read stored passwords from the
 * current user's registry key and student details from a local text file. They then inject
 * JavaScript that fills the page, retrying on a timer until the page reports a click or the run is
 * cancelled. A per-CoreWebView2 CancellationTokenSource map keeps one login loop per view. For the
 * second login page, the ID the user types is posted back through WebMessageReceived, held in
 * memory, and written to the registry only once a success URL is reached. The remaining members
 * fetch favicon URLs, toggle select-all on the address box, and keep the PDF class tab's title and
 * icon in line.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using HtmlAgilityPack;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using FormTimer = System.Windows.Forms.Timer;


namespace renraNor;

public partial class Form1 : Form
{
    private const int defaultFontSize = 10;

    /// <summary>
    /// True when the last plain left click selected the whole address text, so the next click
    /// clears the selection instead of selecting again.
    /// </summary>
    private bool isUrlTextBoxClicked;
    /// <summary>
    /// Set by a left-button MouseMove between MouseDown and MouseUp, so a drag-selection is left
    /// alone on release.
    /// </summary>
    private bool isDragged;

    // 교과수업(우측 PDF + 좌측 사이트) 탭: 화면에 표시되는 클래스 탭(문서 버튼)입니다.
    private const string PdfClassTabLayoutTitle = "  교과수업          ";
    /// <summary>
    /// The PDF class tab whose text and icon EnsurePdfClassTabVisual keeps fixed; it may be null or
    /// already removed from tabControl.
    /// </summary>
    private TabPage _pdfClassTab;

    private MyTabControl tabControl;
    private ToolStripTextBox urlTextBox;
    /// <summary>
    /// Per-tab icon bitmaps; EnsurePdfClassTabVisual stores the bitmaps it creates here and does
    /// not dispose them.
    /// </summary>
    private Dictionary<TabPage, Bitmap> tabIcons;



    // AIEP 자동로그인 재시도 스레드 캔슬토큰 맵 (WebView2별 1개)
    private readonly Dictionary<CoreWebView2, System.Threading.CancellationTokenSource> _aiepAutoLoginCts = new();
    /// <summary>
    /// Guards _aiepAutoLoginCts, so that the cancel, remove and add steps for one view happen as a
    /// unit.
    /// </summary>
    private readonly object _aiepLock = new();

    // Hi-Learning 자동로그인 캔슬토큰 맵
    private readonly Dictionary<CoreWebView2, System.Threading.CancellationTokenSource> _hiAutoLoginCts = new();

    // AIEP 로그인 시작 시 입력한 ID 1회 캡처(성공 후 레지스트리에 저장)
    private string _aiepTempCapturedId = "";
    /// <summary>
    /// CoreWebView2 instances that already have the WebMessageReceived handler, so repeated login
    /// runs do not stack duplicate handlers that would each overwrite the captured ID.
    /// </summary>
    private readonly HashSet<CoreWebView2> _aiepMsgHooked = new();
    /// <summary>
    /// Lock object for _aiepMsgHooked only.
    /// </summary>
    private readonly object _aiepMsgLock = new();

    /// <summary>
    /// Fills the student login page through two script paths. With no stored school ID, it runs a
    /// short password-only script once. Otherwise it needs grade, class and number from the student
    /// file, injects a chained school, grade, class, number and password script up to ten times,
    /// and stops early when the page sets window.__HI_LOGIN_CLICKED. A second call for the same
    /// view while a run is active returns at once. The finally block always strips the hiding style
    /// and resets the page flags.
    /// </summary>
    private async System.Threading.Tasks.Task ApplyHiLearningAutoLoginAsync(WebView2 webView)
    {
        // Nothing can run before the WebView2 core is initialized; without this check the
        // dictionary lookups below would throw on a null key.
        if (webView?.CoreWebView2 == null) return;

        string savedPw = "";
        try
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\clfplatform"))
            {
                if (key != null)
                {
                    // 개별 비밀번호 사용 여부 체크
                    string usePersonal = (key.GetValue("use_personal_pw")?.ToString() ?? "0").Trim();

                    // The personal password wins only when use_personal_pw is exactly "1" after
                    // trimming and its value is non-empty. For example, with the flag "1" but an
                    // empty personal value, hi.goe is used.
                    if (usePersonal == "1")
                    {
                        // 개별 비번 사용이면 즉시 최우선 적용
                        savedPw = (key.GetValue("hi.goe.personal")?.ToString() ?? "").Trim();
                    }

                    // 개별 비번이 없거나 사용 안 함이면, 기본 비밀번호 로드
                    if (string.IsNullOrEmpty(savedPw))
                    {
                        savedPw = (key.GetValue("hi.goe")?.ToString() ?? "").Trim();
                    }
                }
            }
        }
        catch { savedPw = ""; }

        // Both values are empty strings when the key or values are missing, and that sends the run
        // down the password-only path below.
        var (savedSchoolID, savedSchoolName) = ReadHiSchoolFromRegistry();

        // Unlike the AIEP method, an existing entry is not cancelled: the running loop keeps going
        // and this call does nothing.
        if (_hiAutoLoginCts.ContainsKey(webView.CoreWebView2)) return;

        var cts = new System.Threading.CancellationTokenSource();
        // Registered before any await, so a call that re-enters during the delays sees this entry
        // and returns.
        _hiAutoLoginCts[webView.CoreWebView2] = cts;

        try
        {
            try
            {
                string url = "";
                try { url = webView.CoreWebView2.Source ?? ""; } catch { url = ""; }
                // Pages whose URL contains "today" are skipped; the return still passes through
                // the finally block, which removes this run's entry.
                if (url.Contains("today", StringComparison.OrdinalIgnoreCase)) return;

                // Without a school ID the school picker cannot be driven, so only the password is
                // filled and the login button clicked.
                if (string.IsNullOrWhiteSpace(savedSchoolID))
                {
                    if (string.IsNullOrWhiteSpace(savedPw)) return;

                    // Backslashes are doubled before quotes are escaped, so the added escape
                    // backslashes are not doubled again. For example, a'b\ becomes a\'b\\ inside
                    // the single-quoted JS literal.
                    string lpw = (savedPw ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
                    string legacyScript =
                        $@"
         (function(){{
           try {{
             var loginTab = document.querySelector('button.login--item.is--student') || document.querySelector('button.login--item');
             if (loginTab) loginTab.click();

             setTimeout(function(){{
               try {{
                 var pw = document.querySelector('.form-container.is-active input.password') || document.querySelector('input[placeholder=""비밀번호""]');
                 if(pw){{
                   pw.focus(); pw.click();
                   var ns = Object.getOwnPropertyDescriptor(window.HTMLInputElement.prototype, 'value').set;
                   if(ns) {{ ns.call(pw, '{lpw}'); }} else {{ pw.value = '{lpw}'; }}
                   pw.dispatchEvent(new Event('input', {{bubbles:true}}));
                   pw.dispatchEvent(new Event('change', {{bubbles:true}}));
                   pw.blur();
                 }}
               }} catch(e){{}}
             }}, 1000);

             setTimeout(function(){{
               try {{
                 var btn = document.querySelector('.form-container.is-active button.col-login--button') || document.querySelector('button.stdn_login_btn');
                 if(btn){{
                   btn.disabled = false; btn.removeAttribute('disabled'); btn.click();
                   
                   // 0.5초 뒤 2차 클릭
                   setTimeout(function() {{ try {{ btn.click(); }} catch(e){{}} }}, 500);
                   // 1.5초 뒤 3차 클릭 (버튼이 아직 있으면)
                   setTimeout(function() {{ 
                     try {{ 
                       var b = document.querySelector('.form-container.is-active button.col-login--button') || document.querySelector('button.stdn_login_btn');
                       if(b) b.click(); 
                     }} catch(e){{}} 
                   }}, 1500);

                   var dt=0; var dTimer=setInterval(function(){{
                     dt++; var dBtn=document.getElementById('confirmPoupOk');
                     if(dBtn && dBtn.offsetParent !== null){{ dBtn.click(); clearInterval(dTimer); }}
                     else if(dt>50){{ clearInterval(dTimer); }}
                   }}, 200);
                 }}
               }} catch(e){{}}
             }}, 1500);
           }} catch(e){{}}
         }})();";
                    // Runs once with no retry loop and no result check; errors from the script
                    // call are ignored.
                    try { await webView.CoreWebView2.ExecuteScriptAsync(legacyScript); } catch { }
                    return;
                }

                // Values come from fixed lines of the student file through CheckUserInfo; any
                // missing value ends the run before any script is injected.
                string grade = (CheckUserInfo("grade") ?? "").Trim();
                string cls = (CheckUserInfo("class") ?? "").Trim();
                string number = (CheckUserInfo("number") ?? "").Trim();
                // Drops leading zeros so the text matches the dropdown labels, for example "07"
                // becomes "7" and is later compared as "7번".
                if (int.TryParse(number, out int parsedNumber)) number = parsedNumber.ToString();
                if (string.IsNullOrWhiteSpace(grade) || string.IsNullOrWhiteSpace(cls) || string.IsNullOrWhiteSpace(number)) return;

                // Every value goes through the same backslash-then-quote escaping, because each is
                // placed inside a single-quoted JS string.
                string sSid = (savedSchoolID ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
                string sSName = (savedSchoolName ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
                string sGrade = (grade ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
                string sClass = (cls ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
                string sNum = (number ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
                string sPW = (savedPw ?? "").Replace("\\", "\\\\").Replace("'", "\\'");

                // The page script hides the picker layers, clicks the student tab, then after 400
                // ms opens the school search and types the name. It polls up to 30 times, 50 ms
                // apart, for an enabled search button, and up to 40 times for the label whose id
                // ends in the school ID. Next it clicks select and confirm, then chains the grade,
                // class and number dropdowns through waitAndClick, each polling up to 60 times,
                // 100 ms apart. doLogin fills the password and clicks login up to three times.
                // window.__tgHiAutoLoginRunning blocks overlapping runs and is cleared after 15 s.
                string hiScript =
                    $@"
         (function(){{
           if(window.__tgHiAutoLoginRunning) return; 
           window.__tgHiAutoLoginRunning = true;
           window.__HI_LOGIN_CLICKED = false;

           var targetSchoolID = '{sSid}';
           var targetSchoolName = '{sSName}';
           var targetGrade = '{sGrade}학년';
           var targetClass = '{sClass}반';
           var targetNum = '{sNum}번';
           var targetPW = '{sPW}';

           function hideUI(){{
             try{{
               if(document.getElementById('hi-hide-ui')) return;
               var style=document.createElement('style');
               style.id='hi-hide-ui';
               style.innerHTML='.layer-search__school, .layer__dim, .dropdown--box {{ opacity:0 !important; pointer-events:none !important; }}';
               document.head.appendChild(style);
             }}catch(e){{}}
           }}

           function showUI(){{
             try{{
               var style=document.getElementById('hi-hide-ui');
               if(style) style.remove();
             }}catch(e){{}}
           }}

           function hardClick(el) {{
             if(!el) return;
             try {{
               el.dispatchEvent(new MouseEvent('mousedown', {{ bubbles: true, cancelable: true, view: window }}));
               el.dispatchEvent(new MouseEvent('mouseup', {{ bubbles: true, cancelable: true, view: window }}));
               el.dispatchEvent(new MouseEvent('click', {{ bubbles: true, cancelable: true, view: window }}));
             }} catch(e){{}}
             try {{ el.click(); }} catch(e){{}}
           }}

           function forceInput(el, val) {{
             try {{
               el.focus();
               var ns = Object.getOwnPropertyDescriptor(window.HTMLInputElement.prototype, 'value').set;
               if(ns) ns.call(el, val); else el.value = val;
               el.dispatchEvent(new Event('input', {{ bubbles: true }}));
               el.dispatchEvent(new Event('change', {{ bubbles: true }}));
             }} catch(e) {{}}
           }}

           function waitAndClick(btnId, targetTxt, cb) {{
             var btn = document.getElementById(btnId); if(btn) hardClick(btn);
             var checks = 0; var timer = setInterval(function() {{
               checks++; if(checks > 60) {{ clearInterval(timer); showUI(); return; }}
               var items = document.querySelectorAll('.dropdown--item');
               for(var i = 0; i < items.length; i++) {{
                 var itemTxt = (items[i].innerText || '').replace(/\s/g, '');
                 var searchTxt = targetTxt.replace(/\s/g, '');
                 if(itemTxt !== '' && itemTxt === searchTxt) {{
                   hardClick(items[i]); clearInterval(timer); if(cb) cb(); return;
                 }}
               }}
               if(checks % 10 === 0 && btn) hardClick(btn);
             }}, 100);
           }}

           function bypassSelectSchool() {{
             var openBtn = document.querySelector('.form-container.is-active input[placeholder=""학교를 설정해주세요""]') || document.querySelector('input[placeholder=""학교를 설정해주세요""]');
             if(openBtn) {{ hardClick(openBtn); if(openBtn.parentElement) hardClick(openBtn.parentElement); }}

             setTimeout(function() {{
               var searchInp = document.querySelector('input[placeholder=""학교명을 입력해주세요""]');
               if(searchInp) {{
                 forceInput(searchInp, targetSchoolName);
                 searchInp.dispatchEvent(new KeyboardEvent('keyup', {{ bubbles: true, key: 'Enter' }}));
               }}

               var btnTries = 0;
               var btnTimer = setInterval(function() {{
                 btnTries++;
                 var btns = document.querySelectorAll('button.button-main.is--small.violet');
                 var searchBtn = null;
                 for(var i = 0; i < btns.length; i++) {{ if((btns[i].innerText || '').trim() === '검색') {{ searchBtn = btns[i]; break; }} }}

                 if(searchBtn && !searchBtn.disabled && !searchBtn.hasAttribute('disabled')) {{
                   clearInterval(btnTimer); hardClick(searchBtn); startLabelSniper();
                 }} else if (btnTries > 30) {{
                   clearInterval(btnTimer); showUI(); if(searchBtn) {{ searchBtn.disabled=false; searchBtn.removeAttribute('disabled'); hardClick(searchBtn); }} startLabelSniper();
                 }}
               }}, 50);

               function startLabelSniper() {{
                 var checks = 0;
                 var searchTimer = setInterval(function() {{
                   checks++;
                   var targetLabel = document.querySelector('label[for=""school-select' + targetSchoolID + '""]');
                   if(targetLabel) {{
                     clearInterval(searchTimer); hardClick(targetLabel);

                     setTimeout(function() {{
                       var selBtns = document.querySelectorAll('button.button-main.violet');
                       var selBtn = null;
                       for(var j = 0; j < selBtns.length; j++) {{ if((selBtns[j].innerText || '').trim() === '선택') {{ selBtn = selBtns[j]; break; }} }}
                       if(selBtn) {{ selBtn.disabled = false; hardClick(selBtn); }}

                       setTimeout(function() {{
                         var confirmBtn = document.getElementById('confirmPoupOk');
                         if(confirmBtn) {{ confirmBtn.disabled = false; hardClick(confirmBtn); }}
                         setTimeout(function() {{ waitAndClick('selectedStdnSchyr', targetGrade, startClass); }}, 300);
                       }}, 300);
                     }}, 200);
                   }} else if (checks > 40) {{
                     clearInterval(searchTimer); showUI();
                   }}
                 }}, 50);
               }}
             }}, 400);
           }}

           function startClass() {{ waitAndClick('selectedStdnBan', targetClass, startNum); }}
           function startNum() {{ waitAndClick('selectedStdnNum', targetNum, doLogin); }}

           function doLogin() {{
             var pwTries = 0;
             var pwTimer = setInterval(function() {{
               pwTries++;
               var pw = document.querySelector('.form-container.is-active input.password') || document.querySelector('input[placeholder=""비밀번호""]');

               if(pw) {{
                 clearInterval(pwTimer);
                 forceInput(pw, targetPW);
                 pw.dispatchEvent(new KeyboardEvent('keydown', {{ bubbles: true, key: 'Enter', keyCode: 13 }}));

                 setTimeout(function() {{
                   var loginTries = 0;
                   var loginTimer = setInterval(function() {{
                     loginTries++;
                     var btn = document.querySelector('.form-container.is-active button.col-login--button') || document.querySelector('button.stdn_login_btn');

                     if(btn) {{
                       clearInterval(loginTimer);
                       window.__HI_LOGIN_CLICKED = true; 
                       showUI();
                       try{{ btn.disabled = false; btn.removeAttribute('disabled'); }}catch(e){{}}
                       
                       // 1차 클릭
                       hardClick(btn);

                       // 2차 클릭 (0.5초 뒤)
                       setTimeout(function() {{ try {{ hardClick(btn); }} catch(e){{}} }}, 500);

                       // 3차 클릭 (추가 1초 뒤 - 총 1.5초)
                       setTimeout(function() {{ 
                         try {{ 
                           var lastBtn = document.querySelector('.form-container.is-active button.col-login--button') || document.querySelector('button.stdn_login_btn');
                           if(lastBtn) hardClick(lastBtn); 
                         }} catch(e){{}} 
                       }}, 1500);

                       var dt = 0;
                       var dTimer = setInterval(function() {{
                         dt++;
                         var dBtn = document.getElementById('confirmPoupOk');
                         if(dBtn && dBtn.offsetParent !== null) {{ clearInterval(dTimer); hardClick(dBtn); }} 
                         else if(dt > 50) {{ clearInterval(dTimer); }}
                       }}, 200);
                     }} else if(loginTries > 30) {{
                       clearInterval(loginTimer); showUI();
                     }}
                   }}, 100);
                 }}, 400);

               }} else if(pwTries > 50) {{
                 clearInterval(pwTimer); showUI();
               }}
             }}, 100);
           }}

           hideUI();
           var studentTab = document.querySelector('button.login--item.is--student') || document.querySelector('button.login--item'); 
           if(studentTab) {{ hardClick(studentTab); }}
           setTimeout(bypassSelectSchool, 400);
           setTimeout(function(){{ try{{ window.__tgHiAutoLoginRunning=false; showUI(); }}catch(e){{}} }}, 15000);

         }})();";

                // Gives the page time to settle before the first injection; cancelling cts during
                // this delay throws TaskCanceledException, which the catch below absorbs.
                await System.Threading.Tasks.Task.Delay(500, cts.Token);

                // Up to 10 injections about 500 ms apart. While the first page run is in progress,
                // later injections return at once because of the in-page running flag, so each one
                // acts only as a poll of __HI_LOGIN_CLICKED.
                for (int attempt = 0; attempt < 10; attempt++)
                {
                    if (cts.IsCancellationRequested || webView.CoreWebView2 == null) break;

                    try { await webView.CoreWebView2.ExecuteScriptAsync(hiScript); } catch { }

                    try
                    {
                        // ExecuteScriptAsync returns the JSON result text, so a successful check
                        // comes back as the string true.
                        string loginResult = await webView.CoreWebView2.ExecuteScriptAsync("window.__HI_LOGIN_CLICKED === true");
                        if (loginResult != null && loginResult.Contains("true")) return;
                    }
                    catch { }

                    await System.Threading.Tasks.Task.Delay(500, cts.Token);
                }
            }
            catch (System.Threading.Tasks.TaskCanceledException) { }
        }
        finally
        {
            try
            {
                // Cleanup runs on every exit path, including early returns and cancellation, so
                // the hidden picker is never left invisible and a later run is not blocked by
                // stale page flags.
                if (webView?.CoreWebView2 != null)
                    await webView.CoreWebView2.ExecuteScriptAsync("try{var s=document.getElementById('hi-hide-ui'); if(s) s.remove(); window.__tgHiAutoLoginRunning=false; window.__HI_LOGIN_CLICKED=false;}catch(e){}");
            }
            catch { }

            // The entry is removed only if it still belongs to this run, so a newer run that
            // registered its own source is not dropped.
            if (webView?.CoreWebView2 != null && _hiAutoLoginCts.TryGetValue(webView.CoreWebView2, out var cur) && cur == cts)
                _hiAutoLoginCts.Remove(webView.CoreWebView2);

            // Disposed after removal so no other code finds a disposed source in the map.
            try { cts.Dispose(); } catch { }
        }
    }


    /// <summary>
    /// Returns trimmed HiLearningSchoolId and HiLearningSchoolName, or two empty strings if the key
    /// is missing or reading throws; callers treat an empty ID as having no school.
    /// </summary>
    private (string SchoolID, string SchoolName) ReadHiSchoolFromRegistry()
    {
        try
        {
            using RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\clfplatform");
            if (key == null) return ("", "");

            string sid = (key.GetValue("HiLearningSchoolId")?.ToString() ?? "").Trim();
            string sname = (key.GetValue("HiLearningSchoolName")?.ToString() ?? "").Trim();

            return (sid, sname);
        }
        catch
        {
            return ("", "");
        }
    }


    /// <summary>
    /// Returns the stored login ID trimmed, or "" when the key or value is missing or reading
    /// fails.
    /// </summary>
    private string ReadAiepIdFromRegistry()
    {
        try
        {
            using RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\clfplatform");
            return (key?.GetValue("aiepID")?.ToString() ?? "").Trim();
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Saves a trimmed ID and creates the key if needed; empty or whitespace IDs are ignored, so a
    /// stored ID is never cleared here, and write errors are swallowed.
    /// </summary>
    private void WriteAiepIdToRegistry(string id)
    {
        try
        {
            id = (id ?? "").Trim();
            if (id.Length == 0) return;

            using RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\clfplatform");
            key?.SetValue("aiepID", id, RegistryValueKind.String);
        }
        catch { }
    }

    // 로그인 버튼을 누르는 순간 입력한 ID만 "임시"로 캡처 → 로그인 성공(최종 URL 도착) 이후에만 레지스트리에 저장
    private void EnsureAiepWebMessageHooked(WebView2 webView)
    {
        // Adds the message handler once per CoreWebView2; the injected script sends
        // "aiepTempId|<value>" whenever the ID input changes.
        if (webView?.CoreWebView2 == null) return;

        lock (_aiepMsgLock)
        {
            if (_aiepMsgHooked.Contains(webView.CoreWebView2)) return;

            _aiepMsgHooked.Add(webView.CoreWebView2);

            // The handler keeps only the latest non-empty ID; it is committed later by
            // TryCommitAiepTempIdIfLoginSucceeded.
            webView.CoreWebView2.WebMessageReceived += (s, e) =>
            {
                try
                {
                    string msg = e.TryGetWebMessageAsString();
                    if (string.IsNullOrEmpty(msg)) return;

                    // Messages without this exact prefix are ignored. For example, "aiepTempId|
                    // s123 " stores "s123".
                    if (msg.StartsWith("aiepTempId|", StringComparison.Ordinal))
                    {
                        string id = msg.Substring("aiepTempId|".Length).Trim();
                        if (!string.IsNullOrEmpty(id))
                            _aiepTempCapturedId = id;
                    }
                }
                catch { }
            };
        }
    }

    /// <summary>
    /// Writes the captured ID to the registry once the given URL shows the post-login page, then
    /// clears it so the same value is not written again; with no captured ID or an empty URL it
    /// does nothing.
    /// </summary>
    private void TryCommitAiepTempIdIfLoginSucceeded(string url)
    {
        try
        {
            if (string.IsNullOrEmpty(_aiepTempCapturedId)) return;
            if (string.IsNullOrEmpty(url)) return;

            // All three substrings must appear, case-insensitively, so an unrelated page on the
            // same host does not trigger the save.
            if (url.Contains("aiep", StringComparison.OrdinalIgnoreCase) &&
                url.Contains("gbe", StringComparison.OrdinalIgnoreCase) &&
                url.Contains("mainStdntEl.", StringComparison.OrdinalIgnoreCase))
            {
                WriteAiepIdToRegistry(_aiepTempCapturedId);
                _aiepTempCapturedId = "";
            }
        }
        catch { }
    }

    // 입력칸 반복 채우기 + 로그인 버튼 클릭
    // 입력된 ID는 임시로만 캡처하고, 성공 URL 도착 시에만 레지스트리에 저장
    private async System.Threading.Tasks.Task ApplyAiepAutoLoginAsync(WebView2 webView)
    {
        // Fills the ID and password fields and clicks login by injecting a script ten times, about
        // 500 ms apart. Unlike the Hi method, a new call cancels and replaces any loop already
        // running for the same view.
        if (webView?.CoreWebView2 == null) return;

        // WebMessage 훅(1회)
        EnsureAiepWebMessageHooked(webView);

        // 저장된 비밀번호 로드 (개별비밀번호 우선 -> 기본 비밀번호 fallback)
        string savedId = "";
        string savedPw = "";
        try
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\clfplatform"))
            {
                if (key != null)
                {
                    // use_personal_pw == 1 이면 hi.goe.personal 최우선 사용
                    object usePw = key.GetValue("use_personal_pw");
                    // Here the flag must be exactly "1" with no trimming, and the stored passwords
                    // are not trimmed either.
                    if (usePw != null && usePw.ToString() == "1")
                    {
                        object personalPw = key.GetValue("hi.goe.personal");
                        if (personalPw != null) savedPw = personalPw.ToString() ?? "";
                    }

                    // 개별 비밀번호가 없거나 사용하지 않으면 hi.goe(기본 비밀번호) 사용
                    if (string.IsNullOrEmpty(savedPw))
                    {
                        object hiGoePw = key.GetValue("hi.goe");
                        if (hiGoePw != null) savedPw = hiGoePw.ToString() ?? "";
                    }
                }
            }
        }
        catch { savedPw = ""; }

        // 학생용 ID는 CheckUserInfo("id") 로직을 사용
        try
        {
            // If the student file gives no ID, the registry value saved after an earlier
            // successful login is used instead.
            savedId = CheckUserInfo("id") ?? "";
        }
        catch { savedId = ""; }

        // CheckUserInfo가 비면(학생모드 파일 없음 등) 레지스트리 백업 값으로 보완
        if (string.IsNullOrWhiteSpace(savedId))
        {
            savedId = ReadAiepIdFromRegistry();
        }

        System.Threading.CancellationTokenSource cts;
        // The old source is cancelled and disposed under the lock. Its loop then ends in
        // TaskCanceledException or ObjectDisposedException, and its finally block sees it is no
        // longer current.
        lock (_aiepLock)
        {
            if (_aiepAutoLoginCts.TryGetValue(webView.CoreWebView2, out var old))
            {
                try { old.Cancel(); } catch { }
                try { old.Dispose(); } catch { }
                _aiepAutoLoginCts.Remove(webView.CoreWebView2);
            }

            cts = new System.Threading.CancellationTokenSource();
            _aiepAutoLoginCts[webView.CoreWebView2] = cts;
        }

        const int attempts = 10;

        try
        {
            // Each pass re-injects the script, so fields that render late are still filled; the
            // in-page flags keep the tab click and login click to one each per page load.
            for (int attempt = 0; attempt < attempts; attempt++)
            {
                if (cts.IsCancellationRequested || webView.CoreWebView2 == null) break;

                string escapedId = (savedId ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
                string escapedPw = (savedPw ?? "").Replace("\\", "\\\\").Replace("'", "\\'");

                // On the first run, if the student tab is present, the script only clicks it and
                // returns; filling starts on a later pass. The input listener is attached before
                // filling, so the script's own fill, which dispatches an input event, also posts
                // the saved ID as the temporary capture. Fields are filled only when empty, and
                // login is clicked 1 s later only when both fields and both stored values are
                // non-empty.
                string script =
        $@"
(function(){{
  function inputAndTrigger(el, val) {{
      if(!el) return;
      try {{
        el.focus();
        el.value = val;
        el.dispatchEvent(new Event('input', {{bubbles:true}}));
        el.dispatchEvent(new Event('change', {{bubbles:true}}));
        el.blur();
      }} catch(e) {{}}
  }}

  var idEl = document.querySelector('input[name=""id""]') || document.getElementById('id');
  var pwEl = document.querySelector('input[name=""password""]') || document.getElementById('password');

  var btn = document.getElementById('submitBtn')
            || document.querySelector('button.btn.is-primary.is-lg')
            || document.querySelector('button[onclick*=""on_submit""]');

  // 학생 탭 1회 클릭
  try {{
      var tab = document.querySelector('div.cl-control.student');
      if(tab && !window.__TAB_DONE) {{
          tab.click();
          window.__TAB_DONE = true;
          return;
      }}
  }} catch(e) {{}}

  // 입력 감지 -> C#으로 tempCapturedId 보냄
  if (idEl && idEl.dataset._chkMonitor !== '1') {{
      idEl.dataset._chkMonitor = '1';
      idEl.addEventListener('input', function() {{
          try {{
              var val = (this.value || '').trim();
              if(window.chrome && window.chrome.webview) {{
                  window.chrome.webview.postMessage('aiepTempId|' + val);
              }}
          }} catch(e) {{}}
      }});
  }}

  if (idEl && !idEl.value && '{escapedId}' !== '') {{
      inputAndTrigger(idEl, '{escapedId}');
  }}
  if (pwEl && !pwEl.value && '{escapedPw}' !== '') {{
      inputAndTrigger(pwEl, '{escapedPw}');
  }}

  if (idEl && pwEl && idEl.value && pwEl.value) {{
      if ('{escapedId}' !== '' && '{escapedPw}' !== '') {{
          if (btn && !window.__LOGIN_CLICKED) {{
              window.__LOGIN_CLICKED = true;
              setTimeout(function(){{ try{{ btn.click(); }}catch(e){{}} }}, 1000);
          }}
      }}
  }}
}})();";

                try { await webView.CoreWebView2.ExecuteScriptAsync(script); } catch { }
                // A cancelled or disposed token ends the loop through the catches below instead of
                // waiting out the remaining attempts.
                await System.Threading.Tasks.Task.Delay(500, cts.Token);
            }
        }
        catch (System.Threading.Tasks.TaskCanceledException) { }
        // A newer run has already disposed this run's token source.
        catch (ObjectDisposedException) { }
        finally
        {
            lock (_aiepLock)
            {
                // The entry is removed only if it still holds this run's source; a newer run's
                // entry stays.
                if (webView?.CoreWebView2 != null &&
                    _aiepAutoLoginCts.TryGetValue(webView.CoreWebView2, out var cur) &&
                    cur == cts)
                {
                    _aiepAutoLoginCts.Remove(webView.CoreWebView2);
                }
            }

            try { cts.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Asks the page for microphone access and stops the returned tracks at once, so the permission
    /// prompt or grant happens without keeping the device open. Every failure is ignored, including
    /// a null webView.
    /// </summary>
    private async System.Threading.Tasks.Task ForceMicrophoneRequestAsync(WebView2 webView)
    {
        try
        {
            string script = @"
            (async () => {
                try {
                    let stream = await navigator.mediaDevices.getUserMedia({ audio: true });
                    // 얻은 스트림은 바로 멈추기
                    stream.getTracks().forEach(t => t.stop());
                } catch (e) {
                    // 실패해도 무시
                }
            })();
        ";

            await webView.CoreWebView2.ExecuteScriptAsync(script);
        }
        catch { }
    }


    // 파비콘 URL을 비동기적으로 추출하는 메서드
    private async Task<string> GetFaviconUrlAsync(string url)
    {
        try
        {
            // Any URL on this host is reduced to its root page before the HTML is fetched.
            if (url.Contains("kahoot.it")) url = "https://kahoot.it";

            // A browser-like User-Agent is sent with the request; the client is created and
            // disposed on every call.
            using var httpClient = new System.Net.Http.HttpClient();
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64)");
            var htmlContent = await httpClient.GetStringAsync(url);

            var document = new HtmlAgilityPack.HtmlDocument();
            document.LoadHtml(htmlContent);

            // 파비콘 링크를 찾는 XPath
            var iconNode = document.DocumentNode.SelectSingleNode("//link[@rel='shortcut icon' or @rel='icon']");
            // Only the first link whose rel is exactly "icon" or "shortcut icon" is used; other
            // rel spellings fall through to the /favicon.ico default.
            if (iconNode != null)
            {
                var iconHref = iconNode.GetAttributeValue("href", string.Empty);

                if (!iconHref.StartsWith("http"))
                {
                    var baseUri = new Uri(url);
                    iconHref = new Uri(baseUri, iconHref).AbsoluteUri;
                }

                return iconHref;
            }

            // 기본 favicon.ico 경로 반환
            var uri = new Uri(url);
            return uri.Scheme + "://" + uri.Authority + "/favicon.ico";
        }
        catch
        {
            // 실패시 null 반환
        }
        // Reached only after an exception, such as a network failure, a malformed URL or a
        // relative input URL; callers get null, not an empty string.
        return null;
    }

    /// <summary>
    /// Reads one value from the serveraddr.bin text file, looking first in LocalApplicationData and
    /// then in the student program folder. Known keys map to fixed lines: grade to index 2, class
    /// to 3, number to 4 and name to 5. Unknown keys, a missing file or a file with too few lines
    /// return null.
    /// </summary>
    private static string CheckUserInfo(string key)
    {
        try
        {
            string serverAddrFilePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "serveraddr.bin");
            if (!File.Exists(serverAddrFilePath))
                serverAddrFilePath = Path.Combine(Program.programPathStudent, "serveraddr.bin");
            if (!File.Exists(serverAddrFilePath)) return null;

            // A file with fewer than six lines throws IndexOutOfRangeException for the higher
            // indexes, which the catch turns into null.
            string[] textArr = File.ReadAllLines(serverAddrFilePath);

            if (key == "number") return textArr[4].Trim();
            if (key == "name") return textArr[5].Trim();
            if (key == "class") return textArr[3].Trim();
            if (key == "grade") return textArr[2].Trim();
            return null;
        }
        catch
        {
            return null;
        }
    }


    /// <summary>
    /// Makes a plain left click toggle between select-all and no selection, without disturbing a
    /// drag-selection or any partial selection already made.
    /// </summary>
    private void UrlTextBox_MouseUp(object sender, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Right) return;
        // A drag ends here with its own selection kept, and the toggle state resets so the next
        // click selects all.
        if (isDragged)
        {
            isUrlTextBoxClicked = false;
            return;
        }

        if (urlTextBox.SelectionLength >= 1)
        {
            isUrlTextBoxClicked = false;
            return;
        }

        // 전체선택이 되어있는 상태에서 클릭시
        if (isUrlTextBoxClicked)
        {
            // A second click on fully selected text collapses the selection and leaves the caret
            // where the control puts it.
            urlTextBox.SelectionLength = 0;
            isUrlTextBoxClicked = false;
            return;
        }

        // 전체선택이 안되어있는 상태에서 클릭시
        if (!isUrlTextBoxClicked)
        {
            // The first click selects everything, so the whole URL can be typed over.
            urlTextBox.SelectAll();
            isUrlTextBoxClicked = true;
            return;
        }
    }

    /// <summary>
    /// Resets drag tracking at the start of each left or middle press; MouseMove sets it again if
    /// the button moves.
    /// </summary>
    private void UrlTextBox_MouseDown(object sender, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Right) return;
        isDragged = false;
    }

    /// <summary>
    /// Only moves with the left button held count as a drag.
    /// </summary>
    private void UrlTextBox_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Right) return;
        if (e.Button == MouseButtons.Left) isDragged = true;
    }

    private void UrlTextBox_MouseHover(object sender, EventArgs e)
    {
        // Syncs the flag with the real selection before a click, so text that is already fully
        // selected is cleared on the next click; an empty box counts as fully selected, since both
        // lengths are 0.
        if (urlTextBox.SelectionLength == urlTextBox.TextLength)
        {
            isUrlTextBoxClicked = true;
            return;
        }

        isUrlTextBoxClicked = false;
    }

    /// <summary>
    /// After focus leaves, the next click starts again from select-all.
    /// </summary>
    private void UrlTextBox_LostFocus(object sender, EventArgs e)
    {
        isUrlTextBoxClicked = false;
    }

    // reserved[] 탭(파비콘/스코어보드/바로가기 등)은 건드리지 않고,
    // 우측 PDF 탭의 제목과 아이콘만 맞춥니다.
    private void EnsurePdfClassTabVisual()
    {
        try
        {
            // Does nothing if the tab is missing, disposed or no longer in tabControl, because
            // GetTabRect below needs a valid index.
            if (_pdfClassTab == null || _pdfClassTab.IsDisposed || tabControl == null || !tabControl.TabPages.Contains(_pdfClassTab))
                return;

            // 탭 제목은 레이아웃용 고정 문자열로 맞춤
            if (!string.Equals(_pdfClassTab.Text, PdfClassTabLayoutTitle, StringComparison.Ordinal))
                _pdfClassTab.Text = PdfClassTabLayoutTitle;

            // PDF 탭 아이콘이 없을 때만 프로그램 아이콘을 DPI에 맞는 크기로 1회 추가합니다.
            if (!tabIcons.ContainsKey(_pdfClassTab))
            {
                // The base icon depends on Program.programNameSelect; the value 2 picks the
                // linkable resource.
                var baseIcon = Program.programNameSelect == 2 ? Properties.Resources.linkable : Properties.Resources.icon;
                using (Bitmap bmp = baseIcon.ToBitmap())
                {
                    // Scales the 16-pixel base size by DPI and never goes below 16. For example,
                    // 96 DPI gives 16, 144 DPI gives 24 and 120 DPI gives 20.
                    int side = (int)Math.Max(16, Math.Round(16.0 * DeviceDpi / 96.0));
                    // This bitmap is not disposed here; tabIcons keeps it for as long as the entry
                    // stays.
                    Bitmap tabIcon = new Bitmap(side, side);
                    using (Graphics g = Graphics.FromImage(tabIcon))
                    {
                        g.Clear(Color.Transparent);
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.DrawImage(bmp, new Rectangle(0, 0, side, side));
                    }
                    // Because the key now exists, later calls skip icon creation and do not
                    // allocate another bitmap.
                    tabIcons[_pdfClassTab] = tabIcon;
                }
            }



            // 다시 그리기
            tabControl.Invalidate(tabControl.GetTabRect(tabControl.TabPages.IndexOf(_pdfClassTab)));
        }
        catch { }
    }

}
