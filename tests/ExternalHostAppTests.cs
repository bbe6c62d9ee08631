/*
 * Tests of ExternalHostApp against a RecordingHost that plays window.external. Each test builds
 * its own app through Page, which resets the static document, window.external and authentication
 * session before constructing the app. Page also records the app's state and session events.
 * RecordingHost turns every property set and method call into a string, so tests compare the exact
 * sequence the page sends to its host. The tests cover how the page address yields the target, the
 * ConnectSilverlight handshake, retargeting by the host, state flags and the order of their
 * events, session creation, host commands, notifications and the message box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Browser;

using NationalInstruments.Config.MAX;
using ni.auth.client;
using Xunit;

// ExternalHostApp.Current, HtmlPage and NIAuthenticator.Instance are static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NationalInstruments.Config.MAX.Tests {
    // The program that hosts the page, as window.external: records what the page sends it.
    public class RecordingHost : ScriptObject {
        /// <summary>
        /// Entries read "name=value" for property sets and "name(arg,arg)" for calls;
        /// ConnectSilverlight is answered but never recorded.
        /// </summary>
        public readonly List<string> Sent = new List<string>();
        /// <summary>
        /// Typed as object so a test can answer false or any non-boolean value to the handshake.
        /// </summary>
        public object ConnectAnswer = true;
        public object MessageBoxAnswer;

        public override void SetProperty(string name, object value) {
            Sent.Add(name + "=" + value);
            base.SetProperty(name, value);
        }

        public override object Invoke(string name, params object[] args) {
            if(name == "ConnectSilverlight") {
                return ConnectAnswer;
            }
            // A null argument would be recorded as the word null; an empty slot such as
            // "NotifyApplyComplete(1,)" therefore means the page sent an empty string.
            Sent.Add(name + "(" + String.Join(",", Array.ConvertAll(args, a => a ?? "null")) + ")");
            // Only ShowMessageBox gets an answer; MessageBoxAnswer stays null unless a test sets
            // it.
            return name == "ShowMessageBox" ? MessageBoxAnswer : null;
        }
    }

    public class ExternalHostAppTests {
        private readonly RecordingHost _host = new RecordingHost();
        private readonly List<string> _events = new List<string>();

        // A page at this address, as the plug-in starts it; Current is made once, so each test gets its own instance.
        private ExternalHostApp Page(string address, ScriptObject external) {
            HtmlPage.Document = new HtmlDocument(new Uri(address));
            HtmlPage.Window.SetProperty("external", external);
            // Clears any session left by an earlier test, because NIAuthenticator.Instance is
            // static.
            NIAuthenticator.Destroy();
            // The non-public constructor is called directly, because Current would hand every test
            // the same instance. The address and external object set above must be in place first,
            // since the tests expect a new app to pick them up.
            ExternalHostApp app = (ExternalHostApp)Activator.CreateInstance(typeof(ExternalHostApp), true);
            // Handlers are attached after construction, so only events raised later are recorded.
            app.NIAuthRecreating += (s, e) => _events.Add("NIAuthRecreating");
            app.NIAuthRecreated += (s, e) => _events.Add("NIAuthRecreated");
            app.IsConnectedChanged += (s, e) => _events.Add("IsConnectedChanged");
            app.IsSysWebServerRunningChanged += (s, e) => _events.Add("IsSysWebServerRunningChanged");
            app.IsSysWebServerKnownChanged += (s, e) => _events.Add("IsSysWebServerKnownChanged");
            return app;
        }

        private ExternalHostApp HostedPage() {
            ExternalHostApp app = Page("http://page-host:8080/config.html", _host);
            // Every test built on HostedPage relies on the handshake succeeding, so a failed
            // handshake stops the test here.
            Assert.True(app.StartExternalCommunication());
            return app;
        }

        /// <summary>
        /// DefaultSCS is the object the app registers for the host's script; tests drive it as the
        /// host would.
        /// </summary>
        private static ExternalHostApp.ScriptableObject DefaultSCS {
            get { return (ExternalHostApp.ScriptableObject)HtmlPage.RegisteredScriptableObjects["DefaultSCS"]; }
        }

        [Fact]
        public void PageAddressAndQueryGiveTheTarget() {
            // The query is expected to override host and port, while https comes from the page
            // address. %3A is URL-decoded to a colon in the MAC address, and UseProxy=yes turns
            // the proxy on.
            ExternalHostApp app = Page("https://page-host:8080/config.html?RedirectTarget=target-host&TargetPort=9090&TargetMacAddress=00%3A80%3A2F%3A11%3A22%3A33&UseProxy=yes", null);

            Assert.Equal(new Uri("https://target-host:9090/"), app.TargetHostUri);
            Assert.Equal("00:80:2F:11:22:33", app.TargetMacAddress);
            Assert.Equal("00:80:2F:11:22:33", app.SysApiFramework.TargetMacAddress);
            Assert.True(app.SysApiFramework.UseProxy);
            Assert.Equal(9090, app.SysApiFramework.ServerPort);
        }

        [Fact]
        public void FilePageWithBadQueryFallsBackToLocalHttp() {
            ExternalHostApp app = Page("file:///C:/config/page.html?TargetPort=abc&UseProxy=true", null);

            Assert.Equal(new Uri("http://127.0.0.1/"), app.TargetHostUri);
            Assert.Null(app.TargetMacAddress);
            Assert.False(app.SysApiFramework.UseProxy);
            Assert.Equal(80, app.SysApiFramework.ServerPort);
        }

        [Fact]
        public void HostThatAnswersTrueHostsThePageAndStartsTheSession() {
            ExternalHostApp app = Page("http://page-host/config.html", _host);
            // With the web server already known before the start, the session is expected to be
            // built during the start from the host's NIAuthSession properties, as the username
            // check shows.
            app.SysApiFramework.IsWebServerKnown = true;
            _host.SetProperty("NIAuthSessionUsername", "admin");
            _host.SetProperty("NIAuthSessionCookie", "cookie1");

            Assert.True(app.StartExternalCommunication());
            Assert.True(app.IsHostedOutsideWIF);
            Assert.Equal("page-host", DefaultSCS.RedirectTarget);
            Assert.Equal("admin", NIAuthenticator.Instance.Username);
        }

        [Fact]
        public void HostThatAnswersFalseFailsOrIsMissingLeavesThePageStandalone() {
            // Three cases: a host that answers false, a plain ScriptObject whose Invoke throws,
            // and no window.external at all.
            foreach(ScriptObject external in new ScriptObject[] { new RecordingHost { ConnectAnswer = false }, new ScriptObject(), null }) {
                ExternalHostApp app = Page("http://page-host/config.html", external);
                app.SysApiFramework.IsWebServerKnown = true;

                Assert.False(app.StartExternalCommunication());
                Assert.False(app.IsHostedOutsideWIF);
                Assert.Null(NIAuthenticator.Instance);
                if(external != null) {
                    // DefaultSCS stays registered, with no owner.
                    Assert.Null(DefaultSCS.RedirectTarget);
                    Assert.Null(DefaultSCS.TargetPort);
                    Assert.False(DefaultSCS.IsConnected || DefaultSCS.IsSysWebServerRunning || DefaultSCS.IsSysWebServerKnown);
                }
            }
        }

        [Fact]
        public void HostRetargetsThePage() {
            ExternalHostApp app = HostedPage();

            // The host writes both values as strings. The page is expected to rebuild
            // TargetHostUri and ServerPort from them and keep the http scheme of the page address.
            DefaultSCS.RedirectTarget = "other-host";
            DefaultSCS.TargetPort = "8081";

            Assert.Equal(new Uri("http://other-host:8081/"), app.TargetHostUri);
            Assert.Equal("other-host", DefaultSCS.RedirectTarget);
            Assert.Equal("8081", DefaultSCS.TargetPort);
            Assert.Equal(8081, app.SysApiFramework.ServerPort);
        }

        [Fact]
        public void TargetPortZeroMeans80() {
            ExternalHostApp app = HostedPage();

            // "0" is expected to give port 80 both in the address and in the framework setting.
            DefaultSCS.TargetPort = "0";

            Assert.Equal(80, app.TargetHostUri.Port);
            Assert.Equal(80, app.SysApiFramework.ServerPort);
        }

        [Fact]
        public void HostSetsTargetStateAndEventsFollow() {
            ExternalHostApp app = HostedPage();

            DefaultSCS.IsConnected = true;
            DefaultSCS.IsSysWebServerRunning = true;
            DefaultSCS.IsSysWebServerKnown = true;

            Assert.True(app.SysApiFramework.IsTargetConnected && DefaultSCS.IsConnected);
            Assert.True(app.SysApiFramework.IsWebServerRunning && DefaultSCS.IsSysWebServerRunning);
            Assert.True(app.SysApiFramework.IsWebServerKnown && DefaultSCS.IsSysWebServerKnown);
            // The session is expected to be recreated before IsSysWebServerKnownChanged is raised,
            // and each flag to reach SysApiFramework as well.
            Assert.Equal(new[] { "IsConnectedChanged", "IsSysWebServerRunningChanged", "NIAuthRecreated", "IsSysWebServerKnownChanged" }, _events);
        }

        [Fact]
        public void OnlyAWebServerBecomingKnownStartsASession() {
            HostedPage();
            DefaultSCS.IsSysWebServerKnown = true;
            // The session is destroyed while IsSysWebServerKnown is already true, so the second
            // true below is not a change.
            NIAuthenticator.Destroy();

            DefaultSCS.IsSysWebServerKnown = true;

            // Setting the same value again is expected to build no new session.
            Assert.Null(NIAuthenticator.Instance);
        }

        [Fact]
        public void SessionIsMadeFromTheHostsProperties() {
            HostedPage();
            // The host properties are set only after hosting, which shows that they are read when
            // the web server becomes known, not during the start.
            _host.SetProperty("NIAuthSessionUsername", "admin");
            _host.SetProperty("NIAuthSessionCookie", "cookie1");
            _host.SetProperty("NIAuthSessionPassword", "secret");

            DefaultSCS.IsSysWebServerKnown = true;

            Assert.Equal("admin", NIAuthenticator.Instance.Username);
            Assert.Equal("secret", NIAuthenticator.Instance.Password);
        }

        [Fact]
        public void SessionForAnotherUserIsRecreatedAndNoCookieIsAnonymous() {
            HostedPage();
            DefaultSCS.IsSysWebServerKnown = true;
            DefaultSCS.CreateNIAuthSession("cookie1", "admin", "secret", "salt", "key");
            // The events of the first session are dropped, so only those of the replacement are
            // compared.
            _events.Clear();

            // A different user is expected to raise NIAuthRecreating and then NIAuthRecreated
            // around the new session.
            DefaultSCS.CreateNIAuthSession("cookie2", "operator", "secret", "salt", "key");
            Assert.Equal("operator", NIAuthenticator.Instance.Username);
            Assert.Equal(new[] { "NIAuthRecreating", "NIAuthRecreated" }, _events);

            // Same cookie and user with a new password: the password of the current session is
            // expected to follow.
            DefaultSCS.CreateNIAuthSession("cookie2", "operator", "Secret", "salt", "key");
            Assert.Equal("Secret", NIAuthenticator.Instance.Password);

            // With no cookie, the session is expected to be anonymous, so Username is null.
            DefaultSCS.CreateNIAuthSession(null, "operator", "secret", "salt", "key");
            Assert.Null(NIAuthenticator.Instance.Username);
        }

        [Fact]
        public void HostCommandsRaiseTheirEvents() {
            ExternalHostApp app = HostedPage();
            app.RefreshRequested += (s, e) => _events.Add("Refresh");
            app.ApplyRequested += (s, e) => _events.Add("Apply");
            app.RevertRequested += (s, e) => _events.Add("Revert");
            app.FocusRenameRequested += (s, e) => _events.Add("FocusRename");

            DefaultSCS.Refresh();
            DefaultSCS.BeginApply();
            DefaultSCS.BeginRevert();
            DefaultSCS.FocusRename();

            Assert.Equal(new[] { "Refresh", "Apply", "Revert", "FocusRename" }, _events);
            // Handlers for Apply and Revert exist, so the page sends no automatic completion to
            // the host.
            Assert.Empty(_host.Sent);
        }

        [Fact]
        public void ApplyAndRevertThatNoPageHandlesAreAnsweredAtOnce() {
            HostedPage();

            DefaultSCS.BeginApply();
            DefaultSCS.BeginRevert();

            // With no handler, each request is answered at once with 1 and an empty message.
            Assert.Equal(new[] { "NotifyApplyComplete(1,)", "NotifyRevertComplete(1,)" }, _host.Sent);
        }

        [Fact]
        public void PageStateAndNotificationsReachTheHost() {
            ExternalHostApp app = HostedPage();

            app.IsDirty = true;
            app.RequiresReboot = false;
            app.IsValid = true;
            app.NotifyApplyComplete(ExternalHostApp.E_FAIL, "failed");
            app.NotifyRevertComplete();
            app.NotifyHoverOverControl("name");
            app.NotifyHoverOverControl(null);

            // Property sets are forwarded as they happen and in order. E_FAIL arrives as its
            // integer value, NotifyRevertComplete defaults to 0, and a null control name arrives
            // as an empty string.
            Assert.Equal(new[] { "IsDirty=True", "RequiresReboot=False", "IsValid=True", "NotifyApplyComplete(-2147467259,failed)",
                "NotifyRevertComplete(0,)", "NotifyHoverOverControl(name)", "NotifyHoverOverControl()" }, _host.Sent);
        }

        [Fact]
        public void StandalonePageSendsNothing() {
            // A false answer leaves the page standalone, so nothing after the handshake reaches
            // the recording host.
            _host.ConnectAnswer = false;
            ExternalHostApp app = Page("http://page-host/config.html", _host);
            app.StartExternalCommunication();

            app.IsDirty = true;
            app.NotifyApplyComplete();
            app.NotifyHoverOverControl("name");

            Assert.Empty(_host.Sent);
        }

        [Fact]
        public void HostAnswersTheMessageBox() {
            ExternalHostApp app = HostedPage();
            _host.MessageBoxAnswer = 6;

            // The host's answer 6 is expected back as Yes, and the button and icon are sent to the
            // host as numbers.
            Assert.Equal(MaxMessageBoxResult.Yes, app.ShowMessageBox("Sure?", "Caption", MaxMessageBoxButton.YesNo, MaxMessageBoxIcon.Question));
            Assert.Equal(new[] { "ShowMessageBox(Sure?,Caption,4,32)" }, _host.Sent);
        }

        [Theory]
        [InlineData(MaxMessageBoxButton.YesNo, "OK", MaxMessageBoxResult.Yes)]
        [InlineData(MaxMessageBoxButton.YesNo, "Cancel", MaxMessageBoxResult.No)]
        [InlineData(MaxMessageBoxButton.RetryCancel, "OK", MaxMessageBoxResult.Retry)]
        [InlineData(MaxMessageBoxButton.RetryCancel, "Cancel", MaxMessageBoxResult.Cancel)]
        [InlineData(MaxMessageBoxButton.OKCancel, "Cancel", MaxMessageBoxResult.Cancel)]
        [InlineData(MaxMessageBoxButton.OK, "Cancel", MaxMessageBoxResult.OK)]
        public void StandaloneMessageBoxFallsBackToSilverlight(MaxMessageBoxButton button, string choice, MaxMessageBoxResult expected) {
            ExternalHostApp app = Page("http://page-host/config.html", null);
            // With no host, the page falls back to MessageBox.Show, which reads this one line.
            // Only "Cancel" under an OK/Cancel box gives Cancel, so the cases map OK to the first
            // button's meaning and Cancel to the second's, while a plain OK box always yields OK.
            Console.SetIn(new StringReader(choice + "\n"));

            Assert.Equal(expected, app.ShowMessageBox("Sure?", "Caption", button, MaxMessageBoxIcon.Question));
        }

        [Fact]
        public void StandaloneMessageBoxRefusesOtherButtons() {
            ExternalHostApp app = Page("http://page-host/config.html", null);

            // YesNoCancel has no standalone equivalent and is expected to throw rather than guess
            // an answer.
            Assert.Throws<ArgumentOutOfRangeException>(() => app.ShowMessageBox("Sure?", "Caption", MaxMessageBoxButton.YesNoCancel, MaxMessageBoxIcon.Question));
        }

        [Fact]
        public void PageEventsAreRaised() {
            // These events need no host; the page raises them on its own.
            ExternalHostApp app = Page("http://page-host/config.html", null);
            app.WarningMessageRequested += (s, e) => _events.Add("Warning " + e.Message);
            app.RebootStarted += (s, e) => _events.Add("RebootStarted");
            app.RebootCompleted += (s, e) => _events.Add("RebootCompleted");

            app.DisplayWarningMessage("careful");
            app.NotifyRebootStarted();
            app.NotifyRebootCompleted();

            Assert.Equal(new[] { "Warning careful", "RebootStarted", "RebootCompleted" }, _events);
        }
    }
}
