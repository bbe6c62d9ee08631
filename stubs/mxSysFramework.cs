// Stand-in for NationalInstruments.SystemApi.mxSysFramework, the System API framework that talks to the
// target's web server (not rebuilt): it only holds the settings and flags that the page gives it.
namespace NationalInstruments.SystemApi {
    public class mxSysFramework {
        public int ServerPort { get; set; }
        public bool IsTargetConnected { get; set; }
        public bool IsWebServerRunning { get; set; }
        public bool IsWebServerKnown { get; set; }
        public bool UseProxy { get; set; }
        public string TargetMacAddress { get; set; }
    }
}
