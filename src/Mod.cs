/*
 * Holds the string identifiers of the scan modules as shared constants.
 */
namespace MellaNex {
    public static class Mod {
        public const string FS = "fs", HashSig="hashsig", Process="process", Registry="registry";
        public const string Services="services", Startup="startup", Tasks="tasks", Usn="usn";
        public const string Artifact="artifact", Logs="logs", Usb="usb", Correlate="correlate";
    }
}
