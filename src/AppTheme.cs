/*
 * Describes one colour theme as hex colour strings that WPF colour conversion can parse. The
 * defaults form one complete palette, so a theme only needs to override what differs; Id, Name and
 * Sub start empty.
 */
using System.Windows;
using System.Windows.Controls;
namespace DiskCloner {
    // ============================================================ THEMES ============
    public sealed class AppTheme {
        public string Id = "", Name = "", Sub = "";
        public string Window = "#F3F6FB", Sidebar = "#F7F8FA", NavText = "#24272D", NavHover = "#EEF2F7",
               NavActiveBg = "#E8F0FE", NavActiveText = "#1565C0", NavSection = "#9AA1AC", NavDivider = "#E2E5EA",
               NavBar = "#1565C0", Accent = "#1565C0", AccentLight = "#E6F0FB",
               RibbonA = "#2472D1", RibbonB = "#123F7A", GradA = "#2E7BE0", GradB = "#1E56B3",
               PrimaryFace = "#2A3A6B", PrimaryBase = "#16204A";
        /// <summary>
        /// NavPal and CardPal start with the same seven colours, and ChipColors holds six.
        /// </summary>
        public string[] NavPal = new[] { "#1565C0", "#38BDF8", "#22A06B", "#8B5CF6", "#D9364A", "#E08A00", "#0EA5A5" };
        public string[] CardPal = new[] { "#1565C0", "#38BDF8", "#22A06B", "#8B5CF6", "#D9364A", "#E08A00", "#0EA5A5" };
        public string[] ChipColors = { "#1565C0", "#2D7FF9", "#8B5CF6", "#1FA56E", "#D9364A", "#F59E0B" };

        public bool ChipIcons = false;
    }
}
