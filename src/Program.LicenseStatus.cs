using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DiskCloner
{
    public static partial class Program
    {
        private static Color AppColor(string hex)
        {
            return (Color)ColorConverter.ConvertFromString(hex);
        }

        /// <summary>État de la licence tel que l'affiche la carte de la fenêtre « Licence ».</summary>
        private enum LicenseState { Missing, Active, ExpiringSoon, Expired, Invalid }

        /// <summary>Statut de la licence de ce PC : activation enregistrée (LicenseStorage) passée par la
        /// porte en ligne (OnlineLicense), avec le texte de la carte de statut.</summary>
        private sealed class LicenseStatus
        {
            public const string NormalExpiryText = "Aucune date d'expiration enregistrée.";
            const int SoonDays = 14;

            public LicenseState State;
            public string Summary = "";
            public DateTime? ExpiryDate;
            public string Description = "";
            public string OnlineMessage;

            /// <summary>requireKey : sans activation enregistrée, la carte demande une clé (sinon elle
            /// indique simplement qu'aucune licence n'est active).</summary>
            public static LicenseStatus Evaluate(bool requireKey)
            {
                LicenseCore.LicenseInfo info = LicenseStorage.LoadAndValidate();
                var s = new LicenseStatus();
                if (info.ExpiryDate != default(DateTime)) s.ExpiryDate = info.ExpiryDate;
                string online = OnlineLicense.OfflineText();
                s.OnlineMessage = online.Length > 0 ? online : null;
                if (info.IsValid)
                {
                    int days = (int)Math.Floor((info.ExpiryDate - DateTime.Now).TotalDays);
                    if (days < SoonDays)
                    {
                        s.State = LicenseState.ExpiringSoon;
                        s.Summary = "Licence active, expire bientôt";
                        s.Description = days <= 0 ? "La licence expire aujourd'hui : renouvelez-la pour continuer à utiliser Disk Cloner."
                                                  : "Plus que " + days + " jour" + (days > 1 ? "s" : "") + " : pensez à la renouveler.";
                    }
                    else
                    {
                        s.State = LicenseState.Active;
                        s.Summary = "Licence active";
                        s.Description = info.BoundToMachine ? "Licence liée à cet ordinateur." : "";
                    }
                    return s;
                }
                switch (info.Reason)
                {
                    case "expired":
                        s.State = LicenseState.Expired;
                        s.Summary = "Licence expirée";
                        break;
                    case "missing":
                        s.State = LicenseState.Missing;
                        s.Summary = requireKey ? "Clé de licence requise" : "Aucune licence activée";
                        s.ExpiryDate = null;
                        break;
                    default:
                        s.State = LicenseState.Invalid;
                        s.Summary = "Licence non valide";
                        break;
                }
                s.Description = info.Error;
                return s;
            }
        }

        /// <summary>Retour de l'activation dans la fenêtre « Licence ».</summary>
        private static class LicenseUi
        {
            public const string ValidatingLabel = "Vérification en ligne…";

            /// <summary>Résultat de l'activation faite en arrière-plan.</summary>
            public sealed class Validated
            {
                public bool Ok;
                public string Reason;
                public DateTime ExpiresAt;
            }

            public static void ShowFeedback(TextBlock feedback, bool good, string text)
            {
                feedback.Foreground = new SolidColorBrush(AppColor(good ? "#1E8E3E" : "#D9364A"));
                feedback.Text = text;
                feedback.Visibility = Visibility.Visible;
            }
        }
    }
}
