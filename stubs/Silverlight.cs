// Stand-in for the Silverlight plug-in runtime (System.Windows.Browser and Silverlight's MessageBox), a host
// program that is not rebuilt: the program that hosts the page sets HtmlPage.Document to the page's address
// and puts its own ScriptObject in as window.external; the message box asks on the console.
using System;
using System.Collections.Generic;

namespace System.Windows.Browser {
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Method)]
    public sealed class ScriptableMemberAttribute : Attribute {
    }

    public class ScriptObject {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        public virtual object GetProperty(string name) {
            object value;
            _properties.TryGetValue(name, out value);
            return value;
        }

        public virtual void SetProperty(string name, object value) {
            _properties[name] = value;
        }

        // A script call of a method that the object lacks fails.
        public virtual object Invoke(string name, params object[] args) {
            throw new InvalidOperationException("The script object has no method " + name + ".");
        }
    }

    public class HtmlWindow : ScriptObject {
    }

    public class HtmlDocument {
        public HtmlDocument(Uri documentUri) {
            DocumentUri = documentUri;
            QueryString = new Dictionary<string, string>();
            foreach(string pair in documentUri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)) {
                string[] parts = pair.Split('=', 2);
                QueryString[Uri.UnescapeDataString(parts[0])] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : String.Empty;
            }
        }

        public Uri DocumentUri { get; private set; }

        public IDictionary<string, string> QueryString { get; private set; }
    }

    public static class HtmlPage {
        private static readonly HtmlWindow _window = new HtmlWindow();
        private static readonly Dictionary<string, object> _registeredScriptableObjects = new Dictionary<string, object>();

        public static HtmlDocument Document { get; set; }

        public static HtmlWindow Window { get { return _window; } }

        // The objects that the page registered, by script key, as the host's script reaches them.
        public static IDictionary<string, object> RegisteredScriptableObjects { get { return _registeredScriptableObjects; } }

        public static void RegisterScriptableObject(string scriptKey, object instance) {
            _registeredScriptableObjects[scriptKey] = instance;
        }
    }
}

namespace System.Windows {
    public enum MessageBoxButton {
        OK = 0,
        OKCancel = 1
    }

    public enum MessageBoxResult {
        OK = 1,
        Cancel = 2
    }

    public static class MessageBox {
        // Shows caption and text on the console and reads the user's choice from standard input.
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button) {
            Console.WriteLine("[" + caption + "] " + messageBoxText + (button == MessageBoxButton.OKCancel ? " (OK/Cancel)" : " (OK)"));
            string choice = Console.ReadLine();
            if(button == MessageBoxButton.OKCancel && String.Equals((choice ?? String.Empty).Trim(), "Cancel", StringComparison.OrdinalIgnoreCase)) {
                return MessageBoxResult.Cancel;
            }
            return MessageBoxResult.OK;
        }
    }
}
