using System;
using System.Windows.Controls;

namespace DiskCloner
{
    public static partial class Program
    {
        // Ajoute au panneau le formulaire des coordonnées (pré-rempli avec celles mémorisées par la
        // licence en ligne) ; renvoie la lecture du formulaire et la mise au point du champ fautif.
        private static (Func<LicenseContact> readContact, Action<string> focusMissing) AddContactFields(Panel host)
        {
            Func<LicenseContact> read;
            Action<string> focus;
            host.Children.Add(BuildContactForm(OnlineLicense.GetContact(), out read, out focus));
            return (read, focus);
        }
    }
}
