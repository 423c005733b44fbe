using System;
using System.Text.RegularExpressions;
namespace DiskCloner {
    /// <summary>Contact details for activation. Validate() returns an error message, or an empty
    /// string when first name, last name, email and phone are valid; Company stays free-text.</summary>
    public sealed class LicenseContact {
        public string First = "", Last = "", Company = "", Email = "", Phone = "";

        public bool IsEmpty {
            // Raw lengths are summed without trimming, so a field holding only spaces makes the
            // contact non-empty.
            get { return First.Length + Last.Length + Company.Length + Email.Length + Phone.Length == 0; }
        }
        public string Validate() {
            if (First.Trim().Length < 2) return "Saisissez votre prénom.";
            if (Last.Trim().Length < 2) return "Saisissez votre nom.";
            if (!Regex.IsMatch(Email.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]{2,}$"))
                return "Saisissez une adresse courriel valide (nom@exemple.com).";
            int digits = 0;
            foreach (char ch in Phone) if (char.IsDigit(ch)) digits++;
            // Only digits are counted (7 to 15), but any character other than digits, +,
            // parentheses, hyphen, dot or space rejects the number. "+1 (514) 555-0100" has 11
            // digits.
            if (digits < 7 || digits > 15 || Regex.IsMatch(Phone, @"[^0-9+()\-. ]"))
                return "Saisissez votre numéro de téléphone (chiffres, avec l'indicatif si "
                     + "vous êtes hors Canada).";
            return "";
        }
    }
}
