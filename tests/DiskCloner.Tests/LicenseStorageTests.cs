using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace DiskCloner.Tests
{
    // Stockage, porte en ligne et jetons du serveur. Aucune clé ni activation valide n'est
    // fabriquée ici, aucun serveur n'est appelé ; les données vont dans un dossier temporaire.
    public class LicenseStorageTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "dc-lic-" + Guid.NewGuid().ToString("N"));

        public LicenseStorageTests()
        {
            LicenseStorage.DataDirOverride = _dir;
            OnlineLicense.MigRegistryDisabled = true;
        }

        public void Dispose()
        {
            LicenseStorage.DataDirOverride = null;
            OnlineLicense.TestSkew = TimeSpan.Zero;
            OnlineLicense.PubModulusOverride = null;
            try { Directory.Delete(_dir, true); } catch { }
        }

        private static string B64u(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }

        [Fact]
        public void StoredActivationTamperedOrFromAnotherMachineIsNotValid()
        {
            Assert.Equal("missing", LicenseStorage.LoadAndValidate().Reason);
            LicenseStorage.SaveActivation(DateTime.Now.Date.AddDays(-2), false, "0A1B2C3D4E5F", false);
            LicenseCore.LicenseInfo expired = LicenseStorage.LoadAndValidate();
            Assert.False(expired.IsValid);
            Assert.Equal("expired", expired.Reason);
            Assert.Equal("0A1B2C3D4E5F", expired.KeyId);

            string path = Path.Combine(_dir, "activation.dat");
            byte[] data = File.ReadAllBytes(path);
            data[data.Length / 2] ^= 0x5A;
            File.WriteAllBytes(path, data);
            LicenseCore.LicenseInfo tampered = LicenseStorage.LoadAndValidate();
            Assert.False(tampered.IsValid);
            Assert.Equal("corrupt", tampered.Reason);

            // Activation d'une clé liée (EM-) dont l'identifiant n'est pas celui de ce PC.
            LicenseStorage.SaveActivation(DateTime.Now.Date.AddDays(-2), false, "0A1B2C3D4E5F", true);
            LicenseCore.LicenseInfo copied = LicenseStorage.LoadAndValidate();
            Assert.False(copied.IsValid);
            Assert.Equal("machine", copied.Reason);
            Assert.Contains("autre ordinateur", copied.Error);
        }

        [Fact]
        public void GateLocksOnceTheOfflineGraceIsOverOrTheServerBlocked()
        {
            OnlineLicense.SaveState(new OnlineState { MigrationStartTicks = DateTime.UtcNow.AddDays(-6).Ticks });
            LicenseCore.LicenseInfo within = new LicenseCore.LicenseInfo { IsValid = true };
            OnlineLicense.ApplyGate(within, DateTime.Now);
            Assert.True(within.IsValid);

            OnlineLicense.TestSkew = TimeSpan.FromDays(2);
            LicenseCore.LicenseInfo over = new LicenseCore.LicenseInfo { IsValid = true };
            OnlineLicense.ApplyGate(over, DateTime.Now);
            Assert.False(over.IsValid);
            Assert.Equal("reactivate", over.Reason);

            OnlineLicense.SaveState(new OnlineState { Blocked = true, BlockMessage = "Licence suspendue." });
            LicenseCore.LicenseInfo blocked = new LicenseCore.LicenseInfo { IsValid = true };
            OnlineLicense.ApplyGate(blocked, DateTime.Now);
            Assert.Equal("blocked", blocked.Reason);
            Assert.Equal("Licence suspendue.", blocked.Error);
        }

        [Fact]
        public void ServerTokenWithBadSignatureOrAnotherMachinesCodeIsRefused()
        {
            string mine = LicenseCore.MachineCodeFromSeed("atelier-1");
            string other = LicenseCore.MachineCodeFromSeed("atelier-2");
            byte[] payload = Encoding.UTF8.GetBytes("{\"status\":\"active\",\"ok\":true,\"mc\":\"" + other + "\",\"nonce\":\"N1\"}");
            string err;
            Assert.Null(OnlineLicense.VerifyToken(B64u(payload) + "." + B64u(new byte[256]), null, other, out err));
            Assert.Equal("signature invalide", err);

            // Signature juste pour une clé publique de test, mais jeton émis pour un autre PC.
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048))
            {
                OnlineLicense.PubModulusOverride = Convert.ToBase64String(rsa.ExportParameters(false).Modulus);
                string token = B64u(payload) + "." + B64u(rsa.SignData(payload, CryptoConfig.MapNameToOID("SHA256")));
                Assert.Null(OnlineLicense.VerifyToken(token, null, mine, out err));
                Assert.Equal("jeton d'un autre ordinateur", err);
            }
        }

        [Fact]
        public void KeyActivationIsRefusedLocallyBeforeAnyServerCall()
        {
            string err;
            Assert.False(LicenseActivator.TryActivateKey(LicenseCore.GenerateKey(DateTime.Now.Date.AddDays(-1)), null, out err));
            Assert.StartsWith("Cette licence a expiré le ", err);
            Assert.False(LicenseActivator.TryActivateKey("TECHNICIEN-01", null, out err));
            Assert.Contains("réservé aux techniciens", err);
            Assert.False(LicenseActivator.TryActivateTech("ES-AAAAA-BBBBB", null, out err));
            Assert.StartsWith("Ceci est une clé de licence", err);
            Assert.Equal("missing", LicenseStorage.LoadAndValidateRaw().Reason);
        }

        [Fact]
        public void ReleaseClearsTheActivationButNotTheContactWhichDeleteContactAloneForgets()
        {
            LicenseStorage.SaveActivation(DateTime.Now.Date.AddDays(-1), false, "0A1B2C3D4E5F", false);
            OnlineLicense.SaveContact(new LicenseContact { First = "Marie", Last = "Tremblay", Email = "m@exemple.com" });
            OnlineLicense.ApplyReply(new ServerReply { Reached = true, Token = new OnlineToken { Status = "released" } }, "release");
            Assert.Equal("missing", LicenseStorage.LoadAndValidateRaw().Reason);
            Assert.Equal("Marie", OnlineLicense.GetContact().First);

            // « Libérer » de la fenêtre Licence : les coordonnées sont oubliées, pas l'état en ligne.
            OnlineLicense.SaveState(new OnlineState { Token = "jeton", KeyId = "0A1B2C3D4E5F", CFirst = "Marie" });
            OnlineLicense.DeleteContact();
            Assert.True(OnlineLicense.GetContact().IsEmpty);
            Assert.Equal("jeton", OnlineLicense.LoadState().Token);
        }
    }
}
