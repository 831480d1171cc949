// Stand-in for the WebView2 runtime (a renderer), not the real thing: the enums renraNor uses,
// with the same names and numeric values as Microsoft.Web.WebView2.Core.

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>Why a navigation failed (CoreWebView2NavigationCompletedEventArgs.WebErrorStatus).</summary>
    public enum CoreWebView2WebErrorStatus
    {
        Unknown = 0,
        CertificateCommonNameIsIncorrect = 1,
        CertificateExpired = 2,
        ClientCertificateContainsErrors = 3,
        CertificateRevoked = 4,
        CertificateIsInvalid = 5,
        ServerUnreachable = 6,
        Timeout = 7,
        ErrorHttpInvalidServerResponse = 8,
        ConnectionAborted = 9,
        ConnectionReset = 10,
        Disconnected = 11,
        CannotConnect = 12,
        HostNameNotResolved = 13,
        OperationCanceled = 14,
        RedirectFailed = 15,
        UnexpectedError = 16,
        ValidAuthenticationCredentialsRequired = 17,
        ValidProxyAuthenticationRequired = 18,
    }

    /// <summary>What a page asks permission for.</summary>
    public enum CoreWebView2PermissionKind
    {
        UnknownPermission = 0,
        Microphone = 1,
        Camera = 2,
        Geolocation = 3,
        Notifications = 4,
        OtherSensors = 5,
        ClipboardRead = 6,
        MultipleAutomaticDownloads = 7,
        FileReadWrite = 8,
        Autoplay = 9,
        LocalFonts = 10,
        MidiSystemExclusiveMessages = 11,
        WindowManagement = 12,
        PersistentStorage = 13,
    }

    /// <summary>The answer to a permission request.</summary>
    public enum CoreWebView2PermissionState
    {
        Default = 0,
        Allow = 1,
        Deny = 2,
    }

    /// <summary>How other origins may use resources of a virtual host mapped to a folder.</summary>
    public enum CoreWebView2HostResourceAccessKind
    {
        Deny = 0,
        Allow = 1,
        DenyCors = 2,
    }

    /// <summary>Which browser process failed (CoreWebView2ProcessFailedEventArgs.ProcessFailedKind).</summary>
    public enum CoreWebView2ProcessFailedKind
    {
        BrowserProcessExited = 0,
        RenderProcessExited = 1,
        RenderProcessUnresponsive = 2,
        FrameRenderProcessExited = 3,
        UtilityProcessExited = 4,
        SandboxHelperProcessExited = 5,
        GpuProcessExited = 6,
        PpapiPluginProcessExited = 7,
        PpapiBrokerProcessExited = 8,
        UnknownProcessExited = 9,
    }
}
