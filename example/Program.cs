/*
 * Runs the page logic of ExternalHostApp from the console so it can be exercised by hand. The
 * first argument is the page address, and its query supplies the target settings. Unless some
 * argument is "standalone", a HostObject is installed as window.external to play the hosting
 * program. Main prints every app event, starts external communication and shows the resulting
 * target, then reads command lines until input ends. "external" sets a host property, "page" calls
 * any member of the app, and any other first word calls a scriptable member of the registered
 * DefaultSCS object.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Browser;

using NationalInstruments.Config.MAX;

namespace ExternalHostExample {
    // Plays the program that hosts the page in its embedded browser: its window.external object.
    public class HostObject : ScriptObject {
        /// <summary>
        /// Logs the value and then stores it in the base dictionary, so a later GetProperty by the
        /// page returns what was set here.
        /// </summary>
        public override void SetProperty(string name, object value) {
            Console.WriteLine("host: " + name + " = " + value);
            base.SetProperty(name, value);
        }

        public override object Invoke(string name, params object[] args) {
            // String arguments are quoted in the log, so an empty string shows as "" rather than
            // vanishing between commas.
            Console.WriteLine("host: " + name + "(" + String.Join(", ", args.Select(a => a is string ? "\"" + a + "\"" : a)) + ")");
            switch(name) {
                // Answering true is what makes StartExternalCommunication report the page as
                // hosted.
                case "ConnectSilverlight":
                    return true;
                case "ShowMessageBox":
                    // The user types the numeric result; a line that is not an integer throws
                    // FormatException, which the command loop prints as an error.
                    return int.Parse(Console.ReadLine());
                case "NotifyApplyComplete":
                case "NotifyRevertComplete":
                case "NotifyHoverOverControl":
                    return null;
            }
            // Any other name reaches the base Invoke, which throws InvalidOperationException.
            return base.Invoke(name, args);
        }
    }

    public static class Program {
        public static void Main(string[] args) {
            // args[0] must be an absolute URI, or the Uri constructor throws before anything
            // starts.
            HtmlPage.Document = new HtmlDocument(new Uri(args[0]));
            // Without window.external, StartExternalCommunication returns false and the page runs
            // standalone.
            if(!args.Contains("standalone")) {
                HtmlPage.Window.SetProperty("external", new HostObject());
            }

            ExternalHostApp app = ExternalHostApp.Current;
            app.RefreshRequested += (s, e) => Console.WriteLine("event: RefreshRequested");
            // These handlers answer at once, so the host always receives NotifyApplyComplete or
            // NotifyRevertComplete right after the request.
            app.ApplyRequested += (s, e) => { Console.WriteLine("event: ApplyRequested"); app.NotifyApplyComplete(); };
            app.RevertRequested += (s, e) => { Console.WriteLine("event: RevertRequested"); app.NotifyRevertComplete(); };
            app.RebootStarted += (s, e) => Console.WriteLine("event: RebootStarted");
            app.RebootCompleted += (s, e) => Console.WriteLine("event: RebootCompleted");
            app.FocusRenameRequested += (s, e) => Console.WriteLine("event: FocusRenameRequested");
            app.WarningMessageRequested += (s, e) => Console.WriteLine("event: WarningMessageRequested: " + e.Message);
            app.NIAuthRecreating += (s, e) => Console.WriteLine("event: NIAuthRecreating");
            app.NIAuthRecreated += (s, e) => Console.WriteLine("event: NIAuthRecreated: user " + (ni.auth.client.NIAuthenticator.Instance.Username ?? "(anonymous)"));
            app.IsConnectedChanged += (s, e) => Console.WriteLine("event: IsConnectedChanged");
            app.IsSysWebServerRunningChanged += (s, e) => Console.WriteLine("event: IsSysWebServerRunningChanged");
            app.IsSysWebServerKnownChanged += (s, e) => Console.WriteLine("event: IsSysWebServerKnownChanged");

            // The handlers are attached first, so any event raised while communication starts is
            // printed too.
            bool hosted = app.StartExternalCommunication();
            Console.WriteLine("target: " + app.TargetHostUri);
            Console.WriteLine("MAC address: " + app.TargetMacAddress);
            Console.WriteLine("UseProxy: " + app.SysApiFramework.UseProxy + ", ServerPort: " + app.SysApiFramework.ServerPort);
            Console.WriteLine("hosted: " + hosted);

            string line;
            // ReadLine returns null at end of input, which ends the program.
            while((line = Console.ReadLine()) != null) {
                // RemoveEmptyEntries lets several spaces separate words and turns a blank line
                // into zero words.
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if(words.Length == 0) {
                    continue;
                }
                try {
                    // "external name value" needs three words; fewer throw
                    // IndexOutOfRangeException, which the catch below reports.
                    if(words[0] == "external") {
                        ((ScriptObject)HtmlPage.Window.GetProperty("external")).SetProperty(words[1], words[2]);
                    }
                    else if(words[0] == "page") {
                        // Members of the app itself are reached with no ScriptableMember
                        // restriction, just as the page's own code would call them.
                        Call(app, words.Skip(1).ToArray(), false);
                    }
                    else {
                        // Lookup throws KeyNotFoundException when DefaultSCS was never registered,
                        // for example in a standalone run.
                        Call(HtmlPage.RegisteredScriptableObjects["DefaultSCS"], words, true);
                    }
                }
                catch(Exception ex) {
                    // Reflection wraps exceptions thrown by the called member in
                    // TargetInvocationException; the inner exception is the meaningful one.
                    Exception error = ex is TargetInvocationException ? ex.InnerException : ex;
                    Console.WriteLine("error: " + error.GetType().Name + ": " + error.Message);
                }
            }
        }

        // Calls the member words[0] of target with the other words as values, as a script or the page's code does;
        // a dotted name such as SysApiFramework.ServerPort reaches a member of a property's value.
        private static void Call(object target, string[] words, bool scriptableOnly) {
            // Any words after the member name are its arguments, still as strings.
            string[] values = words.Skip(1).ToArray();
            string[] path = words[0].Split('.');
            // Every segment but the last is read as a property. For "SysApiFramework.ServerPort"
            // this replaces target with app.SysApiFramework and leaves "ServerPort" as the name.
            for(int i = 0; i < path.Length - 1; i++) {
                target = target.GetType().GetProperty(path[i]).GetValue(target);
            }
            string name = path[path.Length - 1];
            PropertyInfo property = target.GetType().GetProperty(name);
            // A property is tried before any method. With no value it is printed; otherwise only
            // the first value is converted and set, and further words are ignored.
            if(property != null && (!scriptableOnly || property.IsDefined(typeof(ScriptableMemberAttribute)))) {
                if(values.Length == 0) {
                    Console.WriteLine(name + " = " + property.GetValue(target));
                }
                else {
                    property.SetValue(target, Convert(values[0], property.PropertyType));
                }
                return;
            }
            // A method matches by name and parameter count only; with overloads of equal count,
            // the first one GetMethods returns wins.
            MethodInfo method = target.GetType().GetMethods().FirstOrDefault(m => m.Name == name
                && m.GetParameters().Length == values.Length && (!scriptableOnly || m.IsDefined(typeof(ScriptableMemberAttribute))));
            if(method == null) {
                throw new MissingMemberException(target.GetType().Name, name);
            }
            ParameterInfo[] parameters = method.GetParameters();
            // Each word is converted to its parameter's type, so "failed" stays a string and "5"
            // becomes an int for an int parameter.
            object result = method.Invoke(target, values.Select((v, i) => Convert(v, parameters[i].ParameterType)).ToArray());
            // Void methods print nothing; a method returning null prints "returned" followed by
            // nothing.
            if(method.ReturnType != typeof(void)) {
                Console.WriteLine(name + " returned " + result);
            }
        }

        // The word null stands for no value; an enum is given by its name.
        private static object Convert(string value, Type type) {
            if(value == "null") {
                return null;
            }
            // The invariant culture makes "1.5" parse the same on every machine; an enum word such
            // as "YesNo" goes through Enum.Parse, which throws ArgumentException for an unknown
            // name.
            return type.IsEnum ? Enum.Parse(type, value) : System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
