using System;
using System.Linq;
using Agilent.Sa.SystemBase;

namespace Agilent.Sa.Module.Security
{
    #region PCI secure storage module
    /// <summary>
    /// class PciSecureStorageModule
    /// </summary>
    internal class PciSecureStorageModule : SecureStorageModule
    {
        #region Object fields and constructor

        private ManagedEepromLatch m_ModuleIdLatch;
        private ManagedEepromLatch m_SerialNumberLatch;
        private ManagedEepromLatch m_ModelNumberLatch;
        private ManagedEepromLatch m_ManufacturingIdLatch;
        private ManagedEepromLatch m_LicensingLatch;
        private ManagedEepromLatch m_HardwareStatisticsLatch;

        // Note: these sizes only restrict the size of reads and writes to specific locations;
        // the underlying register can still be read/written as a whole.
        static int mc_MinReadSize = 32;
        /// <summary>
        /// Mask for rounding read sizes up to 32 bytes: (n + 31) &amp; ~31 turns 37 into 64.
        /// </summary>
        static int mc_MinReadMask = mc_MinReadSize - 1;

        /// <summary>
        /// Write sizes round up to 128 bytes: (n + 127) &amp; ~127 turns 130 into 256.
        /// </summary>
        static int mc_MinWriteMask = 128 - 1;

        internal PciSecureStorageModule(int enumeration, int busNumber, int deviceNumber)
            : base(enumeration)
        {
            m_BusNumber = busNumber;
            m_DeviceNumber = deviceNumber;
            // Set before binding; any latch failure below turns it false and stops construction
            // with every field left empty.
            IsValid = true;

            // Initialization may fail if there is a different process that currently has the Mutex locked; SystemBase
            // attempts to lock it indefinitely when it constructs this object.
            if (HardwareProxy.HardwareManagerProxy.HardwareBuilt())
            {
                try
                {
                    // Latch names end in the module index, so modules must be numbered the same
                    // way as the hardware enumeration.
                    m_ModuleIdLatch = new ManagedEepromLatch("DIF SS_EEPROM_MODULEID_" + enumeration.ToString());
                    m_ModuleIdLatch.Bind();
                    m_SerialNumberLatch = new ManagedEepromLatch("DIF SS_EEPROM_SERIALNO_" + enumeration.ToString());
                    m_SerialNumberLatch.Bind();
                    m_ModelNumberLatch = new ManagedEepromLatch("DIF SS_EEPROM_MODELNO_" + enumeration.ToString());
                    m_ModelNumberLatch.Bind();
                    m_ManufacturingIdLatch = new ManagedEepromLatch("DIF SS_EEPROM_MFGNO_" + enumeration.ToString());
                    m_ManufacturingIdLatch.Bind();
                    
                    m_LicensingLatch = new ManagedEepromLatch("DIF SS_EEPROM_LICENSES_" + enumeration.ToString());
                    m_LicensingLatch.Bind();
                    m_HardwareStatisticsLatch = new ManagedEepromLatch("DIF SS_EEPROM_HWSTATS_" + enumeration.ToString());
                    m_HardwareStatisticsLatch.Bind();
                }
                // Boundary case: somehow hardware becomes unavailable/is uninitialized during construction
                catch (Exception)
                {
                    LogError("Hardware error, hardware control not available.");
                    IsValid = false;
                    return;
                }
            }
            else
            {
                LogError("Hardware error, hardware control not available.");
                IsValid = false;
                return;
            }

            // The module ID latch holds the key that decrypts every string field, so it is read
            // first and the other fields only after a good key.
            int bytesAllocated = 0;
            byte[] data = null;

            Initialized = SecureStorageField.Uninitialized;

            // Try to read the module ID, which may or may not be initialized properly, so check the data's content.
            if (m_ModuleIdLatch != null && m_ModuleIdLatch.Bound)
            {
                bytesAllocated = m_ModuleIdLatch.NumberOfBytes;
                data = new byte[bytesAllocated];
                m_ModuleIdLatch.Get(bytesAllocated, data);

                // All bytes 0xFF counts as blank storage, not as data.
                if (DataValid(data))
                {
                    // Take only the crypto key, disregard the CRC added by Encryption.EmbedChecksum();
                    Array.Resize(ref data, Encryption.KeySize + Encryption.ChecksumSize);
                    
                    // Did we get back our original data by revalidating the CRC and length?
                    if (Encryption.VerifyChecksum(data))
                    {
                        // That was the ModuleId without the CRC
                        m_ModuleId = new byte[data.Length - Encryption.ChecksumSize];
                        Array.Copy(data, m_ModuleId, m_ModuleId.Length);
                    }
                    else
                    {
                        string hexChecksum = string.Empty;
                        for (int crcByteOffset = 0; crcByteOffset < Encryption.ChecksumSize; crcByteOffset++)
                        {
                            // Logs the checksum bytes as hex to tell a corrupt ID from a blank
                            // one.
                            hexChecksum += data[crcByteOffset + data.Length - Encryption.ChecksumSize].ToString("X2");
                        }

                        // Data is invalid - we need to start over with a new ModuleId
                        // This error states the CRC byte(s) that were carried in the table are malformed (or likely the table is totally empty).
                        LogError("Read error, checksum failure for Module ID. [" + hexChecksum + "]");
                        // A new key leaves data encrypted under the old key unreadable, so the
                        // return below skips reading the other fields and leaves them empty.
                        m_ModuleId = Encryption.GenerateKey();
                        // IsValid here only reflects the latch write.
                        IsValid = WriteCryptoKeyToEeprom(m_ModuleIdLatch, Encryption.EmbedChecksum(m_ModuleId));

                        return; //< Nothing else matters - we must do write the encryption key and CRC, or error out.
                    }
                }
                else // all data we got from EEPROM is empty
                {
                    // Data is invalid - we need to start over with a new ModuleId
                    m_ModuleId = Encryption.GenerateKey();
                    IsValid = WriteCryptoKeyToEeprom(m_ModuleIdLatch, Encryption.EmbedChecksum(m_ModuleId));
                    return;
                }
            }
            else
            {
                LogError("Hardware error, Module ID latch not valid.");
                IsValid = false;
                return;
            }

            bool result = false;

            // Try getting the serial number
            result = ReadArrayFromEeprom(m_SerialNumberLatch, out data);

            if (result)
            {
                if (data != null)
                {
                    // A decrypt failure gives empty and leaves the bit clear; a read that found
                    // blank storage also leaves the field empty.
                    if ((m_SerialNumber = GetDecryptedString(data, m_ModuleId)) != string.Empty)
                    {
                        Initialized |= SecureStorageField.SerialNumber;
                    }
                }
                else
                {
                    m_SerialNumber = string.Empty;
                }
            }
            else
            {
                // A failed read marks the module invalid but does not stop the remaining fields
                // from being read.
                IsValid = false;
            }

            // Try getting the model number
            result = ReadArrayFromEeprom(m_ModelNumberLatch, out data);

            if (result)
            {
                if (data != null)
                {
                    if ((m_ModelNumber = GetDecryptedString(data, m_ModuleId)) != string.Empty)
                    {
                        Initialized |= SecureStorageField.ModelNumber;
                    }
                }
                else
                {
                    m_ModelNumber = string.Empty;
                }
            }
            else
            {
                IsValid = false;
            }

            // Try getting the manufacturing ID
            result = ReadArrayFromEeprom(m_ManufacturingIdLatch, out data);

            if (result)
            {
                if (data != null)
                {
                    if ((m_ManufacturingId = GetDecryptedString(data, m_ModuleId)) != string.Empty)
                    {
                        Initialized |= SecureStorageField.ManufacturingId;
                    }
                }
                else
                {
                    m_ManufacturingId = string.Empty;
                }
            }
            else
            {
                IsValid = false;
            }

            // Try getting the licensing
            if ((result = ReadArrayFromEeprom(m_LicensingLatch, out m_Licensing)) == true)
            {
                if (m_Licensing != null)
                {
                    Initialized |= SecureStorageField.Licensing;
                }
            }
            else
            {
                IsValid = false;
            }

            // Try getting the hardware statistics
            if ((result = ReadArrayFromEeprom(m_HardwareStatisticsLatch, out m_HardwareStatistics)) == true)
            {
                if (m_HardwareStatistics != null)
                {
                    Initialized |= SecureStorageField.HardwareStatistics;
                }
            }
            else
            {
                IsValid = false;
            }
        }
        #endregion
        #region Secure storage methods

        /// <summary>
        /// Erase all secure storage.
        /// SystemBase goes to factory security (ownerId 0) automatically on RebootDsp.
        /// </summary>
        public override void Erase(uint authCode)
        {
            // Only a rewrite code may erase everything; a general code does nothing here and no
            // error is logged.
            bool rewrite = AuthenticationService.Instance.ValidateAuthorizationCode(ConfigName, authCode, "RewriteUse");

            if (rewrite)
            {
                m_SerialNumber = string.Empty;
                m_ModelNumber = string.Empty;
                m_ManufacturingId = string.Empty;
                m_Licensing = null;
                m_HardwareStatistics = null;
                // IsValid is reset to true before erasing so a module marked invalid can be
                // brought back; a failed clear sets it false again.
                IsValid = true;
                // Erase takes no lock itself, unlike the setters.
                EraseData(SecureStorageField.SerialNumber | SecureStorageField.ModelNumber | SecureStorageField.ManufacturingId | 
                    SecureStorageField.Licensing | SecureStorageField.HardwareStatistics);
                Initialized = SecureStorageField.Uninitialized;
            }
        }
        #endregion
        #region Private methods

        /// <summary>
        /// Protected EraseData implementation.
        /// </summary>
        /// <param name="whatToErase"></param>
        protected override void EraseData(SecureStorageField whatToErase)
        {
            // Here, we use the method of writing 0xFF to all bytes of storage
            // to be erased, because 0xFF erasure is what the chip erase method
            // would give us.

            if ((whatToErase & SecureStorageField.SerialNumber) > 0)
            {
                // The result of the clear is ignored; a failure shows only through IsValid, and
                // the Initialized bit is cleared either way.
                ClearEepromLatch(m_SerialNumberLatch);
                Initialized &= ~SecureStorageField.SerialNumber;
            }
            if ((whatToErase & SecureStorageField.ModelNumber) > 0)
            {
                ClearEepromLatch(m_ModelNumberLatch);
                Initialized &= ~SecureStorageField.ModelNumber;
            }
            if ((whatToErase & SecureStorageField.ManufacturingId) > 0)
            {
                ClearEepromLatch(m_ManufacturingIdLatch);
                Initialized &= ~SecureStorageField.ManufacturingId;
            }
            if ((whatToErase & SecureStorageField.Licensing) > 0)
            {
                ClearEepromLatch(m_LicensingLatch);
                Initialized &= ~SecureStorageField.Licensing;
            }
            if ((whatToErase & SecureStorageField.HardwareStatistics) > 0)
            {
                ClearEepromLatch(m_HardwareStatisticsLatch);
                Initialized &= ~SecureStorageField.HardwareStatistics;
            }
        }

        /// <summary>
        /// Protected CommitData implementation.
        /// </summary>
        /// <param name="whatToUpdate"></param>
        protected override void CommitData(SecureStorageField whatToUpdate)
        {
            // Guard against a write that doesn't have hardware outputs built/initialized.

            if (IsValid && ((whatToUpdate & SecureStorageField.SerialNumber) > 0))
            {
                // An empty value is written only if the field held data before, so blank storage
                // is not rewritten for nothing.
                if ((m_SerialNumber != string.Empty) || ((Initialized & SecureStorageField.SerialNumber) > 0))
                    IsValid = WriteStringToEeprom(m_SerialNumberLatch, m_SerialNumber);

                // A failed write clears the Initialized bit even though the old data may still be
                // there.
                if ((m_SerialNumber != string.Empty) && IsValid)
                {
                    Initialized |= SecureStorageField.SerialNumber;
                }
                else
                {
                    Initialized &= ~SecureStorageField.SerialNumber;
                }
            }
            if (IsValid && ((whatToUpdate & SecureStorageField.ModelNumber) > 0))
            {
                if ((m_ModelNumber != string.Empty) || ((Initialized & SecureStorageField.ModelNumber) > 0))
                    IsValid = WriteStringToEeprom(m_ModelNumberLatch, m_ModelNumber);

                if ((m_ModelNumber != string.Empty) && IsValid)
                {
                    Initialized |= SecureStorageField.ModelNumber;
                }
                else
                {
                    Initialized &= ~SecureStorageField.ModelNumber;
                }
            }
            if (IsValid && ((whatToUpdate & SecureStorageField.ManufacturingId) > 0))
            {
                if ((m_ManufacturingId != string.Empty) || ((Initialized & SecureStorageField.ManufacturingId) > 0))
                    IsValid = WriteStringToEeprom(m_ManufacturingIdLatch, m_ManufacturingId);

                if ((m_ManufacturingId != string.Empty) && IsValid)
                {
                    Initialized |= SecureStorageField.ManufacturingId;
                }
                else
                {
                    Initialized &= ~SecureStorageField.ManufacturingId;
                }
            }
            if (IsValid && ((whatToUpdate & SecureStorageField.Licensing) > 0))
            {
                // Unlike the string fields, an empty array counts as data here and is written with
                // a zero length.
                if ((m_Licensing != null) || ((Initialized & SecureStorageField.Licensing) > 0))
                    IsValid = WriteByteArrayToEeprom(m_LicensingLatch, m_Licensing);

                if ((m_Licensing != null) && IsValid)
                {
                    Initialized |= SecureStorageField.Licensing;
                }
                else
                {
                    Initialized &= ~SecureStorageField.Licensing;
                }
            }
            if (IsValid && ((whatToUpdate & SecureStorageField.HardwareStatistics) > 0))
            {
                if ((m_HardwareStatistics != null) || ((Initialized & SecureStorageField.HardwareStatistics) > 0))
                    IsValid = WriteByteArrayToEeprom(m_HardwareStatisticsLatch, m_HardwareStatistics);

                if ((m_HardwareStatistics != null) && IsValid)
                {
                    Initialized |= SecureStorageField.HardwareStatistics;
                }
                else
                {
                    Initialized &= ~SecureStorageField.HardwareStatistics;
                }
            }

            // Read the module ID back after a write
            if (IsValid)
            {
                // The read-back result is discarded; only the latch read itself is made.
                byte[] moduleId = new byte[m_ModuleIdLatch.NumberOfBytes];
                m_ModuleIdLatch.Get(m_ModuleIdLatch.NumberOfBytes, moduleId);
            }
        }

        /// <summary>
        /// Return value indicates success or failure of writing an encrypted string.
        /// Failure should be reported to the UI
        /// </summary>
        /// <param name="latch"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        private bool WriteStringToEeprom(ManagedEepromLatch latch, string data)
        {
            bool result = true;
            // The whole latch is rewritten, so any bytes after the new value go back to 0xFF.
            byte[] eepromBytes = new byte[latch.NumberOfBytes];

            // This loop mimics the chip erase method by inserting 0xFF into unwritten bytes
            for (int i = 0; i < eepromBytes.Length; i++)
            {
                eepromBytes[i] = 0xFF;
            }

            // Protect ourselves from write failures on fields that are too small
            if (latch.NumberOfBytes <= 4)
            {
                LogError("Write error, field size too small; write failure");
                return false;
            }

            // The first four bytes stay 0xFF unless "data" has content
            if (data != string.Empty)
            {
                // Encrypt the string/value (from Encryption.cs)
                byte[] encryptedString = Encryption.EncryptString(data, m_ModuleId);
                // The stored length counts the 4-byte header: a 16-byte cipher text is stored as
                // 20.
                int length = encryptedString.Length + 4; // We're about to insert length right before encryptedString's length

                // If the encrypted string length cannot fit into the byte array, truncate it
                if (length > latch.NumberOfBytes)
                {
                    length = latch.NumberOfBytes - 4;
                    LogError("Write error, field size too small; write truncated.");
                }

                // Now, instead of writing 0xFF into these first four bytes, write length - (into first four bytes of eepromBytes)
                eepromBytes[0] = (byte)((length >> (0 << 3)) & 0xFF);
                eepromBytes[1] = (byte)((length >> (1 << 3)) & 0xFF);
                eepromBytes[2] = (byte)((length >> (2 << 3)) & 0xFF);
                eepromBytes[3] = (byte)((length >> (3 << 3)) & 0xFF);

                // Copy the encrypted string into the byte array
                Array.Copy(encryptedString, 0, eepromBytes, 4, length - 4);
            }

            try
            {
                latch.Set(latch.NumberOfBytes, eepromBytes);
            }
            // Hardware could be told it has 4 bytes, but is built differently - and the write fails
            catch (Exception)
            {
                result = false;
                LogError("Write error, hardware failure.");
            }
            return result;
        }

        /// <summary>
        /// Write method for a byte array value.
        /// Used for licensing and hardware statistics.
        /// </summary>
        /// <param name="latch"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        private bool WriteByteArrayToEeprom(ManagedEepromLatch latch, byte[] data)
        {
            bool result = true;

            // For the licensing and hardware statistics fields - these will use whatever length is necessary, and will report data 
            // with those lengths - so they cannot use latch.NumberOfBytes, which is initialized to the hardware size an returns a 
            // number of bytes that only increases.

            int eepromSize = 0;

            if (data != null)
            {
                // + binds tighter than &, so this is (Length + 4 + 127) & ~127, the 4-byte length
                // header included, capped at the latch size: 124 bytes become 128, 128 become 256.
                eepromSize = Math.Min(data.Length + 4 + mc_MinWriteMask & ~mc_MinWriteMask, latch.NumberOfBytes);
            }
            else
            {
                // A null array fills the whole latch with 0xFF, the same as erasing it.
                eepromSize = latch.NumberOfBytes;
            }

            byte[] eepromBytes = new byte[eepromSize];

            // This loop mimics the chip erase method by inserting 0xFF into unwritten bytes
            for (int i = 0; i < eepromBytes.Length; i++)
            {
                eepromBytes[i] = 0xFF;
            }

            // Protect ourselves from write failures on fields that are too small
            if (eepromSize <= 4)
            {
                LogError("Write error, field size too small; write failure");
                return false;
            }

            // The first four bytes stay 0xFF unless "data" has content
            if (data != null)
            {
                // The stored length includes the header: 200 data bytes are stored as 204 inside a
                // 256-byte write.
                int length = data.Length + 4; // We're about to insert length right before the data

                // If the data length cannot fit into the byte array, truncate it
                if (length > eepromSize)
                {
                    length = eepromSize - 4;
                    LogError("Write error, field size too small; write truncated");
                }

                // Now, instead of writing 0xFF into these first four bytes, write length - (into first four bytes of eepromBytes)
                eepromBytes[0] = (byte)((length >> (0 << 3)) & 0xFF);
                eepromBytes[1] = (byte)((length >> (1 << 3)) & 0xFF);
                eepromBytes[2] = (byte)((length >> (2 << 3)) & 0xFF);
                eepromBytes[3] = (byte)((length >> (3 << 3)) & 0xFF);

                // Copy the data into the byte array
                Array.Copy(data, 0, eepromBytes, 4, length - 4);
            }
            
            try
            {
                latch.Set(eepromSize, eepromBytes);
            }
            // Hardware could be told it has 4 bytes, but is built differently - and the write fails
            catch (Exception)
            {
                result = false;
                LogError("Write error, hardware failure.");
            }
            return result;
        }

        /// <summary>
        /// Return value indicates success or failure of writing the ModuleId.
        /// Failure should be reported to the UI
        /// </summary>
        /// <param name="latch"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        private bool WriteCryptoKeyToEeprom(ManagedEepromLatch latch, byte[] key)
        {
            bool result = true;
            byte[] eepromBytes = new byte[latch.NumberOfBytes];

            // This loop mimics the chip erase method by inserting 0xFF into unwritten bytes
            for (int i = 0; i < eepromBytes.Length; i++)
            {
                eepromBytes[i] = 0xFF;
            }

            // A null key leaves the whole latch at 0xFF, which the next start sees as blank and
            // replaces with a new key.
            if (key != null)
            {
                // Protect ourselves from write failures on fields that are too small
                int length = key.Length;

                // If the key length cannot fit into the byte array, truncate it (this shouldn't be a problem in regular usage)
                if (length > latch.NumberOfBytes)
                {
                    length = latch.NumberOfBytes;
                    LogError("Write error, field size too small; write truncated");
                }

                // Copy the key into the byte array
                Array.Copy(key, eepromBytes, length);
            }

            try
            {
                latch.Set(latch.NumberOfBytes, eepromBytes);
            }
            // Hardware could be told it has 4 bytes, but is built differently - and the write fails
            catch (Exception)
            {
                result = false;
                LogError("Write error, hardware failure.");
            }
            return result;
        }

        /// <summary>
        /// Every byte is set to 0xFF, which DataValid and ReadArrayFromEeprom treat as empty.
        /// </summary>
        private bool ClearEepromLatch(ManagedEepromLatch latch)
        {
            bool result = true;
            byte[] eepromBytes = new byte[latch.NumberOfBytes];

            // This loop mimics the chip erase method by inserting 0xFF into unwritten bytes
            for (int i = 0; i < eepromBytes.Length; i++)
            {
                eepromBytes[i] = 0xFF;
            }

            try
            {
                latch.Set(latch.NumberOfBytes, eepromBytes);
            }
            // Hardware could be told it has 4 bytes, but is built differently - and the write fails
            catch (Exception)
            {
                IsValid = false;
                LogError("Write error, hardware failure.");
            }
            return result;
        }

        /// <summary>
        /// Returns true when the latch answered; data stays null for blank storage, so callers must
        /// check both.
        /// </summary>
        private bool ReadArrayFromEeprom(ManagedEepromLatch latch, out byte[] data)
        {
            bool result = false;    // Indicates hardware has been queried and responded
            data = null;

            if (latch != null && latch.Bound)
            {
                int lengthReadFromEeprom = 0;   //< How many bytes we get from the dataword, depends: string ~0-16, array ~0-1024+
                int bytesAllocated = 0;         //< How many bytes the ManagedEeprom returns in a read, ~16+ depends on field type

                // Protect ourselves from read failures on fields that are too small
                if (latch.NumberOfBytes <= 4)
                {
                    LogError("Read error, field size too small; read failure");
                    return false;
                }

                // A first 32-byte read finds the length header before the full read is sized.
                byte[] tempEeprom = new byte[mc_MinReadSize]; // Minimum number of bytes we need to size this correctly

                try
                {
                    latch.Get(mc_MinReadSize, tempEeprom);
                }
                // Hardware could be told it has 16 bytes, but is built differently - and the read fails
                catch (Exception)
                {
                    LogError("Read error, hardware failure");
                    return false;
                }

                byte[] eepromBytes;

                // Only the first 32 bytes are checked, so a field that starts with 32 bytes of
                // 0xFF reads as blank.
                if (DataValid(tempEeprom))
                {
                    // The first four bytes contain the length of eepromBytes we need to query and return.
                    lengthReadFromEeprom = (
                    (tempEeprom[0] << (0 << 3)) |
                    (tempEeprom[1] << (1 << 3)) |
                    (tempEeprom[2] << (2 << 3)) |
                    (tempEeprom[3] << (3 << 3))
                );
                    // Take the four bytes out that contain the data length - we'll fill the rest in when we query again
                    bytesAllocated = lengthReadFromEeprom - 4;

                    // A stored length shorter than its own header is corrupt
                    if (lengthReadFromEeprom < 4)
                    {
                        LogError("Read error, invalid stored length; read failure");
                        return false;
                    }

                    // Make sure we don't read more bytes back than chip provides (in total amount)
                    if (lengthReadFromEeprom > latch.NumberOfBytes)
                    {
                        // Capped at the latch size, and the data length with it.
                        lengthReadFromEeprom = latch.NumberOfBytes;
                        bytesAllocated = lengthReadFromEeprom - 4;
                        LogError("Read error, field size too small; read truncated");
                    }

                    // Round up bytesAllocated for ManagedEeprom.Get() call
                    lengthReadFromEeprom = (lengthReadFromEeprom + mc_MinReadMask) & ~mc_MinReadMask;

                    // Create a new byte array for the Get() call (it will already have the size included in it)
                    eepromBytes = new byte[lengthReadFromEeprom];

                    // Not in a try block, so a failure on this second read leaves the method by
                    // throwing rather than by returning false.
                    latch.Get(lengthReadFromEeprom, eepromBytes);

                    // Create an additional byte array that represents the useful (encrypted) bytes
                    data = new byte[bytesAllocated];
                    // The copy starts after the header, so bytesAllocated must not exceed the
                    // rounded read size minus 4.
                    Array.Copy(eepromBytes, 4, data, 0, bytesAllocated);
                }
                else
                {
                    // Blank storage still counts as a successful read; data stays null.
                    tempEeprom = null;
                }
                // Return success, because the hardware was queried - but "data"might be null, or otherwise unset
                result = true;
            }
            else
            {
                LogError("Read error, hardware not ready; read failure");
            }
            return result;
        }

        /// <summary>
        /// Helper to determine if any bits are set in a data array.
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        private bool DataValid(byte[] bytes)
        {
            bool result = false;

            foreach (byte b in bytes)
            {
                if (b != 0xFF)
                {
                    result = true;
                    break;
                }
            }

            return result;
        }

        #endregion
    }
    #endregion
}
