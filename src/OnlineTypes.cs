using System;

namespace DiskCloner
{
    /// <summary>Contenu d'un jeton signé du serveur de licences, lu par OnlineLicense.VerifyToken.</summary>
    public sealed class OnlineToken
    {
        public string Status = "", KeyId = "", MachineCode = "", Nonce = "", Message = "", Type = "", Seats = "", Expires = "";
        public string Company = "", Phone = "", Email = "", Site = "", TechFirst = "", TechLast = "";
        public bool Ok, Precise;
        public DateTime IssuedUtc, ValidUntilUtc;
        public int NextCheckMinutes = 15;
    }

    /// <summary>Réponse d'un appel au serveur : Reached = le serveur a répondu ; Token = jeton
    /// vérifié (null si absent ou refusé, raison dans Error) ; RawToken = jeton tel que reçu.</summary>
    public sealed class ServerReply
    {
        public bool Reached;
        public int Http;
        public string Error = "", RawToken = "";
        public OnlineToken Token;
    }

    /// <summary>État en ligne mémorisé sur la machine (online.dat, protégé par LicenseStorage) :
    /// dernier jeton, blocage, échéances, revendeur, coordonnées du bénéficiaire et du technicien.</summary>
    public sealed class OnlineState
    {
        public string Token = "", KeyId = "", BlockMessage = "", LastResult = "";
        public bool Blocked;
        public long LastOkTicks, LastTryTicks, MigrationStartTicks;
        public int NextCheckMinutes = 15;
        public string Company = "", Phone = "", Email = "", Site = "", Seats = "", Type = "";
        public string CFirst = "", CLast = "", CCompany = "", CEmail = "", CPhone = "", TFirst = "", TLast = "";
    }
}
