// Stand-in for the WebView2 runtime (a renderer), not the real thing: the environment (browser
// install + user-data folder) and the option types renraNor passes when creating one. No browser
// is started; only the user-data folder is created, as the real runtime does.

using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        private CoreWebView2Environment(string userDataFolder)
        {
            UserDataFolder = userDataFolder;
        }

        /// <summary>The folder cookies, cache and the like would be kept in.</summary>
        internal string UserDataFolder { get; }

        /// <summary>
        /// Creates an environment asynchronously. The user-data folder is created; when none is given
        /// it is "&lt;exe path&gt;.WebView2", the real runtime's default. browserExecutableFolder is
        /// ignored (there is no browser), and so are the options.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            return Task.Run(() =>
            {
                string folder = Path.GetFullPath(string.IsNullOrEmpty(userDataFolder) ? DefaultUserDataFolder() : userDataFolder);
                Directory.CreateDirectory(folder);
                return new CoreWebView2Environment(folder);
            });
        }

        private static string DefaultUserDataFolder()
        {
            string exe = Assembly.GetEntryAssembly()?.Location;
            if (string.IsNullOrEmpty(exe))
                exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.FriendlyName);
            return exe + ".WebView2";
        }
    }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null)
        {
            AdditionalBrowserArguments = additionalBrowserArguments;
        }

        /// <summary>Command-line switches for the browser process; kept, nothing reads them.</summary>
        public string AdditionalBrowserArguments { get; set; }
    }

    /// <summary>Options for one WebView2 control; renraNor only ever passes null.</summary>
    public class CoreWebView2ControllerOptions
    {
        internal CoreWebView2ControllerOptions()
        {
        }
    }
}
