using System.Windows;

namespace DiskCloner
{
    public static partial class Program
    {
        // Équivalents de MessageBox.Show aux couleurs de l'application : la fenêtre de constat
        // (BuildMessageDialog) avec OK, OK/Annuler ou Oui/Non.
        private static class CustomMessageBox
        {
            internal static MessageBoxResult Show(string title, string message, MessageBoxButton buttons, MessageBoxImage image)
            {
                return ShowMessageBox(null, title, message, buttons, image);
            }
        }

        private static MessageBoxResult ShowMessageBox(Window owner, string title, string message, MessageBoxButton buttons, MessageBoxImage image)
        {
            string kind = image == MessageBoxImage.Error ? "error"
                : image == MessageBoxImage.Warning || image == MessageBoxImage.Question ? "warning"
                : "success";
            bool yesNo = buttons == MessageBoxButton.YesNo || buttons == MessageBoxButton.YesNoCancel;
            string okText = yesNo ? "Oui" : "OK";
            string cancelText = buttons == MessageBoxButton.OK ? null : yesNo ? "Non" : "Annuler";
            bool unused;
            Window dlg = BuildMessageDialog(kind, title, message, null, null, okText, cancelText, out unused);
            bool[] flag = _lastConfirmFlag;   // assigné par BuildMessageDialog, lu une fois la fenêtre fermée
            if (owner != null) dlg.Owner = owner;
            dlg.ShowDialog();
            bool ok = cancelText == null || (flag != null && flag[0]);
            if (yesNo) return ok ? MessageBoxResult.Yes : MessageBoxResult.No;
            return ok ? MessageBoxResult.OK : MessageBoxResult.Cancel;
        }
    }
}
