/*
 * Shared fixtures for the tests: fresh temporary folders, one lazily built simulated
 * SecureStorage, and reflection access to a module's private fields and its commit and erase
 * methods. It also writes hardware description files for the stub HardwareManagerProxy and reads
 * or writes its latches by name.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Agilent.Sa.Module.Security;
using HardwareProxy;
using Xunit;

// The library keeps its storage, keys, mutex and hardware in statics, and the hardware tests move
// the current folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    internal static class TestFolder
    {
        internal static string Create()
        {
            // A new GUID per call gives every test its own folder. The folders are never deleted.
            string folder = Path.Combine(Path.GetTempPath(), "SecurityTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    /// <summary>
    /// The one SecureStorage of the test run: simulated, from a master file naming module0.xml,
    /// written here with a serial number, and module1.xml, which is missing.
    /// </summary>
    internal static class Storage
    {
        internal static string Folder;

        /// <summary>
        /// The setup runs only once, on the first read of Instance. The files are written before
        /// Simulated and SimulationFilename are set, and those are set before
        /// SecureStorage.Instance is read, as Program does.
        /// </summary>
        static readonly Lazy<SecureStorage> m_Instance = new Lazy<SecureStorage>(() =>
        {
            Folder = TestFolder.Create();
            File.WriteAllText(Path.Combine(Folder, "master.xml"),
                "<ArrayOfSecureStorageModule><SecureStorageModuleFile>module0.xml</SecureStorageModuleFile>" +
                "<SecureStorageModuleFile>module1.xml</SecureStorageModuleFile></ArrayOfSecureStorageModule>");
            // Only the serial number is non-blank, so module0 comes back with Initialized equal to
            // SerialNumber alone.
            BehindTheCheck.Write(new SimulatedSecureStorageModule(0, Path.Combine(Folder, "module0.xml")), "SN-0", "", "", null, null);

            SecureStorage.Simulated = true;
            SecureStorage.SimulationFilename = Path.Combine(Folder, "master.xml");
            return SecureStorage.Instance;
        });

        internal static SecureStorage Instance { get { return m_Instance.Value; } }
    }

    /// <summary>
    /// Reaches a module's writes past the authorization check, as SetInformation, SetLicensing,
    /// SetHardwareStatistics and Erase do once a code is accepted.
    /// </summary>
    internal static class BehindTheCheck
    {
        const BindingFlags Flags = BindingFlags.NonPublic | BindingFlags.Instance;
        internal const SecureStorageField AllFields = SecureStorageField.SerialNumber | SecureStorageField.ModelNumber |
            SecureStorageField.ManufacturingId | SecureStorageField.Licensing | SecureStorageField.HardwareStatistics;

        internal static void Write(SecureStorageModule module, string serialNumber, string modelNumber, string manufacturingId, byte[] licensing, byte[] statistics)
        {
            // The fields are set first, then CommitData writes every field, blanks included. Blank
            // fields then read back as uninitialized.
            SetFields(module, serialNumber, modelNumber, manufacturingId, licensing, statistics);
            Call(module, "CommitData", AllFields);
        }

        internal static void Erase(SecureStorageModule module)
        {
            SetFields(module, "", "", "", null, null);
            Call(module, "EraseData", AllFields);
        }

        static void SetFields(SecureStorageModule module, string serialNumber, string modelNumber, string manufacturingId, byte[] licensing, byte[] statistics)
        {
            Set(module, "m_SerialNumber", serialNumber);
            Set(module, "m_ModelNumber", modelNumber);
            Set(module, "m_ManufacturingId", manufacturingId);
            Set(module, "m_Licensing", licensing);
            Set(module, "m_HardwareStatistics", statistics);
        }

        internal static object Call(SecureStorageModule module, string method, params object[] args)
        {
            // The method is found by name among non-public instance methods. Its return value is
            // passed back as an object.
            return typeof(SecureStorageModule).GetMethod(method, Flags).Invoke(module, args);
        }

        static void Set(SecureStorageModule module, string field, object value)
        {
            typeof(SecureStorageModule).GetField(field, Flags).SetValue(module, value);
        }
    }

    internal static class Hardware
    {
        /// <summary>
        /// This order is the order the latches appear in the generated file.
        /// </summary>
        static readonly string[] m_LatchNames = { "MODULEID", "SERIALNO", "MODELNO", "MFGNO", "LICENSES", "HWSTATS" };

        /// <summary>
        /// The six latches of module n, but those left out; the ModuleId latch starts with moduleId.
        /// </summary>
        internal static string Latches(int n, string moduleId = "", params string[] leftOut)
        {
            // For example, Latches(0) yields DIF SS_EEPROM_MODULEID_0 through DIF
            // SS_EEPROM_HWSTATS_0. The moduleId text goes inside the MODULEID element as base64 of
            // its first bytes.
            return string.Concat(m_LatchNames.Where(name => !leftOut.Contains(name)).Select(name => string.Format(
                "<EepromLatch Name=\"DIF SS_EEPROM_{0}_{1}\" NumberOfBytes=\"{2}\">{3}</EepromLatch>",
                name, n, name == "LICENSES" || name == "HWSTATS" ? 1024 : 64, name == "MODULEID" ? moduleId : "")));
        }

        internal static string WriteFile(string folder, string body)
        {
            string filename = Path.Combine(folder, "deviceSecureStorage.xml");
            File.WriteAllText(filename, "<Hardware>" + body + "</Hardware>");
            return filename;
        }

        internal static void Build(string body)
        {
            // Each build writes its file in a fresh folder. The stub ignores the remaining
            // arguments.
            HardwareManagerProxy.Build(WriteFile(TestFolder.Create(), body), new string[0], false, 0);
        }

        internal static byte[] Read(string latchName)
        {
            ManagedEepromLatch latch = new ManagedEepromLatch(latchName);
            latch.Bind();
            // The buffer is sized from the latch, so the whole latch is read.
            byte[] bytes = new byte[latch.NumberOfBytes];
            latch.Get(bytes.Length, bytes);
            return bytes;
        }

        internal static void Write(string latchName, byte[] bytes)
        {
            ManagedEepromLatch latch = new ManagedEepromLatch(latchName);
            latch.Bind();
            latch.Set(bytes.Length, bytes);
        }
    }
}
