using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Agilent.Sa.SystemBase;

namespace Agilent.Sa.Module.Security
{
    #region Secure storage module

    /// <summary>
    /// class SecureStorageModule
    /// </summary>
    internal abstract class SecureStorageModule : ISecureStorageModule
    {
        #region Public properties

        public string SerialNumber
        {
            get
            {
                // Each getter copies the field under the system-wide lock so a write in another
                // process is not seen half done; Lock throws TimeoutException after 10 s.
                GlobalMutex.Lock();
                string result = m_SerialNumber;
                GlobalMutex.Unlock();
                m_ErrorList.AddRange(GlobalMutex.ErrorList);
                GlobalMutex.ClearErrors();
                return result;
            }
        }

        public string ModelNumber
        {
            get
            {
                GlobalMutex.Lock();
                string result = m_ModelNumber;
                GlobalMutex.Unlock();
                // Mutex errors live in one static list shared by every module; copying then
                // clearing hands them to whichever module called last.
                m_ErrorList.AddRange(GlobalMutex.ErrorList);
                GlobalMutex.ClearErrors();
                return result;
            }
        }

        public string ManufacturingId
        {
            get
            {
                GlobalMutex.Lock();
                string result = m_ManufacturingId;
                GlobalMutex.Unlock();
                m_ErrorList.AddRange(GlobalMutex.ErrorList);
                GlobalMutex.ClearErrors();
                return result;
            }
        }

        public virtual int BusNumber
        {
           get { return m_BusNumber; }
        }

        public virtual int DeviceNumber
        {
            get { return m_DeviceNumber; }
        }

        /// <summary>
        /// Sets the serial number, model number, and manufacturing ID of this module as a unit.
        /// </summary>
        /// <param name="serialNumber"></param>
        /// <param name="modelNumber"></param>
        /// <param name="manufacturingId"></param>
        /// <returns></returns>
        public bool SetInformation(string serialNumber, string modelNumber, string manufacturingId, uint authCode)
        {
            // Returns true when at least one field was written or erased, even if that hardware
            // write set IsValid to false.
            bool result = false;
            SecureStorageField toWrite = SecureStorageField.Uninitialized;
            SecureStorageField toErase = SecureStorageField.Uninitialized;

            GlobalMutex.Lock();
            try
            {
                // Both codes are checked against this module's ConfigName ("Module<n>"), so a code is
                // bound to one module.
                bool rewrite = AuthenticationService.Instance.ValidateAuthorizationCode(ConfigName, authCode, "RewriteUse");
                bool general = AuthenticationService.Instance.ValidateAuthorizationCode(ConfigName, authCode, "GeneralUse");

                // Serial number and model number only get written once in a module's lifetime
                if (rewrite || (general && (string.IsNullOrEmpty(m_SerialNumber) && string.IsNullOrEmpty(m_ModelNumber))))
                {
                    // The in-memory values change before the hardware write, so a failed write leaves
                    // them out of step with storage.
                    m_SerialNumber = serialNumber;
                    m_ModelNumber = modelNumber;

                    // Mark these for updating since they are not empty
                    if (serialNumber != string.Empty)
                    {
                        toWrite = SecureStorageField.SerialNumber;
                    }
                    else
                    {
                        toErase = SecureStorageField.SerialNumber;
                    }

                    if (modelNumber != string.Empty)
                    {
                        toWrite |= SecureStorageField.ModelNumber;
                    }
                    else
                    {
                        toErase |= SecureStorageField.ModelNumber;
                    }
                }

                // Manufacturing ID may be written many times during the module's lifetime (the owner can have a new owner ID)
                if (rewrite || general)
                {
                    m_ManufacturingId = manufacturingId;

                    // Mark this for updating since it is not empty
                    if (manufacturingId != string.Empty)
                    {
                        toWrite |= SecureStorageField.ManufacturingId;
                    }
                    else
                    {
                        toErase |= SecureStorageField.ManufacturingId;
                    }
                }

                // Write out anything new to the device
                if (toWrite != SecureStorageField.Uninitialized)
                {
                    CommitData(toWrite);
                    result = true;
                }

                // Erase anything new from the device
                if (toErase != SecureStorageField.Uninitialized)
                {
                    EraseData(toErase);
                    result = true;
                }
            }
            finally
            {
                GlobalMutex.Unlock();
            }
            m_ErrorList.AddRange(GlobalMutex.ErrorList);
            GlobalMutex.ClearErrors();
            return result;
        }

        public byte[] Licensing
        {
            get 
            {
                GlobalMutex.Lock();
                // The stored array itself is returned, not a copy, so a caller that changes it
                // changes the cached value.
                byte[] result = m_Licensing; 
                GlobalMutex.Unlock();
                m_ErrorList.AddRange(GlobalMutex.ErrorList);
                GlobalMutex.ClearErrors();
                return result;
            }
        }

        public byte[] HardwareStatistics
        {
            get 
            {
                GlobalMutex.Lock();
                byte[] result = m_HardwareStatistics;
                GlobalMutex.Unlock();
                m_ErrorList.AddRange(GlobalMutex.ErrorList);
                GlobalMutex.ClearErrors();
                return result;
            }
        }

        /// <summary>
        /// Null and a zero-length array both erase the field; any other array is written at its own
        /// length plus its 4-byte length header, rounded up.
        /// </summary>
        public bool SetLicensing(byte[] value, uint authCode)
        {
            bool result = false;
            GlobalMutex.Lock();
            try
            {
                bool rewrite = AuthenticationService.Instance.ValidateAuthorizationCode(ConfigName, authCode, "RewriteUse");
                bool general = AuthenticationService.Instance.ValidateAuthorizationCode(ConfigName, authCode, "GeneralUse");

                if (rewrite || general)
                {
                    // The caller's array is kept by reference and not copied.
                    m_Licensing = value;

                    // If the byte array is null or has no length
                    if (m_Licensing != null && m_Licensing.Length > 0)
                    {
                        CommitData(SecureStorageField.Licensing);
                    }
                    else
                    {
                        EraseData(SecureStorageField.Licensing);
                    }

                    // True means authorised and attempted; check IsValid for whether the hardware
                    // write went through.
                    result = true;
                }
            }
            finally
            {
                GlobalMutex.Unlock();
            }
            m_ErrorList.AddRange(GlobalMutex.ErrorList);
            GlobalMutex.ClearErrors();
            return result;
        }

        /// <summary>
        /// Same rules as SetLicensing: null or empty erases, anything else is written.
        /// </summary>
        public bool SetHardwareStatistics(byte[] value, uint authCode)
        {
            bool result = false;
            GlobalMutex.Lock();
            try
            {
                bool rewrite = AuthenticationService.Instance.ValidateAuthorizationCode(ConfigName, authCode, "RewriteUse");
                bool general = AuthenticationService.Instance.ValidateAuthorizationCode(ConfigName, authCode, "GeneralUse");

                if (rewrite || general)
                {
                    m_HardwareStatistics = value;
                
                    // If the byte array is null or has no length
                    if (m_HardwareStatistics != null && m_HardwareStatistics.Length > 0)
                    {
                        CommitData(SecureStorageField.HardwareStatistics);
                    }
                    else
                    {
                        EraseData(SecureStorageField.HardwareStatistics);
                    }

                    result = true;
                }
            }
            finally
            {
                GlobalMutex.Unlock();
            }
            m_ErrorList.AddRange(GlobalMutex.ErrorList);
            GlobalMutex.ClearErrors();
            return result;
        }

        /// <summary>
        /// Gets a challenge code from the AuthenticationService for a change to this module.
        /// </summary>
        public uint ChallengeCode
        {
            get
            {
                // Not locked: the challenge comes from the authentication service keyed by
                // ConfigName and reads no module field.
                return AuthenticationService.Instance.GenerateChallengeCode(ConfigName);
            }
        }

        public string ConfigName
        {
            // Depends only on the enumeration index, so two containers that number modules alike
            // share config names.
            get { return "Module" + m_EnumerationValue.ToString(); }
        }

        /// <summary>
        /// Gets a list of error messages. These are set inside SecureStorageModule.
        /// </summary>
        public List<string> ErrorList
        {
            get { return m_ErrorList; }
        }

        /// <summary>
        /// IsValid becomes false if there was a detected problem like bad hardware state or invalid data.
        /// Invalid data is usually detected by GetError() functions, and corrected with SetX() functions.
        /// </summary>
        public bool IsValid
        { get; protected set; }

        /// <summary>
        /// Bit mask of fields known to hold data on the storage; Uninitialized is the empty mask.
        /// </summary>
        public SecureStorageField Initialized
        { get; protected set; }
        #endregion

        #region Object fields and constructor

        protected string m_SerialNumber = string.Empty;
        protected string m_ModelNumber = string.Empty;
        protected string m_ManufacturingId = string.Empty;
        protected byte[] m_Licensing;
        protected byte[] m_HardwareStatistics;

        /// <summary>
        /// -1 stays in place for modules that are not built from a PCI enumeration.
        /// </summary>
        protected int m_BusNumber = -1;
        protected int m_DeviceNumber = -1;

        protected byte[] m_ModuleId;
        private int m_EnumerationValue;
        protected List<string> m_ErrorList = new List<string>();

        /// <summary>
        /// enumeration must match the index used in latch names and ConfigName.
        /// </summary>
        public SecureStorageModule(int enumeration)
        {
            m_EnumerationValue = enumeration;
        }
        #endregion

        #region Secure storage functionality

        /// <summary>
        /// Erases all secure storage fields, setting the module back to a factory state.
        /// This requires authorization.
        /// </summary>
        public abstract void Erase(uint authCode);

        /// <summary>
        /// Hardware specific erase method.
        /// </summary>
        /// <param name="whatToErase"></param>
        protected abstract void EraseData(SecureStorageField whatToErase);

        /// <summary>
        /// Hardware specific commit method.
        /// </summary>
        /// <param name="whatToUpdate"></param>
        protected abstract void CommitData(SecureStorageField whatToUpdate);

        /// <summary>
        /// Line shared by Serial number and Model number reads
        /// </summary>
        /// <param name="bytes"></param>
        protected string GetDecryptedString(byte[] bytes, byte[] key)
        {
            // On a decrypt failure the result is an empty string, which callers read the same as
            // an unset field.
            string result = string.Empty;

            try
            {
                result = Encryption.DecryptString(bytes, key);
            }
            // Encryption.DecryptString() excepts throw System.Exception
            catch (Exception)
            {
                LogError("Read error, not able to decrypt corrupted data.");
                IsValid = false;
            }
            return result;
        }

        /// <summary>
        /// Protected method to insert messages about hardware into the error container.
        /// </summary>
        /// <param name="error"></param>
        protected void LogError(string error)
        {
            string prefix = "Error in SecureStorage, Module " + m_EnumerationValue.ToString() + ": ";
            m_ErrorList.Add(prefix + error);
        }

        #endregion
        #region Global Mutex wrapper

        /// <summary>
        /// static class GlobalMutex
        /// </summary>
        internal static class GlobalMutex
        {
            /// <summary>
            /// The "Global\\" prefix makes the mutex visible across all sessions, so every process
            /// on the machine shares this one lock.
            /// </summary>
            static string m_MutexName = "Global\\SecureStorage";
            static Mutex m_Mutex;
            /// <summary>
            /// Lock waits at most this long; the timeout message in Lock says 10 seconds as literal
            /// text and must be edited along with it.
            /// </summary>
            static int m_MutexTimeout = 10000; // milliseconds

            /// <summary>
            /// One flag per thread, as the mutex itself is held by a thread.
            /// </summary>
            [ThreadStatic]
            public static bool GotMutex;
            public static bool IsValid;
            static List<string> m_ErrorList = new List<string>();

            public static List<string> ErrorList
            {
                get { return m_ErrorList; }
            }

            public static void ClearErrors()
            {
                m_ErrorList.Clear();
            }

            // This is to suppress (not really fix) the problem of locking a mutex, which may already be
            // locked by the same process/thread within which we execute.
            static GlobalMutex()
            {
                bool createNew = false;

                if (m_Mutex == null)
                {
                    // Attempt to open the mutex we uses.  Upon the first use it will not be 
                    // open, and we'll create it once with explicit permissions.
                    try
                    {
                        m_Mutex = Mutex.OpenExisting(m_MutexName);
                        createNew = false;
                        IsValid = true;
                    }
                    // This is the accepted exception for "does not exist" - it appears
                    // that the .NET Framework will catch OS-level "access denied" exceptions
                    // and rethrow as the following for performance reasons (see Mutex docs).
                    catch (WaitHandleCannotBeOpenedException)
                    {
                        createNew = true;
                    }
                    // This is the accepted exception for "exists, but this user has no access."
                    // No-one wants this, but we'll catch the exception and recover "gracefully"
                    // now that we've determined the Mutex will never work.
                    catch (UnauthorizedAccessException)
                    {
                        // m_Mutex stays null on this path, so the block below tries to create it;
                        // with the name already taken, that constructor will open the existing one
                        // or throw.
                        IsValid = false;
                        createNew = false;
                    }

                    if (createNew || (m_Mutex == null))
                    {
                        MutexSecurity mutexSecurity = new MutexSecurity();
                        // The world SID with full control lets processes running under other
                        // accounts open the same mutex.
                        MutexAccessRule accessRule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
                        mutexSecurity.AddAccessRule(accessRule);
                        // createNew is reused as the out flag of the constructor and is not read
                        // afterwards.
                        m_Mutex = new Mutex(false, m_MutexName, out createNew, mutexSecurity);
                    }
                }
            }

            /// <summary>
            /// Throws TimeoutException carrying the last logged message whenever the mutex was not
            /// obtained, including when WaitOne threw.
            /// </summary>
            public static void Lock()
            {
                try
                {
                    GotMutex = m_Mutex.WaitOne(m_MutexTimeout, false);
                }
                // Another exception explicitly called out at http://msdn.microsoft.com/en-us/library/system.threading.mutex.waitone.aspx
                // states that these exceptions are guaranteed to leave the named mutex in a consistent state if the process doesn't terminate.
                catch (AbandonedMutexException ame)
                {
                    LogError(string.Format("Caught {0}, continuing as if OK:\n\tMsg: {1}", ame.GetType().Name, ame.Message));
                    // An abandoned mutex is still acquired by this wait, so GotMutex must be true
                    // for Unlock to release it.
                    GotMutex = true;
                }
                // Boundary case: somehow hardware becomes unavailable/is uninitialized during run
                catch (Exception ex)
                {
                    GotMutex = false;
                    IsValid = false;
                    LogError("Lock exception, '" + ex + "'");
                }
                finally
                {
                    if (!GotMutex)
                        LogError("Lock timeout after 10 seconds.");
                }

                // Throwing here means no Unlock follows, which is right since nothing is held.
                if (!GotMutex)
                    throw new TimeoutException(m_ErrorList.Last());
            }

            public static void Unlock()
            {
                // Errors are logged instead of thrown so callers can always reach Unlock; a
                // release failure leaves GotMutex false so the next Lock starts fresh.
                if (m_Mutex != null)
                {
                    if (GotMutex)
                    {
                        try
                        {
                            m_Mutex.ReleaseMutex();
                            GotMutex = false;
                        }
                        catch (Exception ex)
                        {
                            GotMutex = false;
                            IsValid = false;
                            LogError("Unlock exception, '" + ex + "'");
                        }
                    }
                    else
                        LogError("Unlock exception, the Mutex is not locked.");
                }
                else
                    LogError("Unlock exception, Mutex object is undefined, aborting.");
            }

            private static void LogError(string error)
            {
                string prefix = "Error in GlobalMutex: ";
                m_ErrorList.Add(prefix + error);
            }
        }

        #endregion
    }
    #endregion
}
