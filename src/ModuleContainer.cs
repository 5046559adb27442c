/*
 * Builds the list of secure storage modules from one of two sources: PCI hardware described by a
 * device XML file, or a simulation master XML that names one file per module. Both containers look
 * for their XML in the current directory first and then under the HardwarePath registry value. All
 * discovery happens in the constructors, so the list is complete or empty once construction
 * returns. Modules get consecutive enumeration values from 0, and problems are reported only
 * through ErrorList.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Collections.Generic;
using Microsoft.Win32;
using Agilent.Sa.SystemBase;

namespace Agilent.Sa.Module.Security
{
    #region Generic module container

    /// <summary>
    /// class ModuleContainer
    /// </summary>
    internal class ModuleContainer : List<ISecureStorageModule>
    {
        /// <summary>
        /// Each entry gets the prefix added by LogError; nothing in these classes clears the list,
        /// so messages accumulate over the container's lifetime.
        /// </summary>
        protected List<string> m_ErrorList = new List<string>();

        /// <summary>	
        /// Gets a list of error messages. These are set inside SecureStorageModule, but only internal message are sent that way.
        /// Errors sent to the user interface should be added to this list.
        /// </summary>
        public List<string> ErrorList
        {
            get { return m_ErrorList; }
        }

        /// <summary>
        /// Protected method to insert messages about hardware into the error container.
        /// </summary>
        /// <param name="error"></param>
        protected void LogError(string error)
        {
            string prefix = "Error in SecureStorage: ";
            m_ErrorList.Add(prefix + error);
        }
    }
    #endregion
    #region PCI module container

    /// <summary>
    /// class PciModuleContainer
    /// </summary>
    internal class PciModuleContainer : ModuleContainer
    {
        /// <summary>
        /// Hardware assemblies are matched as this name plus an underscore and a zero-based index,
        /// for example NarrowBandDIF_0.
        /// </summary>
        static string m_DeviceName = "NarrowBandDIF";
        static string m_DeviceFilename = "deviceSecureStorage.xml";

        internal PciModuleContainer()
        {
            string[] addressArgs = { };
            string filename = GetHardwareXmlPath();

            // An empty path means neither location had the file; the container then stays empty
            // and logs no error.
            if (filename != string.Empty)
            {
                try
                {
                    // Must run before GetAssemblyInfoList, which reads the assemblies this build
                    // registered.
                    HardwareProxy.HardwareManagerProxy.Build(filename, addressArgs, false, 0);

                    System.Collections.ArrayList assemblies = HardwareProxy.HardwareManagerProxy.GetAssemblyInfoList();
                    int index = 0;

                    if (assemblies.Count > 0)
                    {
                        // Indices are probed in order and the loop stops at the first gap: with
                        // _0, _1 and _3 present, only two modules are made. The index++ in the
                        // constructor call below is what advances the id checked here.
                        while (Contains(assemblies, m_DeviceName + "_" + index.ToString()))
                        {
                           HardwareProxy.AssemblyInfo assembly = assemblies.Cast<HardwareProxy.AssemblyInfo>().First(info => info.AssemblyId == m_DeviceName + "_" + index.ToString());
                           int busNumber = assembly.BusNumber;
                           int deviceNumber = assembly.DeviceNumber;

                           // The enumeration value also becomes the latch name suffix inside
                           // PciSecureStorageModule, so it must equal the assembly's index.
                           SecureStorageModule module = new PciSecureStorageModule(index++, busNumber, deviceNumber);
                           Add(module);
                        }
                    }
                }
                // Hardware not present OR excepts were anticipated
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Linear, case-sensitive scan over every entry; an empty list gives false.
        /// </summary>
        private bool Contains(System.Collections.ArrayList assemblies, string id)
        {
            bool result = false;

            for (int i = 0; i < assemblies.Count; i++)
            {
                string assemblyId = ((HardwareProxy.AssemblyInfo)assemblies[i]).AssemblyId;
                if (assemblyId == id)
                {
                    result = true;
                    break;
                }
            }

            return result;
        }

        private string GetHardwareXmlPath()
        {
            string result = string.Empty;

            // If the key is missing, hardwarePath stays empty and File.Exists returns false for
            // it, so only the local file can be found.
            RegistryKey sa = Registry.LocalMachine.OpenSubKey("SOFTWARE\\AGILENT\\SA\\PHYSICS");
            string localPath = Environment.CurrentDirectory + "\\" + m_DeviceFilename;
            string hardwarePath = string.Empty;
            if (sa != null)
            {
                hardwarePath = (string)(sa.GetValue("HardwarePath")) + m_DeviceFilename;
                sa.Close();
            }

            // A copy in the current working directory takes precedence over the registry location.
            if (File.Exists(localPath))
            {
                result = localPath;
            }
            else if (File.Exists(hardwarePath))
            {
                result = hardwarePath;
            }

            return result;
        }
    }
    #endregion
    #region Simulated module container

    /// <summary>
    /// class SimulatedModuleContainer
    /// </summary>
    internal class SimulatedModuleContainer : ModuleContainer
    {
        /// <summary>
        /// Set as a side effect of GetSimulationXmlFilename, which must therefore run before module
        /// file names are resolved.
        /// </summary>
        private string DirectoryPath = string.Empty;
        /// <summary>
        /// Default path to the simulation XML file, which points to multiple other files.
        /// </summary>
        static string m_DefaultFilename = "simulatedSecureStorage.xml";

        internal SimulatedModuleContainer(string fileName)
        {
            int index = 0;
            string filename = GetSimulationXmlFilename(fileName);

            if (File.Exists(filename))
            {
                try
                {
                    XmlDocument document = new XmlDocument();
                    document.Load(filename);
                    XmlNode root = document.DocumentElement;

                    // Any other root element, or a root with no children, leaves the container
                    // empty without logging an error.
                    if (root != null && root.Name == "ArrayOfSecureStorageModule" && root.HasChildNodes)
                    {
                        foreach (XmlNode node in root.ChildNodes)
                        {
                            if (node.Name == "SecureStorageModuleFile")
                            {
                                // Module files are resolved against the master file's directory:
                                // the text a.xml in a master stored in directory D becomes
                                // D\a.xml. index counts only matching nodes, so other child
                                // elements leave no gaps.
                                string subfilename = DirectoryPath + "\\" + node.InnerText;
                                SecureStorageModule module = new SimulatedSecureStorageModule(index++, subfilename);
                                Add(module);
                            }
                        }
                    }
                }
                // File read exceptions were anticipated
                catch (Exception)
                {
                    // Modules added before the exception remain in the list.
                    LogError("XML file read failure");
                }
            }
        }

        private string GetSimulationXmlFilename(string userFilename)
        {
            // An empty result means no usable file and leads to the not-found error logged below.
            string result = string.Empty;

            // If they provide a path and filename in the constructor, then we'll use it.
            // Otherwise, the method will check for our default filename in two locations.
            if (string.IsNullOrEmpty(userFilename))
            {
                RegistryKey sa = Registry.LocalMachine.OpenSubKey("SOFTWARE\\AGILENT\\SA\\PHYSICS");
                string localPath = Environment.CurrentDirectory + "\\" + m_DefaultFilename;
                string hardwarePath = string.Empty;
                if (sa != null)
                {
                    hardwarePath = (string)(sa.GetValue("HardwarePath")) + m_DefaultFilename;
                    sa.Close();
                }

                if (File.Exists(localPath))
                {
                    result = localPath;
                }
                else if (File.Exists(hardwarePath))
                {
                    result = hardwarePath;
                }
            }
            else if (File.Exists(userFilename))
            {
                // A caller-supplied name that does not exist gets no fallback to the default
                // locations.
                result = userFilename;
            }

            if (result != string.Empty)
            {
                // The folder part of the chosen master file is what each module file is resolved
                // against.
                DirectoryPath = Path.GetDirectoryName(result);
            }
            else
            {
                LogError("Simulation master file not found");
            }

            return result;
        }
    }
    #endregion
}
