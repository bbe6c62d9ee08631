// Stand-in for ni.auth.client.NIAuthenticator, the sign-in client of the target's web server (not rebuilt):
// it holds the one current session and its user, and talks to no server.
using System;

namespace ni.auth.client {
    public class NIAuthenticator {
        public class OperationInProgressException : Exception {
        }

        private NIAuthenticator(string username, string password) {
            Username = username;
            Password = password;
        }

        public static NIAuthenticator Instance { get; private set; }

        public string Username { get; private set; }

        public string Password { get; private set; }

        // An anonymous session.
        public static void CreateInstance(Uri server) {
            Instance = new NIAuthenticator(null, null);
        }

        // A session for the user that the host signed in.
        public static void CreateInstance(Uri server, string sessionCookie, bool useCookie, string username, string password, string salt, string key) {
            Instance = new NIAuthenticator(username, password);
        }

        public static void Destroy() {
            Instance = null;
        }

        public void UpdatePermissions() {
        }
    }
}
