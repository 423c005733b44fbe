/*
 * Holds one category's data as a sealed class with public mutable fields, each initialised to a
 * non-null value.
 */
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace DiskCloner {
    public sealed class BsodCategory {
        public string Key = "", Name = "", Icon = "", Color = "#475569", Short = "";
        /// <summary>
        /// Empty arrays rather than null let callers iterate without null checks, unless a caller
        /// assigns null.
        /// </summary>
        public string[] Causes = new string[0], Steps = new string[0], AutoFixes = new string[0];
        public int Hw;
    }
}
