/*
 * Shared test plumbing. Ui runs every form on one hidden STA message-loop thread and polls
 * conditions there. Priv reaches Form1's private fields, properties and methods by reflection.
 * TestHome wipes the throwaway HOME, the registry keys and Form1's static fields, and writes
 * lesson zips. RunningForm shows a Form1 on that thread and disposes it there. Tests call
 * TestHome.Reset first, then create the form, and read controls through Ui.Run.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using Microsoft.Win32;
using renraNor;

namespace renraNor.Tests
{
    /// <summary>
    /// One STA thread with a message loop for every form the tests create, since Mono's WinForms
    /// wants all windows on one thread.
    /// </summary>
    internal static class Ui
    {
        /// <summary>
        /// Created on the first Pump access; every Invoke marshals onto the thread that created it.
        /// </summary>
        private static Form _pump;

        private static Form Pump
        {
            get
            {
                if (_pump == null)
                {
                    var ready = new ManualResetEventSlim();
                    var thread = new Thread(() =>
                    {
                        _pump = new Form { ShowInTaskbar = false };
                        // Invoke needs a window handle, so reading Handle creates one on the pump
                        // thread before ready is signalled.
                        _ = _pump.Handle;
                        ready.Set();
                        // With no form argument, the loop runs for the life of the process;
                        // IsBackground lets the test host exit anyway.
                        Application.Run();
                    });
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.IsBackground = true;
                    thread.Start();
                    ready.Wait();
                }
                return _pump;
            }
        }

        /// <summary>
        /// Blocks until func has run on the pump thread; the boxed result is cast back to T.
        /// </summary>
        public static T Run<T>(Func<T> func) => (T)Pump.Invoke(func);

        public static void Run(Action action) => Pump.Invoke(action);

        /// <summary>Polls the condition on the UI thread until it holds or the time is up.</summary>
        public static bool WaitUntil(Func<bool> condition, int timeoutMs = 20000)
        {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < timeoutMs)
            {
                if (Run(condition)) return true;
                Thread.Sleep(100);
            }
            // One last check after the timeout, so a condition that became true during the final
            // sleep still counts. With the default 20000 ms and 100 ms sleeps, that is about 200
            // checks plus this one.
            return Run(condition);
        }
    }

    /// <summary>Reads and calls Form1's private members, which the program itself joins.</summary>
    internal static class Priv
    {
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        public static T Get<T>(object target, string name)
        {
            // A Type as target means a static member, so the instance passed to reflection is
            // null.
            Type type = target as Type ?? target.GetType();
            object instance = target is Type ? null : target;
            FieldInfo field = type.GetField(name, All);
            // Fields are tried first, then properties. A name that is neither leaves GetProperty
            // null, and the call throws.
            if (field != null) return (T)field.GetValue(instance);
            return (T)type.GetProperty(name, All).GetValue(instance);
        }

        public static void Set(object target, string name, object value)
        {
            Type type = target as Type ?? target.GetType();
            type.GetField(name, All).SetValue(target is Type ? null : target, value);
        }

        public static object Call(object target, string name, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            // Overloads are told apart only by parameter count; Single throws if none or several
            // match.
            MethodInfo method = type.GetMethods(All).Single(m => m.Name == name && m.GetParameters().Length == args.Length);
            return method.Invoke(target is Type ? null : target, args);
        }

        public static Task CallAsync(object target, string name, params object[] args) => (Task)Call(target, name, args);
    }

    /// <summary>
    /// The test host's HOME (bin/testhome, set in obj/test.runsettings) holds the program's folders and its registry; each
    /// test starts from an empty one and from Form1's static values as they were at start.
    /// </summary>
    internal static class TestHome
    {
        /// <summary>
        /// Snapshot of Form1's settable static fields, taken at the first Reset and written back on
        /// every later one.
        /// </summary>
        private static Dictionary<FieldInfo, object> _statics;

        public static string Profile => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        public static string Cloud => Path.Combine(Profile, "cloudplatform");

        public static string LocalData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        public static void Reset()
        {
            // Reset deletes folders only when the profile folder is named testhome.
            if (Path.GetFileName(Profile) != "testhome")
                throw new InvalidOperationException("Tests need the throwaway HOME from obj/test.runsettings, not " + Profile);

            foreach (string dir in new[] { "cloudplatform", "branelix", "Desktop", "cloudplatformviewer", ".local" })
            {
                string path = Path.Combine(Profile, dir);
                if (Directory.Exists(path)) Directory.Delete(path, true);
            }
            // Passing false means a missing key is not an error.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\clfplatform", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\bratania", false);

            var fields = typeof(Form1).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(f => !f.IsInitOnly && !f.IsLiteral);
            if (_statics == null)
                _statics = fields.ToDictionary(f => f, f => f.GetValue(null));
            foreach (var pair in _statics)
                pair.Key.SetValue(null, pair.Value);
            // The restore puts back the same HashSet instance rather than its old contents, so the
            // set is emptied here.
            Priv.Get<HashSet<string>>(typeof(Form1), "openedUrls").Clear();
        }

        public static RegistryKey Clf() => Registry.CurrentUser.CreateSubKey(@"Software\clfplatform");

        /// <summary>Writes cloudplatform/clf.zip with cloudplatform.xml built from the given elements.</summary>
        public static void WriteLessonZip(IDictionary<string, string> elements, params (string Name, string Content)[] files)
        {
            Directory.CreateDirectory(Cloud);
            string zipPath = Path.Combine(Cloud, "clf.zip");
            // Create mode makes a new archive, so callers run Reset first to clear any old
            // clf.zip.
            using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                // Values go in unescaped. For example, {제목: 수업} becomes <제목>수업</제목> inside
                // <Books>.
                string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<Books>\n"
                    + string.Concat(elements.Select(e => "  <" + e.Key + ">" + e.Value + "</" + e.Key + ">\n"))
                    + "</Books>\n";
                WriteEntry(zip, "cloudplatform.xml", xml);
                foreach (var file in files)
                    WriteEntry(zip, file.Name, file.Content);
            }
        }

        private static void WriteEntry(ZipArchive zip, string name, string content)
        {
            // Disposing the writer flushes it and closes the entry stream before the next entry is
            // created.
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                writer.Write(content);
        }
    }

    /// <summary>Starts Form1 the way Program.Main does and closes it without its close guard.</summary>
    internal sealed class RunningForm : IDisposable
    {
        public Form1 Form { get; }

        public RunningForm()
        {
            // The form is built and shown on the pump thread, so its handle and messages live
            // there.
            Form = Ui.Run(() =>
            {
                var form = new Form1();
                form.Show();
                return form;
            });
        }

        public T Get<T>(string name) => Ui.Run(() => Priv.Get<T>(Form, name));

        public void Dispose()
        {
            Ui.Run(() =>
            {
                // The PDF class integration is torn down by reflection before Dispose.
                Priv.Call(Form, "DisposePdfClassIntegration");
                Form.Dispose();
            });
        }
    }
}
