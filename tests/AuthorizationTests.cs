/*
 * Tests the challenge and authorization path of the secure storage modules, plus the encryption
 * and checksum helpers behind their files. Entry uses reflection to pull a ChallengeCodeEntry out
 * of AuthenticationService's private m_challenges dictionary, so a test can force it to expire.
 * BehindTheCheck writes a module's fields and calls CommitData or EraseData directly, without an
 * authorization code. Tests that use the shared service touch Storage.Instance first, so the
 * simulated SecureStorage exists. Tests that write module files do so in a fresh TestFolder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Agilent.SA.LicenseHandler;
using Agilent.Sa.Module.Security;
using Agilent.Sa.SystemBase;
using Xunit;

namespace Security.Tests
{
    public class AuthorizationTests
    {
        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException when no challenge has been generated
        /// for configName yet.
        /// </summary>
        static ChallengeCodeEntry Entry(string configName)
        {
            object challenges = typeof(AuthenticationService).GetField("m_challenges", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AuthenticationService.Instance);
            return ((Dictionary<string, ChallengeCodeEntry>)challenges)[configName];
        }

        [Fact]
        public void ChallengeCode_StaysTheSameUntilItExpires()
        {
            // Modules[1] comes from module1.xml, which Storage leaves unwritten.
            ISecureStorageModule module = Storage.Instance.Modules[1];

            // Entry can find this entry only because reading ChallengeCode created it under the
            // module's ConfigName.
            uint code = module.ChallengeCode;
            Assert.NotEqual(0u, code);
            // While the entry is live, GenerateChallengeCode returns the stored code instead of
            // making a new one.
            Assert.Equal(code, module.ChallengeCode);

            // Forcing expiry makes the next read regenerate the code inside the same entry, which
            // is live again afterwards.
            Entry(module.ConfigName).IsExpired = true;
            Assert.NotEqual(code, module.ChallengeCode);
            Assert.False(Entry(module.ConfigName).IsExpired);
        }

        [Fact]
        public void ValidateAuthorizationCode_RefusesWithoutALiveChallengeOrTheRightCode()
        {
            Assert.NotNull(Storage.Instance);
            AuthenticationService service = AuthenticationService.Instance;
            // The live challenge itself is passed in as the authorization code, and the test
            // expects it not to match the HMAC.
            uint wrongCode = service.GenerateChallengeCode("Refusals");

            // There is no entry for "NoChallenge", so the first check refuses.
            Assert.False(service.ValidateAuthorizationCode("NoChallenge", wrongCode, "GeneralUse"));
            Assert.False(service.ValidateAuthorizationCode("Refusals", wrongCode, "GeneralUse"));
            // An unknown key name fails the KeyExists check.
            Assert.False(service.ValidateAuthorizationCode("Refusals", wrongCode, "NoSuchKey"));
            Entry("Refusals").IsExpired = true;
            // An expired entry is refused before any key is looked up, whatever the key name.
            Assert.False(service.ValidateAuthorizationCode("Refusals", wrongCode, "RewriteUse"));
        }

        [Fact]
        public void WritesWithAWrongCode_ChangeNeitherTheModuleNorItsFile()
        {
            Assert.NotNull(Storage.Instance);
            string folder = TestFolder.Create();
            string master = Path.Combine(folder, "master.xml");
            // The master file lists only module0.xml, so the container below yields exactly one
            // module.
            File.WriteAllText(master, "<ArrayOfSecureStorageModule><SecureStorageModuleFile>module0.xml</SecureStorageModuleFile></ArrayOfSecureStorageModule>");
            string file = Path.Combine(folder, "module0.xml");
            BehindTheCheck.Write(new SimulatedSecureStorageModule(0, file), "SN-2", "MODEL-2", "MFG-2", new byte[] { 1, 2 }, new byte[] { 3 });
            string before = File.ReadAllText(file);

            ISecureStorageModule module = new SimulatedModuleContainer(master).Single();
            // Any code other than the expected HMAC would do; this test uses the challenge plus
            // one.
            uint wrongCode = module.ChallengeCode + 1;

            Assert.False(module.SetInformation("SN-X", "MODEL-X", "MFG-X", wrongCode));
            Assert.False(module.SetLicensing(new byte[] { 9 }, wrongCode));
            Assert.False(module.SetHardwareStatistics(null, wrongCode));
            // Erase returns nothing, so the assertions below are the only check on it.
            module.Erase(wrongCode);

            Assert.Equal("SN-2", module.SerialNumber);
            Assert.Equal("MODEL-2", module.ModelNumber);
            Assert.Equal("MFG-2", module.ManufacturingId);
            Assert.Equal(new byte[] { 1, 2 }, module.Licensing);
            Assert.Equal(new byte[] { 3 }, module.HardwareStatistics);
            // The file text is compared whole, so any rewrite, even one with the same values,
            // would fail.
            Assert.Equal(before, File.ReadAllText(file));
        }

        [Fact]
        public void SimulatedFieldsWrittenBehindTheCheck_ComeBackThroughANewModule()
        {
            string file = Path.Combine(TestFolder.Create(), "module0.xml");

            BehindTheCheck.Write(new SimulatedSecureStorageModule(0, file), "SN-3", "MODEL-3", "MFG-3", new byte[] { 1, 2, 3 }, new byte[] { 4, 5 });
            // A new module reads from the file, so the asserts show what reached disk rather than
            // what the first object holds.
            SimulatedSecureStorageModule written = new SimulatedSecureStorageModule(0, file);

            Assert.Equal(new[] { "SN-3", "MODEL-3", "MFG-3" }, new[] { written.SerialNumber, written.ModelNumber, written.ManufacturingId });
            Assert.Equal(new byte[] { 1, 2, 3 }, written.Licensing);
            Assert.Equal(new byte[] { 4, 5 }, written.HardwareStatistics);
            Assert.Equal(BehindTheCheck.AllFields, written.Initialized);

            // An empty serial number and null licensing count as unwritten, so Initialized loses
            // those two flags.
            BehindTheCheck.Write(written, "", "MODEL-3", "MFG-3", null, new byte[] { 4, 5 });
            SimulatedSecureStorageModule rewritten = new SimulatedSecureStorageModule(0, file);

            Assert.Equal("", rewritten.SerialNumber);
            Assert.Null(rewritten.Licensing);
            Assert.Equal(SecureStorageField.ModelNumber | SecureStorageField.ManufacturingId | SecureStorageField.HardwareStatistics, rewritten.Initialized);
            // Blank and null values are not errors.
            Assert.Empty(rewritten.ErrorList);

            // EraseData only blanks the fields in its mask, so ManufacturingId survives.
            BehindTheCheck.Call(rewritten, "EraseData", SecureStorageField.ModelNumber | SecureStorageField.HardwareStatistics);
            SimulatedSecureStorageModule erased = new SimulatedSecureStorageModule(0, file);

            Assert.Equal("", erased.ModelNumber);
            Assert.Null(erased.HardwareStatistics);
            Assert.Equal(SecureStorageField.ManufacturingId, erased.Initialized);
        }

        [Fact]
        public void LicensingWithABrokenChecksum_IsAReadError()
        {
            string file = Path.Combine(TestFolder.Create(), "module0.xml");
            BehindTheCheck.Write(new SimulatedSecureStorageModule(0, file), "SN-4", "", "", new byte[] { 1, 2, 3 }, null);
            XmlDocument document = new XmlDocument();
            document.Load(file);
            byte[] licensing = Convert.FromBase64String(document.DocumentElement["Licensing"].InnerText);
            // Flipping one bit of the stored licensing blob must break its embedded checksum.
            licensing[0] ^= 1;
            document.DocumentElement["Licensing"].InnerText = Convert.ToBase64String(licensing);
            document.Save(file);

            SimulatedSecureStorageModule module = new SimulatedSecureStorageModule(0, file);

            Assert.Null(module.Licensing);
            Assert.False(module.IsValid);
            // The failure shows up as null Licensing, IsValid false and exactly one error message.
            Assert.Equal(new[] { "Error in SecureStorage, Module 0: Read error, checksum failure for licensing data." }, module.ErrorList);
        }

        [Fact]
        public void Encryption_DecryptsUnderItsOwnKeyOnly_AndChecksumsCatchAChangedByte()
        {
            byte[] key = Enumerable.Repeat((byte)1, 32).ToArray();
            byte[] otherKey = Enumerable.Repeat((byte)2, 32).ToArray();
            byte[] encrypted = Encryption.EncryptString("SN-5", key);
            SimulatedSecureStorageModule module = new SimulatedSecureStorageModule(0, Path.Combine(TestFolder.Create(), "module0.xml"));

            Assert.Equal("SN-5", BehindTheCheck.Call(module, "GetDecryptedString", encrypted, key));
            // A wrong key yields an empty string and a logged error instead of an exception.
            Assert.Equal("", BehindTheCheck.Call(module, "GetDecryptedString", encrypted, otherKey));
            Assert.Equal(new[] { "Error in SecureStorage, Module 0: Read error, not able to decrypt corrupted data." }, module.ErrorList);

            byte[] stream = Encryption.EmbedChecksum(new byte[] { 1, 2, 3 });
            Assert.True(Encryption.VerifyChecksum(stream));
            // One changed bit in byte 1 of the checksummed stream makes VerifyChecksum fail.
            stream[1] ^= 1;
            Assert.False(Encryption.VerifyChecksum(stream));

            byte[] bytes = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
            // Encrypt and Decrypt must round-trip 100 bytes of arbitrary binary data.
            Assert.Equal(bytes, Encryption.Decrypt(Encryption.Encrypt(bytes, key), key));
        }

        [Theory]
        [InlineData("123456", 123456u)]
        [InlineData(" ", 0u)]
        [InlineData("12ab", 0u)]
        public void ParseCode_ReadsANumberAndGivesZeroForAnythingElse(string text, uint expected)
        {
            // Digits parse as a number; blank or non-numeric text gives 0 instead of throwing.
            Assert.Equal(expected, ChallengeCodeEntry.ParseCode(text));
        }

        [Fact]
        public void AddKey_KeepsTheFirstRegistration()
        {
            ChallengeCodeEntry.AddKey("FirstWins", 5, new[] { 1 }, new byte[] { 2 });
            // The second registration under the same name is ignored.
            ChallengeCodeEntry.AddKey("FirstWins", 6, new[] { 3 }, new byte[] { 4 });

            Assert.Equal(5, ChallengeCodeEntry.GetKeyMask("FirstWins"));
            // GetKeyHI and GetKeyBF return the stored, mangled pieces. The test expects that
            // mangling again with the same mask gives back what was registered.
            Assert.Equal(new[] { 1 }, KeyMangler.MangleIntegers(ChallengeCodeEntry.GetKeyHI("FirstWins"), 5));
            Assert.Equal(new byte[] { 2 }, KeyMangler.MangleBytes(ChallengeCodeEntry.GetKeyBF("FirstWins"), 5));
        }
    }
}
