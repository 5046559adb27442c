/*
 * Checks how SecureStorage loads from the shared simulated master file and reports a missing
 * master file. It also checks how GlobalMutex handles an abandoned lock and a lock timeout. The
 * mutex tests hold or abandon the lock on a second thread. The timeout test shortens
 * m_MutexTimeout through reflection and restores it, and the mutex's error list, in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;
using Agilent.Sa.Module.Security;
using Xunit;

namespace Security.Tests
{
    public class SecureStorageTests
    {
        [Fact]
        public void Instance_LoadsTheSimulatedModulesThatTheMasterFileNames()
        {
            SecureStorage storage = Storage.Instance;

            Assert.Equal(new[] { "Module0", "Module1" }, storage.Modules.Select(module => module.ConfigName));
            Assert.Equal("SN-0", storage.Modules[0].SerialNumber);
            Assert.Equal(SecureStorageField.SerialNumber, storage.Modules[0].Initialized);

            XmlDocument created = new XmlDocument();
            created.Load(Path.Combine(Storage.Folder, "module1.xml"));
            // module1.xml did not exist, so loading created it with a checksummed module ID.
            Assert.True(Encryption.VerifyChecksum(Convert.FromBase64String(created.DocumentElement["ModuleId"].InnerText)));
        }

        [Fact]
        public void MissingMasterFile_IsReported()
        {
            SimulatedModuleContainer container = new SimulatedModuleContainer(Path.Combine(TestFolder.Create(), "missing.xml"));

            Assert.Empty(container);
            Assert.Equal(new[] { "Error in SecureStorage: Simulation master file not found" }, container.ErrorList);
        }

        [Fact]
        public void AbandonedMutex_IsReportedInTheModulesErrorList()
        {
            ISecureStorageModule module = Storage.Instance.Modules[0];
            // The thread ends still holding the lock, which abandons it. The next lock, taken by
            // reading SerialNumber, meets AbandonedMutexException.
            Thread abandoning = new Thread(() => SecureStorageModule.GlobalMutex.Lock());
            abandoning.Start();
            abandoning.Join();

            Assert.Equal("SN-0", module.SerialNumber);

            Assert.Contains(((SecureStorageModule)module).ErrorList, error => error.Contains("Caught AbandonedMutexException, continuing as if OK"));
            Assert.Contains(Storage.Instance.ErrorList, error => error.Contains("Caught AbandonedMutexException, continuing as if OK"));
            // The abandonment is logged in the module's and the storage's error lists, not in
            // GlobalMutex's own list.
            Assert.Empty(SecureStorageModule.GlobalMutex.ErrorList);
        }

        [Fact]
        public void ALockThatTimesOut_LeavesTheHolderAbleToRelease()
        {
            FieldInfo timeout = typeof(SecureStorageModule.GlobalMutex).GetField("m_MutexTimeout", BindingFlags.NonPublic | BindingFlags.Static);
            object previousTimeout = timeout.GetValue(null);
            ManualResetEvent held = new ManualResetEvent(false), timedOut = new ManualResetEvent(false), released = new ManualResetEvent(false), done = new ManualResetEvent(false);
            Thread holder = new Thread(() =>
            {
                SecureStorageModule.GlobalMutex.Lock();
                held.Set();
                timedOut.WaitOne();
                SecureStorageModule.GlobalMutex.Unlock();
                released.Set();
                done.WaitOne();
            });
            try
            {
                // The timeout is shortened so the blocked Lock below fails quickly.
                timeout.SetValue(null, 100);
                holder.Start();
                held.WaitOne();
                Assert.Throws<TimeoutException>(() => SecureStorageModule.GlobalMutex.Lock());
                timedOut.Set();
                // After the holder releases, this thread must be able to lock and unlock normally.
                released.WaitOne();

                SecureStorageModule.GlobalMutex.Lock();
                SecureStorageModule.GlobalMutex.Unlock();
                // The test expects exactly one logged timeout, with this fixed text.
                Assert.Equal(new[] { "Error in GlobalMutex: Lock timeout after 10 seconds." }, SecureStorageModule.GlobalMutex.ErrorList);
            }
            finally
            {
                timeout.SetValue(null, previousTimeout);
                // Setting done lets the holder thread finish so Join returns.
                done.Set();
                holder.Join();
                SecureStorageModule.GlobalMutex.ClearErrors();
            }
        }
    }
}
