/*
 * Connects a Silverlight page to the object the hosting browser exposes as window.external. The
 * single instance is built on first use of the class: its constructor works out the target URI,
 * MAC address and proxy flag from the page address and query string, then passes them into
 * mxSysFramework. StartExternalCommunication registers a ScriptableObject under "DefaultSCS" and
 * calls ConnectSilverlight, and it keeps the external reference only if the host replies true.
 * After that, script calls on ScriptableObject become .NET events, while outgoing notifications go
 * through External and discard any InvalidOperationException. The NIAuth session is rebuilt when
 * the web server first becomes known or when the credentials change.
 */
using System;

using System.Collections.Generic;
using System.Windows;

using System.Windows.Browser;

using NationalInstruments.SystemApi;

namespace NationalInstruments.Config.MAX {
    /// <summary>
    /// Carries the text passed to DisplayWarningMessage through to WarningMessageRequested
    /// handlers.
    /// </summary>
    public class MessageEventArgs : EventArgs {
        public MessageEventArgs(string message) {
            Message = message;
        }

        public string Message { get; private set; }
    }

    public sealed class ExternalHostApp {
        /// <summary>
        /// S_OK and S_FALSE are the result codes handed to NotifyApplyComplete and
        /// NotifyRevertComplete; S_FALSE is what the host gets back when no handler answers an
        /// apply or revert request.
        /// </summary>
        public const int S_OK = 0;
        public const int S_FALSE = 1;

        //E_FAIL = 0x80004005 = -2147467259
        public const int E_FAIL = unchecked((int) (0x80004005));

        //E_NOTIMPL = 0x80004001 = -2147467263
        public const int E_NOTIMPL = -2147467263;


        /// <summary>
        /// Built during type initialization, so the constructor's HtmlPage reads happen the first
        /// time the class is touched, and the page must be available by then.
        /// </summary>
        public static readonly ExternalHostApp Current = new ExternalHostApp();

        /// <summary>
        /// Null unless the ConnectSilverlight handshake returned true; IsHostedOutsideWIF is just a
        /// null test on this field, so it gates every outgoing call.
        /// </summary>
        private ScriptObject _external;
        private ScriptableObject _scriptableObject;

        private mxSysFramework _sysFramework;
        /// <summary>
        /// Set in the constructor and rewritten by the RedirectTarget and TargetPort setters;
        /// NIAuth instances are created from this value.
        /// </summary>
        private Uri _targetUri;
        private string _targetMacAddress;

        /// <summary>
        /// Published to page script as "DefaultSCS". While Owner is null, before the handshake or
        /// after a failed one, every getter returns null or false and every setter and method does
        /// nothing.
        /// </summary>
        public class ScriptableObject {
            private ExternalHostApp _owner;
            internal ScriptableObject() {
            }

            [ScriptableMember]
            public String RedirectTarget {
                get {
                    // Returns only the host part, so the scheme and port are not visible to script
                    // through this property.
                    return this._owner != null ? _owner._targetUri.Host : null;
                }
                set {
                    if (this._owner != null) {
                        UriBuilder ub = new UriBuilder(this._owner._targetUri);
                        ub.Host = value;
                        this._owner._targetUri = ub.Uri;
                    }
                }
            }

            [ScriptableMember]
            public String TargetPort {
                get {
                    return this._owner != null ? _owner._targetUri.Port.ToString() : null;
                }
                set {
                    if (this._owner != null) {
                        UriBuilder ub = new UriBuilder(this._owner._targetUri);
                        ub.Port = int.Parse(value);
                        if (0 == ub.Port) {
                            ub.Port = 80;
                        }
                        // Ensure SystemApi has the right port number.
                        _owner._sysFramework.ServerPort = ub.Port;
                        this._owner._targetUri = ub.Uri;
                    }
                }
            }

            [ScriptableMember]
            public bool IsConnected {
                get {
                    return this._owner != null && _owner.SysApiFramework.IsTargetConnected;
                }
                set {
                    if (this._owner != null) {
                        // The flag is written and IsConnectedChanged is raised even when the value
                        // is unchanged.
                        _owner.SysApiFramework.IsTargetConnected = value;
                        _owner.OnIsConnectedChanged();
                    }
                }
            }

            [ScriptableMember]
            public bool IsSysWebServerRunning {
                get {
                    return this._owner != null && _owner.SysApiFramework.IsWebServerRunning;
                }
                set {
                    if (this._owner != null) {
                        _owner.SysApiFramework.IsWebServerRunning = value;
                        _owner.OnIsSysWebServerRunningChanged();
                    }
                }
            }

            [ScriptableMember]
            public bool IsSysWebServerKnown {
                get {
                    return this._owner != null && _owner.SysApiFramework.IsWebServerKnown;
                }
                set {
                    if (this._owner != null) {
                        // Read before the write so that it is true only on a false-to-true change;
                        // setting true while already true does not rebuild the session.
                        bool buildNIAuthSession = !_owner.SysApiFramework.IsWebServerKnown && value;
                        _owner.SysApiFramework.IsWebServerKnown = value;
                        if (buildNIAuthSession) {
                            // Create a new NIAuth Session
                            _owner.InitializeNIAuth();
                        }
                        _owner.OnIsSysWebServerKnownChanged();
                    }
                }
            }

            [ScriptableMember]
            public void CreateNIAuthSession(String sessionCookie, String username, String password, String salt, String key) {
                if (this._owner != null) {
                    // The script signature puts sessionCookie first, but InitializeNIAuth takes
                    // username first, so the order is rearranged in this call.
                    _owner.InitializeNIAuth(username, sessionCookie, password, salt, key);
                }
            }

            [ScriptableMember]
            public void Refresh() {
                if (this._owner != null) {
                    this._owner.OnRefreshRequested();
                }
            }

            [ScriptableMember]
            public void BeginApply() {
                if (this._owner != null) {
                    // If nothing subscribes to ApplyRequested, the host at once gets S_FALSE with
                    // an empty message.
                    this._owner.OnApplyRequested();
                }
            }

            [ScriptableMember]
            public void BeginRevert() {
                if (this._owner != null) {
                    // Like BeginApply, this reports S_FALSE to the host when no RevertRequested
                    // handler exists.
                    this._owner.OnRevertRequested();
                }
            }

            [ScriptableMember]
            public void FocusRename() {
                if (this._owner != null) {
                    this._owner.OnFocusRenameRequested();
                }
            }

            /// <summary>
            /// StartExternalCommunication sets this, and clears it after a failed handshake, which
            /// leaves the registered object inert.
            /// </summary>
            internal ExternalHostApp Owner {
                get {
                    return _owner;
                }
                set {
                    _owner = value;
                }
            }
        }

        private ExternalHostApp() {
            _external = null;
            _scriptableObject = null;

            _sysFramework = new mxSysFramework();

            string targetQueryStr = null;

            // Base on the address of the hosting page
            // but maybe override with the queryString.
            string scheme = HtmlPage.Document.DocumentUri.Scheme;
            // A file or empty scheme is replaced with http, because UriBuilder needs a web scheme
            // for the target.
            if(string.IsNullOrEmpty(scheme) || scheme == "file") {
                scheme = "http";
            }
            // The MAC address is stored and passed to the framework only when the parameter is
            // present and non-empty; otherwise TargetMacAddress stays null.
            bool found = HtmlPage.Document.QueryString.TryGetValue("TargetMacAddress", out targetQueryStr);
            if(found && !string.IsNullOrEmpty(targetQueryStr)) {
                _targetMacAddress = targetQueryStr;
                _sysFramework.TargetMacAddress = _targetMacAddress;
            }

            var hostname = HtmlPage.Document.DocumentUri.Host;
            found = HtmlPage.Document.QueryString.TryGetValue("RedirectTarget", out targetQueryStr);
            if(found && !string.IsNullOrEmpty(targetQueryStr)) {
                hostname = targetQueryStr;
            }
            if(string.IsNullOrEmpty(hostname)) {
                hostname = "127.0.0.1";
            }

            UriBuilder ub = new UriBuilder(scheme, hostname);
            // The page's port is the default; a TargetPort value that is not a number is ignored
            // and the page port is kept.
            ub.Port = HtmlPage.Document.DocumentUri.Port;
            found = HtmlPage.Document.QueryString.TryGetValue("TargetPort", out targetQueryStr);
            if(found && !string.IsNullOrEmpty(targetQueryStr)) {
                int portNum = 0;
                if(int.TryParse(targetQueryStr, out portNum)) {
                    ub.Port = portNum;
                }
            }
            _targetUri = ub.Uri;

            // The presense of the parameter implies that the
            // developer has set it intentionally. The non-
            // requence of the parameter implies no proxy.
            found = HtmlPage.Document.QueryString.TryGetValue("UseProxy", out targetQueryStr);
            // This means the default will be *no proxy*.
            _sysFramework.UseProxy = found && (targetQueryStr == "yes");
            // Set the port so the SysApi library knows what port
            // we are targeting on the proxy server location.
            _sysFramework.ServerPort = _targetUri.Port;
        }

        public Uri TargetHostUri { get { return _targetUri; } }
        public string TargetMacAddress { get { return _targetMacAddress; } }

        /// <summary>
        /// The scriptable object is registered before ConnectSilverlight is invoked, so it can
        /// already be reached from script while the host handles that call.
        /// </summary>
        public bool StartExternalCommunication() {
            // When the page has no external object, nothing is registered and the method returns
            // false.
            _external = HtmlPage.Window.GetProperty("external") as ScriptObject;
            if(_external != null) {
                _scriptableObject = new ScriptableObject();
                _scriptableObject.Owner = this;
                HtmlPage.RegisterScriptableObject("DefaultSCS", _scriptableObject);

                bool? result = false;
                try {
                    // "as bool?" turns any non-boolean reply into null; a null reply and a thrown
                    // InvalidOperationException are both treated as a refusal below.
                    result = _external.Invoke("ConnectSilverlight") as bool?;
                }
                catch(InvalidOperationException) {
                    // This is a bit unusual is see MSDN docts.
                    // ... wrap in an inner try catch to allow it to pass
                }
                // Any result other than true drops the external reference and unlinks the owner,
                // so the still-registered object answers nothing.
                if(!result.GetValueOrDefault(false) || result == null) {
                    _external = null;
                    _scriptableObject.Owner = null;
                    _scriptableObject = null;
                }
                else {
                    // This only does something if the web server is already known; otherwise the
                    // session is built later, when IsSysWebServerKnown is set to true.
                    InitializeNIAuth();
                }
            }
            // Return whether the browser is external or not
            return IsHostedOutsideWIF;
        }

        public mxSysFramework SysApiFramework { get { return _sysFramework; } }

        public bool IsHostedOutsideWIF { get { return (_external != null); } }

        #region External object manipulation
        /// <summary>
        /// These are write-only forwards to host properties; they do nothing when not hosted, and
        /// host errors are discarded.
        /// </summary>
        public bool IsDirty { set { if(IsHostedOutsideWIF) { try { External.SetProperty("IsDirty", value); } catch(InvalidOperationException) { } } } }
        public bool RequiresReboot { set { if(IsHostedOutsideWIF) { try { External.SetProperty("RequiresReboot", value); } catch(InvalidOperationException) { } } } }
        public bool IsValid { set { if(IsHostedOutsideWIF) { try { External.SetProperty("IsValid", value); } catch(InvalidOperationException) { } } } }

        public ScriptObject External { get { return _external; } }

        public void DisplayWarningMessage(String message) {
            OnWarningMessageRequested(message);
        }

        /// <summary>
        /// The host dialog is tried first, and its integer reply is cast directly to
        /// MaxMessageBoxResult. The Silverlight box is used only when not hosted or when the host
        /// threw InvalidOperationException.
        /// </summary>
        public MaxMessageBoxResult ShowMessageBox(String message, string caption, MaxMessageBoxButton button, MaxMessageBoxIcon icon) {
            bool hostHandled = false;
            MaxMessageBoxResult result = MaxMessageBoxResult.OK;

            if(IsHostedOutsideWIF) {
                try {
                    object res = External.Invoke("ShowMessageBox", message, caption, (int)button, (int)icon);
                    result = (MaxMessageBoxResult)Convert.ToInt32(res);
                    hostHandled = true;
                }
                catch(InvalidOperationException) {
                }
            }

            if(!hostHandled) {
                // The fallback box offers only OK or OKCancel, so the three-choice button sets
                // throw ArgumentOutOfRangeException, and the icon is not shown.
                System.Windows.MessageBoxButton silverlightButton = System.Windows.MessageBoxButton.OK;
                switch(button) {
                    case MaxMessageBoxButton.OK:
                        silverlightButton = System.Windows.MessageBoxButton.OK;
                        break;
                    case MaxMessageBoxButton.OKCancel:
                    case MaxMessageBoxButton.YesNo:
                    case MaxMessageBoxButton.RetryCancel:
                        silverlightButton = System.Windows.MessageBoxButton.OKCancel;
                        break;
                    default: throw new ArgumentOutOfRangeException("button", "The given MessageBoxButton is not supported by the Silverlight MessageBox.");
                }

                System.Windows.MessageBoxResult res = System.Windows.MessageBox.Show(message, caption, silverlightButton);
                // The two-button answer is mapped back: for YesNo, OK becomes Yes and Cancel
                // becomes No; for RetryCancel, OK becomes Retry. Every other case is cast by
                // numeric value.
                if(res == System.Windows.MessageBoxResult.Cancel && button == MaxMessageBoxButton.YesNo) {
                    result = MaxMessageBoxResult.No;
                }
                else if(res == System.Windows.MessageBoxResult.OK && button == MaxMessageBoxButton.YesNo) {
                    result = MaxMessageBoxResult.Yes;
                }
                else if(res == System.Windows.MessageBoxResult.OK && button == MaxMessageBoxButton.RetryCancel) {
                    result = MaxMessageBoxResult.Retry;
                }
                else {
                    result = (MaxMessageBoxResult)res;
                }
            }

            return result;
        }

        public void NotifyApplyComplete(int hr, String message) {
            if(IsHostedOutsideWIF) {
                try {
                    // A null message is sent as an empty string, and hr is forwarded unchanged.
                    if(message == null) {
                        message = String.Empty;
                    }
                    External.Invoke("NotifyApplyComplete", hr, message);
                }
                catch(InvalidOperationException) {
                }
            }
        }

        public void NotifyApplyComplete() {
            NotifyApplyComplete(S_OK, null);
        }

        public void NotifyRevertComplete(int hr, String message) {
            if(IsHostedOutsideWIF) {
                try {
                    if(message == null) {
                        message = String.Empty;
                    }
                    External.Invoke("NotifyRevertComplete", hr, message);
                }
                catch(InvalidOperationException) {
                }
            }
        }

        public void NotifyRevertComplete() {
            NotifyRevertComplete(S_OK, null);
        }

        /// <summary>
        /// A null name is sent as an empty string.
        /// </summary>
        public void NotifyHoverOverControl(String controlName) {
            if(IsHostedOutsideWIF) {
                try {
                    String name = controlName == null ? String.Empty : controlName;
                    External.Invoke("NotifyHoverOverControl", name);
                }
                catch(InvalidOperationException) {
                }
            }
        }

        #endregion

        /// <summary>
        /// Reboot notifications are raised only locally and never reach the external host.
        /// </summary>
        public void NotifyRebootStarted() {
            if(RebootStarted != null) {
                RebootStarted(this, new EventArgs());
            }
        }

        public void NotifyRebootCompleted() {
            if(RebootCompleted != null) {
                RebootCompleted(this, new EventArgs());
            }
        }

        public event EventHandler RefreshRequested;

        public event EventHandler ApplyRequested;

        public event EventHandler RevertRequested;

        public event EventHandler RebootStarted;

        public event EventHandler RebootCompleted;

        public event EventHandler FocusRenameRequested;

        public event EventHandler<MessageEventArgs> WarningMessageRequested;

        public event EventHandler NIAuthRecreating;
        public event EventHandler NIAuthRecreated;
        public event EventHandler IsConnectedChanged;
        public event EventHandler IsSysWebServerRunningChanged;
        public event EventHandler IsSysWebServerKnownChanged;

        /// <summary>
        /// Holds the cookie of the last session created with credentials; a different incoming
        /// cookie forces a rebuild, and destroying the session resets it.
        /// </summary>
        private string LastSessionCookieString { get; set; }

        /// <summary>
        /// Reads credentials from host properties. Password, salt and key are fetched only when
        /// both username and cookie are non-empty, and an InvalidOperationException leaves the
        /// remaining values null.
        /// </summary>
        private void InitializeNIAuth() {
            if(IsHostedOutsideWIF && _sysFramework.IsWebServerKnown) {
                string username = null;
                string cookie = null;
                string password = null;
                string salt = null;
                string key = null;
                try {
                    username = External.GetProperty("NIAuthSessionUsername") as string;
                    cookie = External.GetProperty("NIAuthSessionCookie") as string;
                    if(!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(cookie)) {
                        password = External.GetProperty("NIAuthSessionPassword") as string;
                        salt = External.GetProperty("NIAuthSessionSalt") as string;
                        key = External.GetProperty("NIAuthSessionKey") as string;
                    }
                }
                catch(InvalidOperationException) {
                }

                InitializeNIAuth(username, cookie, password, salt, key);
            }
        }

        /// <summary>
        /// First destroys the current authenticator if username, password or cookie changed (salt
        /// and key are not compared). It then creates a new one with credentials, falling back to a
        /// URI-only instance, and finally refreshes permissions when the server is running.
        /// </summary>
        private void InitializeNIAuth(string username, string cookie, string password, string salt, string key) {
            if(IsHostedOutsideWIF && _sysFramework.IsWebServerKnown) {
                if(ni.auth.client.NIAuthenticator.Instance != null) {
                    // Null and empty count as equal here; for example, an instance with user "a"
                    // given user "a" and the same cookie is kept, and only its permissions are
                    // refreshed.
                    if(StringsDiffer(ni.auth.client.NIAuthenticator.Instance.Username, username)
                        || StringsDiffer(ni.auth.client.NIAuthenticator.Instance.Password, password)
                        || StringsDiffer(LastSessionCookieString, cookie)) {
                        OnNIAuthRecreating();
                        ni.auth.client.NIAuthenticator.Destroy();
                        LastSessionCookieString = null;
                    }
                }

                if(ni.auth.client.NIAuthenticator.Instance == null) {
                    if(!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(cookie)) {
                        try {
                            // A failure is swallowed and LastSessionCookieString is left unset, so
                            // the URI-only creation below takes over.
                            ni.auth.client.NIAuthenticator.CreateInstance(TargetHostUri, cookie, true, username, password, salt, key);
                            LastSessionCookieString = cookie;
                        }
                        catch(Exception) {
                        }
                    }

                    if(ni.auth.client.NIAuthenticator.Instance == null) {
                        // Current is the same object as this one, because the constructor is
                        // private and Current is the only instance.
                        ni.auth.client.NIAuthenticator.CreateInstance(Current.TargetHostUri);
                    }

                    // Raised after every creation here, including the first, while
                    // NIAuthRecreating fires only when an existing instance is destroyed.
                    OnNIAuthRecreated();
                }

                // Don't bother checking permissions unless the web server is running or else operations will fail.
                if(_sysFramework.IsWebServerRunning) {
                    try {
                        ni.auth.client.NIAuthenticator.Instance.UpdatePermissions();
                    }
                    catch(ni.auth.client.NIAuthenticator.OperationInProgressException) {
                        // An OperationInProgressException indicates another UpdatePermissions call is in progress.
                    }
                }
            }
        }

        /// <summary>
        /// Ordinal comparison: (null, "") gives false, and ("a", "A") gives true.
        /// </summary>
        private bool StringsDiffer(string a, string b) {
            if(string.IsNullOrEmpty(a) && string.IsNullOrEmpty(b)) {
                return false;
            }
            return !String.Equals(a, b, StringComparison.Ordinal);
        }

        private void OnRefreshRequested() {
            if(RefreshRequested != null) {
                RefreshRequested(this, new EventArgs());
            }
        }

        private void OnApplyRequested() {
            if(ApplyRequested != null) {
                ApplyRequested(this, new EventArgs());
            }
            else {
                NotifyApplyComplete(S_FALSE, String.Empty);
            }
        }

        private void OnRevertRequested() {
            if(RevertRequested != null) {
                RevertRequested(this, new EventArgs());
            }
            else {
                NotifyRevertComplete(S_FALSE, String.Empty);
            }
        }

        private void OnFocusRenameRequested() {
            if(FocusRenameRequested != null) {
                FocusRenameRequested(this, new EventArgs());
            }
        }

        private void OnWarningMessageRequested(String message) {
            if(WarningMessageRequested != null) {
                WarningMessageRequested(this, new MessageEventArgs(message));
            }
        }

        private void OnNIAuthRecreated() {
            if(NIAuthRecreated != null) {
                NIAuthRecreated(this, new EventArgs());
            }
        }

        private void OnNIAuthRecreating() {
            if(NIAuthRecreating != null) {
                NIAuthRecreating(this, new EventArgs());
            }
        }

        private void OnIsConnectedChanged() {
            if(IsConnectedChanged != null) {
                IsConnectedChanged(this, new EventArgs());
            }
        }

        private void OnIsSysWebServerRunningChanged() {
            if(IsSysWebServerRunningChanged != null) {
                IsSysWebServerRunningChanged(this, new EventArgs());
            }
        }

        private void OnIsSysWebServerKnownChanged() {
            if(IsSysWebServerKnownChanged != null) {
                IsSysWebServerKnownChanged(this, new EventArgs());
            }
        }
    }

    /// <summary>
    /// Sent to the host as an int; the Silverlight fallback accepts only OK, OKCancel, YesNo and
    /// RetryCancel.
    /// </summary>
    public enum MaxMessageBoxButton {
        OK = 0,
        OKCancel = 1,
        AbortRetryIgnore = 2,
        YesNoCancel = 3,
        YesNo = 4,
        RetryCancel = 5,
        CancelTryContinue = 6
    }

    /// <summary>
    /// Passed only to the host dialog; the fallback ignores it.
    /// </summary>
    public enum MaxMessageBoxIcon {
        Error = 16,
        Question = 32,
        Warning = 48,
        Information = 64,
        UserIcon = 128,
    }

    /// <summary>
    /// The host's integer reply is cast straight into this enum, so host results must use these
    /// numbers.
    /// </summary>
    public enum MaxMessageBoxResult {
        OK = 1,
        Cancel = 2,
        Abort = 3,
        Retry = 4,
        Ignore = 5,
        Yes = 6,
        No = 7,
        Close = 8,
        Help = 9
    }
}
