using System;
using Xunit;

namespace DiskCloner.Tests
{
    // Aucune clé valide n'est fabriquée ici : seules des clés expirées, falsifiées ou liées à un autre PC.
    public class LicenseCoreTests
    {
        [Fact]
        public void ForgedKeyIsRefused()
        {
            LicenseCore.LicenseInfo info = LicenseCore.Validate("ES-AAAAA-BBBBB-CCCCC-DDDDD-EEEEE-F");
            Assert.False(info.IsValid);
            Assert.Equal("Clé invalide.", info.Error);
            Assert.Equal("Format de clé invalide.", LicenseCore.Validate("ES-123").Error);
        }

        [Fact]
        public void ExpiredKeyIsRefusedAndOneChangedCharacterBreaksTheSignature()
        {
            string expired = LicenseCore.GenerateKey(DateTime.Now.Date.AddDays(-3));
            LicenseCore.LicenseInfo info = LicenseCore.Validate(expired);
            Assert.False(info.IsValid);
            Assert.Equal("expired", info.Reason);

            string tampered = expired.Substring(0, 5) + (expired[5] == '0' ? '1' : '0') + expired.Substring(6);
            LicenseCore.LicenseInfo t = LicenseCore.Validate(tampered);
            Assert.False(t.IsValid);
            Assert.Equal("", t.Reason);
        }

        [Fact]
        public void KeyBoundToAnotherMachineIsRefused()
        {
            string mine = LicenseCore.MachineCodeFromSeed("atelier-1");
            string other = LicenseCore.MachineCodeFromSeed("atelier-2");
            Assert.True(LicenseCore.IsValidMachineCode(mine));
            string key = LicenseCore.GenerateKey(DateTime.Now.Date.AddDays(-1), false, mine);
            LicenseCore.LicenseInfo info = LicenseCore.Validate(key, other);
            Assert.False(info.IsValid);
            Assert.Contains("autre ordinateur", info.Error);
            Assert.False(LicenseCore.IsValidMachineCode(mine.Substring(0, mine.Length - 1) + (mine.EndsWith("0") ? "1" : "0")));
        }
    }
}
