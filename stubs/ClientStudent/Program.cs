// Stand-in for the parent "student client" program that, on a real PC,
// delivers lesson material and steers renraNor. It serves renraNor's two local pipes:
//   AIClass.PdfClass.ClientStudent   - PDF class commands out ("CMD|n|base64 json"), READY/EVENT lines in
//   AIClass.TeacherSend.ClientStudent - one base64 file path in, "OK|<copy>" or "ERR|<message>" out
// Commands are typed on standard input; see Usage below.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.Win32;

namespace ClientStudent
{
    internal static class Program
    {
        private const string PdfPipeName = "AIClass.PdfClass.ClientStudent";
        private const string SendPipeName = "AIClass.TeacherSend.ClientStudent";
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
        private static readonly object Sync = new object();
        private static readonly List<string> Pending = new List<string>();
        private static StreamWriter _writer;
        private static string _lastSessionId = "";

        private static readonly Dictionary<string, int> Numbers = new Dictionary<string, int>
        {
            ["open"] = 131, ["close"] = 132, ["focus"] = 133, ["heartbeat"] = 134, ["view"] = 135,
            ["view2"] = 136, ["stroke"] = 137, ["clear"] = 138, ["permission"] = 140,
        };

        private const string Usage =
@"ClientStudent (stand-in) - options: [--pending] [--start <renraNor.exe>] [--stay]
stdin commands, one per line (JSON on one line; omitted JSON = {""sessionId"":<last opened>}):
  open {json}         CMD 131  e.g. open {""sessionId"":""s1"",""pdfUrl"":""file:///path/book.pdf"",""fusionActiveResourceId"":""r1"",""fusionActiveResourceType"":""Pdf"",""fusionTabs"":[{""resourceId"":""r1"",""title"":""교재"",""resourceType"":""Pdf""}],""page"":1,""follow"":true}
  close [sessionId]   CMD 132  payload {""sessionId"":...} (default: last opened session)
  focus [json]        CMD 133      heartbeat [json]   CMD 134
  view {json}         CMD 135  {""sessionId"",""page"",""scroll"",""zoom"",""follow"",""visibleRatio"",""isPlaying""}
  view2 {json}        CMD 136  (renraNor treats 136 exactly like 135)
  stroke {json}       CMD 137  passed to window.pdfClassAddStroke(json)
  clear {json}        CMD 138  passed to window.pdfClassClear(json)
  permission {json}   CMD 140  {""allowed"",""submitAllowed"",""authorName"",""inkColor"",""clientId"",""ownerId""}
  raw <number> {json} any command number (139 is ignored by renraNor)
  help | quit";

        private static int Main(string[] args)
        {
            try { Console.OutputEncoding = Utf8; Console.InputEncoding = Utf8; } catch { }
            bool stay = false;
            string startPath = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--stay") stay = true;
                else if (args[i] == "--pending") SetPending();
                else if (args[i] == "--start" && i + 1 < args.Length) startPath = args[++i];
                else { Console.WriteLine(Usage); return args[i] == "--help" ? 0 : 2; }
            }

            StartThread(PdfLoop);
            StartThread(SendLoop);
            Console.WriteLine(Usage);
            if (startPath != null) StartRenraNor(startPath);

            var stdin = new StreamReader(Console.OpenStandardInput(), Utf8);
            string line;
            while ((line = stdin.ReadLine()) != null)
            {
                if (!HandleCommand(line.Trim())) return 0;
            }

            if (stay)
            {
                Log("[stdin] EOF; --stay: serving until killed");
                Thread.Sleep(Timeout.Infinite);
            }
            // Short drain: give queued commands a few seconds to reach renraNor, then let replies arrive.
            for (int i = 0; i < 50 && PendingCount() > 0; i++) Thread.Sleep(100);
            Thread.Sleep(1000);
            Log("[stdin] EOF; exiting");
            return 0;
        }

        private static void StartThread(ThreadStart body) => new Thread(body) { IsBackground = true }.Start();

        private static void Log(string text) { lock (Console.Out) Console.WriteLine(text); }

        private static int PendingCount() { lock (Sync) return Pending.Count; }

        private static void SetPending()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\clfplatform"))
                key.SetValue("pdfClassPending", "1");
            Log(@"[reg] HKCU\Software\clfplatform pdfClassPending = 1");
        }

        private static void StartRenraNor(string path)
        {
            path = Path.GetFullPath(path);
            var psi = new ProcessStartInfo(path) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(path) };
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MONO_IOMAP")))
                psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            try
            {
                Log("[start] pid " + Process.Start(psi).Id + ": " + path);
            }
            catch (Exception ex) when (Type.GetType("Mono.Runtime") != null)
            {
                // Fallback when the runtime does not launch managed .exe files by itself.
                Log("[start] direct start failed (" + ex.Message + "); using mono");
                psi.FileName = "mono";
                psi.Arguments = "\"" + path + "\"";
                Log("[start] pid " + Process.Start(psi).Id + ": mono " + path);
            }
        }

        // Returns false when the user asked to quit.
        private static bool HandleCommand(string line)
        {
            if (line.Length == 0 || line.StartsWith("#")) return true;
            int space = line.IndexOf(' ');
            string verb = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            int number;
            string json;

            if (verb == "quit" || verb == "exit") return false;
            if (verb == "help") { Log(Usage); return true; }
            if (verb == "close")
            {
                string id = rest.Length > 0 ? rest : _lastSessionId;
                number = 132;
                json = JsonSerializer.Serialize(new Dictionary<string, string> { ["sessionId"] = id });
            }
            else if (verb == "raw")
            {
                int sp = rest.IndexOf(' ');
                if (!int.TryParse(sp < 0 ? rest : rest.Substring(0, sp), out number) || number < 0 || number > 255)
                {
                    Log("[error] usage: raw <number 0-255> {json}");
                    return true;
                }
                json = sp < 0 ? "{}" : rest.Substring(sp + 1).Trim();
            }
            else if (Numbers.TryGetValue(verb, out number))
            {
                json = rest.Length > 0
                    ? rest
                    : JsonSerializer.Serialize(new Dictionary<string, string> { ["sessionId"] = _lastSessionId });
            }
            else
            {
                Log("[error] unknown command '" + verb + "' (type help)");
                return true;
            }

            try
            {
                using (JsonDocument doc = JsonDocument.Parse(json))
                {
                    if (number == 131 && doc.RootElement.ValueKind == JsonValueKind.Object &&
                        doc.RootElement.TryGetProperty("sessionId", out JsonElement sid) && sid.ValueKind == JsonValueKind.String)
                        _lastSessionId = sid.GetString() ?? "";
                }
            }
            catch (JsonException ex)
            {
                Log("[error] invalid JSON: " + ex.Message);
                return true;
            }
            Send("CMD|" + number + "|" + Convert.ToBase64String(Utf8.GetBytes(json)), number + " " + json);
            return true;
        }

        private static void Send(string line, string description)
        {
            lock (Sync)
            {
                if (_writer != null)
                {
                    try
                    {
                        _writer.WriteLine(line);
                        Log("[pdf] sent CMD " + description);
                        return;
                    }
                    catch (Exception ex)
                    {
                        Log("[pdf] write failed: " + ex.Message);
                        _writer = null;
                    }
                }
                Pending.Add(line);
                Log("[pdf] renraNor not connected; queued CMD " + description);
            }
        }

        private static void PdfLoop()
        {
            while (true)
            {
                try
                {
                    using (var pipe = new NamedPipeServerStream(PdfPipeName, PipeDirection.InOut, 1,
                               PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                    {
                        pipe.WaitForConnection();
                        var writer = new StreamWriter(pipe, Utf8) { AutoFlush = true };
                        var reader = new StreamReader(pipe, Utf8);
                        lock (Sync)
                        {
                            Log("[pdf] renraNor connected");
                            foreach (string queued in Pending) writer.WriteLine(queued);
                            if (Pending.Count > 0) Log("[pdf] sent " + Pending.Count + " queued command(s)");
                            Pending.Clear();
                            _writer = writer;
                        }
                        try
                        {
                            string line;
                            while ((line = reader.ReadLine()) != null) PrintIncoming(line);
                        }
                        finally
                        {
                            lock (Sync) _writer = null;
                            Log("[pdf] renraNor disconnected; waiting for the next connection");
                        }
                    }
                }
                catch (Exception ex) when (!(ex is ThreadAbortException))
                {
                    Log("[pdf] pipe error: " + ex.Message);
                    Thread.Sleep(500);
                }
            }
        }

        private static void PrintIncoming(string line)
        {
            if (line.StartsWith("EVENT|", StringComparison.Ordinal))
            {
                string decoded;
                try { decoded = Utf8.GetString(Convert.FromBase64String(line.Substring(6))); }
                catch (FormatException) { decoded = "(bad base64) " + line.Substring(6); }
                Log("[pdf] EVENT " + decoded);
            }
            else
            {
                Log("[pdf] " + line);
            }
        }

        private static void SendLoop()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ClientStudent", "received");
            while (true)
            {
                try
                {
                    using (var pipe = new NamedPipeServerStream(SendPipeName, PipeDirection.InOut, 1,
                               PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                    {
                        pipe.WaitForConnection();
                        var reader = new StreamReader(pipe, Utf8);
                        var writer = new StreamWriter(pipe, Utf8) { AutoFlush = true };
                        string request = reader.ReadLine();
                        string reply = HandleSendRequest(request, folder);
                        Log("[send] " + reply);
                        writer.WriteLine(reply);
                    }
                }
                catch (Exception ex) when (!(ex is ThreadAbortException))
                {
                    Log("[send] pipe error: " + ex.Message);
                    Thread.Sleep(500);
                }
            }
        }

        private static string HandleSendRequest(string request, string folder)
        {
            string path;
            try { path = Utf8.GetString(Convert.FromBase64String((request ?? "").Trim())); }
            catch (FormatException) { return "ERR|잘못된 요청입니다 (base64 아님)."; }
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return "ERR|제출할 파일을 찾을 수 없습니다: " + path;
            try
            {
                Directory.CreateDirectory(folder);
                string target = Path.Combine(folder, Path.GetFileName(path));
                if (File.Exists(target))
                    target = Path.Combine(folder, Path.GetFileNameWithoutExtension(path) + "_" +
                        DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + Path.GetExtension(path));
                File.Copy(path, target);
                Log("[send] received " + path + " -> " + target);
                return "OK|" + target;
            }
            catch (Exception ex)
            {
                return "ERR|파일을 복사하지 못했습니다: " + ex.Message;
            }
        }
    }
}
