/*
 * Simulates a secure storage module by keeping its fields in an XML file instead of hardware. On
 * construction the file is read. Its first element holds a random module ID with an MD5 checksum
 * appended, and that ID serves as the AES key for the serial number, model number and
 * manufacturing ID. Licensing and hardware statistics carry only a checksum, and bus and device
 * numbers are plain integers. If the file does not exist, one holding only a fresh module ID is
 * written. Erase and EraseData clear fields in memory, then CommitData rewrites the whole file
 * from the current field values.
 */
using System;
using System.Xml;
using System.IO;
using Agilent.Sa.SystemBase;

namespace Agilent.Sa.Module.Security
{
    /// <summary>
    /// Fields such as m_ModuleId, m_SerialNumber, Initialized and IsValid come from
    /// SecureStorageModule; this class only decides how they are loaded from and saved to the file.
    /// </summary>
    internal class SimulatedSecureStorageModule : SecureStorageModule
    {
        /// <summary>
        /// Path remembered at load time so that every later CommitData writes back to the same
        /// file.
        /// </summary>
        private string m_SimulateFilename;

        // Constructor
        internal SimulatedSecureStorageModule(int enumeration, string filename) : base(enumeration)
        {
            SimulateData(filename);
        }

        // Load from the file specified, or create the file
        private void SimulateData(string filename)
        {
            // Reused for each element's decoded bytes while walking the file.
            byte[] byteString = null;

            // Starts valid with no fields marked present; the branches below clear IsValid on a
            // checksum or format failure and add one Initialized flag per field that loads.
            IsValid = true;
            this.Initialized = SecureStorageField.Uninitialized;
            m_SimulateFilename = filename;

            if (File.Exists(filename))
            {
                // Get in the xml data from the file
                XmlDocument document = new XmlDocument();
                // With no resolver, loading the document does not fetch external DTDs or entities
                // referenced by the file.
                document.XmlResolver = null;
                document.Load(filename);
                XmlNode rootNode = document.DocumentElement;

                // Simulate a Secure_Storage_Module
                if (rootNode != null && rootNode.Name == "SecureStorageModule" && rootNode.HasChildNodes)
                {
                    //
                    // Get the module ID - it has to be the first node
                    //
                    if (rootNode.ChildNodes[0].Name == "ModuleId")
                    {
                        // Base64 decoding yields the ID followed by its checksum; with the default
                        // 32-byte AES key, for example, 48 bytes come back and the last 16 are the
                        // MD5 digest.
                        byteString = Convert.FromBase64String(rootNode.ChildNodes[0].InnerText);
                        if (Encryption.VerifyChecksum(byteString))
                        {
                            // Strips the trailing checksum so only the key bytes remain.
                            m_ModuleId = new byte[byteString.Length - Encryption.ChecksumSize];
                            Array.Copy(byteString, m_ModuleId, m_ModuleId.Length);
                        }
                        else
                        {
                            // Builds the stored checksum as uppercase hex for the log, two
                            // characters per byte, so a 16-byte checksum becomes 32 characters.
                            string hexChecksum = string.Empty;
                            for (int i = 0; i < Encryption.ChecksumSize; i++)
                                hexChecksum += byteString[i + byteString.Length - Encryption.ChecksumSize].ToString("X2");

                            LogError("Read error, checksum failure for Module ID. [" + hexChecksum + "]");
                            // Without a readable ID the encrypted string fields cannot be
                            // decrypted, so loading stops here with a fresh random ID and IsValid
                            // false; none of the other elements are read.
                            m_ModuleId = Encryption.GenerateKey();
                            IsValid = false;
                            return;
                        }
                    }
                    else
                    {
                        LogError("Simulation error, " + filename + " is an invalid Module XML file.");
                        m_ModuleId = Encryption.GenerateKey();
                        IsValid = false;
                        return;
                    }

                    // Move sequentially through the nodes
                    foreach (XmlNode node in rootNode.ChildNodes)
                    {
                        // Bus and device numbers are stored as decimal text, not Base64, so they
                        // skip decoding. Every other element, including ModuleId and any
                        // unrecognised name, is decoded, and a non-Base64 value makes
                        // Convert.FromBase64String throw a FormatException.
                        if (node.Name != "BusNumber" && node.Name != "DeviceNumber")
                        {
                            byteString = Convert.FromBase64String(node.InnerText);
                        }

                        // Element order after ModuleId does not matter, and a repeated element
                        // overwrites the earlier value; ModuleId itself and unknown names have no
                        // case and are ignored here.
                        switch (node.Name)
                        {
                            //
                            // Get the other various node data - checking for initial field data as we go
                            //
                            case "SerialNumber":
                                // The string fields are decrypted with the module ID as key, which
                                // is why the ID had to be read first.
                                m_SerialNumber = GetDecryptedString(byteString, m_ModuleId);
                                Initialized |= SecureStorageField.SerialNumber;
                                break;

                            case "ModelNumber":
                                m_ModelNumber = GetDecryptedString(byteString, m_ModuleId);
                                Initialized |= SecureStorageField.ModelNumber;
                                break;

                            case "ManufacturingId":
                                m_ManufacturingId = GetDecryptedString(byteString, m_ModuleId);
                                Initialized |= SecureStorageField.ManufacturingId;
                                break;

                            // Licensing bytes are stored unencrypted with only a checksum. A
                            // failed check logs, clears IsValid and leaves the field unset, but
                            // the loop carries on with the remaining elements.
                            case "Licensing":
                                if (Encryption.VerifyChecksum(byteString))
                                {
                                    m_Licensing = new byte[byteString.Length - Encryption.ChecksumSize];
                                    Array.Copy(byteString, m_Licensing, m_Licensing.Length);
                                    Initialized |= SecureStorageField.Licensing;
                                }
                                else
                                {
                                    LogError("Read error, checksum failure for licensing data.");
                                    IsValid = false;
                                }
                                break;

                            case "HardwareStatistics":
                                if (Encryption.VerifyChecksum(byteString))
                                {
                                    m_HardwareStatistics = new byte[byteString.Length - Encryption.ChecksumSize];
                                    Array.Copy(byteString, m_HardwareStatistics, m_HardwareStatistics.Length);
                                    Initialized |= SecureStorageField.HardwareStatistics;
                                }
                                else
                                {
                                    LogError("Read error, checksum failure for hardware statistics data.");
                                    IsValid = false;
                                }
                                break;

                            // int.Parse throws if the text is not a valid integer.
                            case "BusNumber":
                                m_BusNumber = int.Parse(node.InnerText);
                                break;

                            case "DeviceNumber":
                                m_DeviceNumber = int.Parse(node.InnerText);
                                break;

                        }

                    }
                }

            }
            else
            {
                // Could not find an existing file with the storage data so create one
                XmlDocument document = new XmlDocument();
                // Same empty root element that CommitData builds from; the new file holds just the
                // ModuleId element, so all fields remain uninitialized.
                string xmldata = @"<?xml version=""1.0"" encoding=""UTF-8""?>" +
                            @"<SecureStorageModule xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema""></SecureStorageModule>";
                document.LoadXml(xmldata);

                // Initialize the storage to what we need
                m_ModuleId = Encryption.GenerateKey();
                XmlElement element = document.CreateElement("ModuleId");
                element.InnerText = Convert.ToBase64String(Encryption.EmbedChecksum(m_ModuleId));
                document.DocumentElement.AppendChild(element);

                // Writing the file now fixes the generated ID, so later runs decrypt with the same
                // key.
                document.Save(filename);
            }
        }

        /// <summary>
        /// Clears every stored field, but only when the authorization code validates against the
        /// "RewriteUse" key for this module's ConfigName; an invalid code leaves memory and file
        /// unchanged and raises no error.
        /// </summary>
        public override void Erase(uint authCode)
        {
            bool erase = AuthenticationService.Instance.ValidateAuthorizationCode(this.ConfigName, authCode, "RewriteUse");
            if (erase)
            {
                m_SerialNumber = string.Empty;
                m_ModelNumber = string.Empty;
                m_ManufacturingId = string.Empty;
                m_Licensing = null;
                m_HardwareStatistics = null;

                // Empty strings and null arrays are exactly what CommitData treats as absent. The
                // rewritten file therefore keeps only ModuleId plus any bus and device numbers,
                // and CommitData clears the matching Initialized flags.
                CommitData(SecureStorageField.SerialNumber | SecureStorageField.ModelNumber | SecureStorageField.ManufacturingId
                    | SecureStorageField.Licensing | SecureStorageField.HardwareStatistics);
            }
        }

        /// <summary>
        /// Clears only the fields whose bits are set in whatToErase. For example, SerialNumber |
        /// Licensing empties m_SerialNumber, nulls m_Licensing and clears those two Initialized
        /// bits, leaving the other fields and flags untouched.
        /// </summary>
        protected override void EraseData(SecureStorageField whatToErase)
        {
            // Collects just the requested bits to pass to CommitData.
            SecureStorageField eraseField = SecureStorageField.Uninitialized;

            if ((whatToErase & SecureStorageField.SerialNumber) > 0)
            {
                eraseField |= SecureStorageField.SerialNumber;
                m_SerialNumber = string.Empty;
                Initialized &= ~SecureStorageField.SerialNumber;
            }

            if ((whatToErase & SecureStorageField.ModelNumber) > 0)
            {
                eraseField |= SecureStorageField.ModelNumber;
                m_ModelNumber = string.Empty;
                Initialized &= ~SecureStorageField.ModelNumber;
            }

            if ((whatToErase & SecureStorageField.ManufacturingId) > 0)
            {
                eraseField |= SecureStorageField.ManufacturingId;
                m_ManufacturingId = string.Empty;
                Initialized &= ~SecureStorageField.ManufacturingId;
            }

            if ((whatToErase & SecureStorageField.Licensing) > 0)
            {
                eraseField |= SecureStorageField.Licensing;
                m_Licensing = null;
                Initialized &= ~SecureStorageField.Licensing;
            }

            if ((whatToErase & SecureStorageField.HardwareStatistics) > 0)
            {
                eraseField |= SecureStorageField.HardwareStatistics;
                m_HardwareStatistics = null;
                Initialized &= ~SecureStorageField.HardwareStatistics;
            }

            // Persists the change; because CommitData writes from the in-memory fields, the erased
            // elements are left out of the file and the rest are written again.
            CommitData(eraseField);
        }

        /// <summary>
        /// Rebuilds the whole file on every call from current field values. Each element is
        /// included or omitted by the checks below rather than by whatToUpdate, and Initialized is
        /// brought in line with what gets written.
        /// </summary>
        protected override void CommitData(SecureStorageField whatToUpdate)
        {
            XmlDocument document = new XmlDocument();
            string xmldata = @"<?xml version=""1.0"" encoding=""UTF-8""?>" +
                        @"<SecureStorageModule xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema""></SecureStorageModule>";
            document.LoadXml(xmldata);
            byte[] encryptedString = null;

            XmlElement element = document.CreateElement("ModuleId");
            // If no ID exists yet, a fresh key is made here. The string fields below are then
            // encrypted with it, so it must be saved in the same file for them to be readable
            // later.
            if (m_ModuleId == null)
            {
                m_ModuleId = Encryption.GenerateKey();
            }
            element.InnerText = Convert.ToBase64String(Encryption.EmbedChecksum(m_ModuleId));
            document.DocumentElement.AppendChild(element);

            // Save the Serial Number
            if (m_SerialNumber != string.Empty)
            {
                // String fields must not be null at this point: null passes the string.Empty check
                // and EncryptString rejects it with ArgumentNullException.
                element = document.CreateElement("SerialNumber");
                encryptedString = Encryption.EncryptString(m_SerialNumber, m_ModuleId);
                element.InnerText = Convert.ToBase64String(encryptedString);
                document.DocumentElement.AppendChild(element);
                Initialized |= SecureStorageField.SerialNumber;
            }
            else
            {
                Initialized &= ~SecureStorageField.SerialNumber;
            }

            // Save the Model Number
            if (m_ModelNumber != string.Empty)
            {
                element = document.CreateElement("ModelNumber");
                encryptedString = Encryption.EncryptString(m_ModelNumber, m_ModuleId);
                element.InnerText = Convert.ToBase64String(encryptedString);
                document.DocumentElement.AppendChild(element);
                Initialized |= SecureStorageField.ModelNumber;
            }
            else
            {
                Initialized &= ~SecureStorageField.ModelNumber;
            }

            // Save the Manufacturing ID
            if (m_ManufacturingId != string.Empty)
            {
                element = document.CreateElement("ManufacturingId");
                encryptedString = Encryption.EncryptString(m_ManufacturingId, m_ModuleId);
                element.InnerText = Convert.ToBase64String(encryptedString);
                document.DocumentElement.AppendChild(element);
                Initialized |= SecureStorageField.ManufacturingId;
            }
            else
            {
                Initialized &= ~SecureStorageField.ManufacturingId;
            }


            // Save the licensing data with its checksum
            if (m_Licensing != null)
            {
                // Mirrors the loader: licensing bytes get only a checksum, no encryption, and a
                // null array means absent.
                element = document.CreateElement("Licensing");
                element.InnerText = Convert.ToBase64String(Encryption.EmbedChecksum(m_Licensing));
                document.DocumentElement.AppendChild(element);
                Initialized |= SecureStorageField.Licensing;
            }
            else
            {
                Initialized &= ~SecureStorageField.Licensing;
            }


            // Save the hardware statistics with their checksum
            if (m_HardwareStatistics != null)
            {
                element = document.CreateElement("HardwareStatistics");
                element.InnerText = Convert.ToBase64String(Encryption.EmbedChecksum(m_HardwareStatistics));
                document.DocumentElement.AppendChild(element);
                Initialized |= SecureStorageField.HardwareStatistics;
            }
            else
            {
                Initialized &= ~SecureStorageField.HardwareStatistics;
            }


            // These are stored as plain text
            if (m_BusNumber != -1)
            {
                // -1 marks an unset number, which is then left out of the file.
                element = document.CreateElement("BusNumber");
                element.InnerText = m_BusNumber.ToString();
                document.DocumentElement.AppendChild(element);
            }

            if (m_DeviceNumber != -1)
            {
                element = document.CreateElement("DeviceNumber");
                element.InnerText = m_DeviceNumber.ToString();
                document.DocumentElement.AppendChild(element);
            }

            // Overwrites the file that was loaded at construction.
            document.Save(m_SimulateFilename);
        }

    }
}
