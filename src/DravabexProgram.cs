/*
 * Declares risk levels, numbered in rising severity, and the version string.
 */
namespace MellaNex {
    public enum Risk { Info=0, Low=1, Medium=2, High=3, Critical=4 }
    internal static class Program { public const string VERSION = "1.1"; }
}
