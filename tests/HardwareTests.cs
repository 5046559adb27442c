/*
 * Runs the PCI-side modules against the in-memory stub HardwareManagerProxy, which each test
 * rebuilds from a generated deviceSecureStorage.xml. Hardware.Latches supplies a module's six
 * EEPROM latches. LICENSES and HWSTATS are 1024 bytes and the rest are 64, all starting blank.
 * Hardware.Read and Hardware.Write reach latches directly, to plant raw bytes or inspect them.
 * Results are read back through a new PciSecureStorageModule, so they show what the latches hold.
 */
using System;
using System.Linq;
using Agilent.Sa.Module.Security;
using Xunit;

namespace Security.Tests
{
    public class HardwareTests
    {
        [Fact]
        public void PciModuleContainer_MakesAModuleForEachAssemblyWithItsOwnNumbers()
        {
            string folder = TestFolder.Create();
            // Three assemblies are listed, but latches exist only for modules 0 and 1. The
            // container is expected to make modules for the two NarrowBandDIF assemblies only.
            Hardware.WriteFile(folder,
                "<Assembly Id=\"Synthesizer_0\" BusNumber=\"1\" DeviceNumber=\"5\" />" +
                "<Assembly Id=\"NarrowBandDIF_0\" BusNumber=\"3\" DeviceNumber=\"0\" />" +
                "<Assembly Id=\"NarrowBandDIF_1\" BusNumber=\"4\" DeviceNumber=\"2\" />" +
                Hardware.Latches(0) + Hardware.Latches(1));
            string previousFolder = Environment.CurrentDirectory;
            PciModuleContainer container;
            try
            {
                // PciModuleContainer reads deviceSecureStorage.xml from the current folder. The
                // folder is restored in finally so later tests are not affected.
                Environment.CurrentDirectory = folder;
                container = new PciModuleContainer();
            }
            finally
            {
                Environment.CurrentDirectory = previousFolder;
            }

            Assert.Equal(new[] { "Module0", "Module1" }, container.Select(module => module.ConfigName));
            // Bus and device numbers come from each assembly's own attributes, in file order.
            Assert.Equal(new[] { 3, 4 }, container.Select(module => module.BusNumber));
            Assert.Equal(new[] { 0, 2 }, container.Select(module => module.DeviceNumber));
            Assert.All(container, module => Assert.True(((SecureStorageModule)module).IsValid));
            Assert.Empty(container.SelectMany(module => ((SecureStorageModule)module).ErrorList));
        }

        [Fact]
        public void BlankLatches_GetAModuleIdThatTheNextModuleReadsBackValid()
        {
            Hardware.Build(Hardware.Latches(0));

            // The first module finds blank latches and writes a new module ID; the second reads it
            // back.
            new PciSecureStorageModule(0, 3, 0);
            byte[] moduleId = Hardware.Read("DIF SS_EEPROM_MODULEID_0");
            PciSecureStorageModule second = new PciSecureStorageModule(0, 3, 0);

            // The ID latch must start with a key followed by its checksum, KeySize + ChecksumSize
            // bytes in all.
            Assert.True(Encryption.VerifyChecksum(moduleId.Take(Encryption.KeySize + Encryption.ChecksumSize).ToArray()));
            // Building the second module must not rewrite a valid ID.
            Assert.Equal(moduleId, Hardware.Read("DIF SS_EEPROM_MODULEID_0"));
            Assert.True(second.IsValid);
            Assert.Empty(second.ErrorList);
        }

        [Fact]
        public void FieldsWrittenBehindTheCheck_ComeBackThroughANewModule_AndEraseBlanksThem()
        {
            Hardware.Build(Hardware.Latches(0));
            byte[] licensing = Enumerable.Range(0, 128).Select(i => (byte)i).ToArray();
            byte[] statistics = Enumerable.Range(0, 300).Select(i => (byte)(i * 7)).ToArray();

            BehindTheCheck.Write(new PciSecureStorageModule(0, 3, 0), "SN-1", "MODEL-2", "MFG-7", licensing, statistics);
            PciSecureStorageModule written = new PciSecureStorageModule(0, 3, 0);

            Assert.Equal("SN-1", written.SerialNumber);
            Assert.Equal("MODEL-2", written.ModelNumber);
            Assert.Equal("MFG-7", written.ManufacturingId);
            Assert.Equal(licensing, written.Licensing);
            Assert.Equal(statistics, written.HardwareStatistics);
            Assert.Equal(BehindTheCheck.AllFields, written.Initialized);
            Assert.Empty(written.ErrorList);

            BehindTheCheck.Erase(written);
            PciSecureStorageModule erased = new PciSecureStorageModule(0, 3, 0);

            Assert.Equal("", erased.SerialNumber);
            Assert.Equal("", erased.ManufacturingId);
            Assert.Null(erased.Licensing);
            Assert.Equal(SecureStorageField.Uninitialized, erased.Initialized);
            // Fully erased fields are uninitialized but not invalid.
            Assert.True(erased.IsValid);
        }

        [Fact]
        public void ValuesLongerThanTheirLatch_AreWrittenTruncated()
        {
            Hardware.Build(Hardware.Latches(0));
            byte[] licensing = Enumerable.Range(0, 1100).Select(i => (byte)i).ToArray();
            PciSecureStorageModule module = new PciSecureStorageModule(0, 3, 0);

            // Both values overflow their latches: 64 characters of serial number in a 64-byte
            // latch, and 1100 bytes of licensing in a 1024-byte latch. That gives two truncation
            // errors.
            BehindTheCheck.Write(module, new string('S', 64), "", "", licensing, null);

            Assert.Equal(2, module.ErrorList.Count(error => error.Contains("write truncated")));
            // The assertion fixes the licensing data that fits a 1024-byte latch at 1016 bytes.
            Assert.Equal(licensing.Take(1016), new PciSecureStorageModule(0, 3, 0).Licensing);
        }

        [Fact]
        public void StoredLengthsOutsideTheLatch_AreReadErrors()
        {
            Hardware.Build(Hardware.Latches(0));
            // This first module writes a valid module ID, so the only faults are the lengths
            // planted next.
            new PciSecureStorageModule(0, 3, 0);
            // A stored length of 2 in the first four bytes is one the serial number read rejects,
            // leaving it empty.
            Hardware.Write("DIF SS_EEPROM_SERIALNO_0", new byte[] { 2, 0, 0, 0 });
            // 0xD0, 0x07 little-endian is 2000, more than the 1024-byte latch. The read is cut to
            // 1020 bytes, which is 1024 less the four length bytes.
            Hardware.Write("DIF SS_EEPROM_LICENSES_0", new byte[] { 0xD0, 0x07, 0, 0 });

            PciSecureStorageModule module = new PciSecureStorageModule(0, 3, 0);

            Assert.False(module.IsValid);
            Assert.Equal("", module.SerialNumber);
            Assert.Equal(1020, module.Licensing.Length);
            Assert.Equal(new[] { "Error in SecureStorage, Module 0: Read error, invalid stored length; read failure",
                "Error in SecureStorage, Module 0: Read error, field size too small; read truncated" }, module.ErrorList);
        }

        [Fact]
        public void MissingLatch_IsAHardwareError()
        {
            // Leaving out HWSTATS makes GetEepromLatch return IndexOf's -1 plus one, which is
            // IntPtr.Zero.
            Hardware.Build(Hardware.Latches(0, "", "HWSTATS"));

            PciSecureStorageModule module = new PciSecureStorageModule(0, 3, 0);

            Assert.False(module.IsValid);
            Assert.Equal(new[] { "Error in SecureStorage, Module 0: Hardware error, hardware control not available." }, module.ErrorList);
        }

        [Fact]
        public void CorruptModuleId_IsAChecksumErrorAndGetsANewKey()
        {
            // Four arbitrary bytes at the start of the ID latch fail the checksum. The module
            // reports this, writes a new ID, and stays valid.
            Hardware.Build(Hardware.Latches(0, Convert.ToBase64String(new byte[] { 1, 2, 3, 4 })));

            PciSecureStorageModule module = new PciSecureStorageModule(0, 3, 0);

            Assert.StartsWith("Error in SecureStorage, Module 0: Read error, checksum failure for Module ID.", Assert.Single(module.ErrorList));
            Assert.True(module.IsValid);
            Assert.Empty(new PciSecureStorageModule(0, 3, 0).ErrorList);
        }

        [Fact]
        public void ManagedEepromLatch_BindsByNameAndMovesBytes()
        {
            Hardware.Build(Hardware.Latches(0));
            ManagedEepromLatch latch = new ManagedEepromLatch();

            // Binding a name the stub does not know throws a plain Exception.
            Assert.Throws<Exception>(() => latch.Bind("DIF SS_EEPROM_UNKNOWN_0"));

            latch.Bind("DIF SS_EEPROM_SERIALNO_0");
            latch.Set(3, new byte[] { 7, 8, 9 }, 10);
            byte[] read = new byte[4];
            // Reading from offset 9 takes one untouched 0xFF byte, then the three bytes written at
            // offset 10.
            latch.Get(4, read, 9);

            Assert.True(latch.Bound);
            Assert.Equal(new byte[] { 0xFF, 7, 8, 9 }, read);
        }
    }
}
