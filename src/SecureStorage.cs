using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Agilent.SA.LicenseHandler;
using Agilent.Sa.SystemBase;

namespace Agilent.Sa.Module.Security
{
    //
    // Class to be used for secure storage handling in our SA/VSA/SSA applications.
    // The SecureStorage class lets us maintain security for data that needs to be secure.
    // The class also maintains a list of security modules and business rules/logic for handling
    // the data. We currently calculate an MD5 checksum of our secure data before each write. This
    // gets stored with the data. Before the next read, we validate the checksum on the data. This
    // is so we know whether the data is 'secure' or not.
    //
    public sealed class SecureStorage
    {
        // 
        // Public static properties
        //
        public static bool     Simulated           { get; set; }
        /// <summary>
        /// Simulated and SimulationFilename are read only once, when SetupStorage first runs. They
        /// must be set before the first Instance access.
        /// </summary>
        public static string   SimulationFilename  { get; set; }


        //
        // Private methods
        //
        // Singleton class - hide constructor
        private SecureStorage()
        {
            // m_HardwareBuilt is static, so creating the instance resets it and forces the key and
            // module setup in Instance.
            m_HardwareBuilt = false;

            //
            // Some basic information background: In .NET, strings are immutable, so they cannot be encrypted in place.
            // Given that, we are storing key values of 'special' int array type.
            //

            //
            // Set up our use key pieces.
            //              
            m_GeneralUseKeyPieces = GetExistingKeyPieces(mc_GeneralKeyIndex);
            // The piece order comes from GetExistingKeyPieces. Indices 0 and 3 go to
            // ChallengeCodeEntry, 1 and 2 to AuthenticationService, and 4 to the validators. An
            // unknown key index gives an empty list, and ElementAt throws.
            ChallengeCodeEntry.AddKey("GeneralUse", KeyMangler.GenericRandomSequence.Next(), m_GeneralUseKeyPieces.ElementAt(0) as int[], m_GeneralUseKeyPieces.ElementAt(3) as byte[]);

            m_RewriteUseKeyPieces = GetExistingKeyPieces(mc_RewriteKeyIndex);
            ChallengeCodeEntry.AddKey("RewriteUse", KeyMangler.GenericRandomSequence.Next(), m_RewriteUseKeyPieces.ElementAt(0) as int[], m_RewriteUseKeyPieces.ElementAt(3) as byte[]);


        }

        // 
        // Public static properties
        //
        public static SecureStorage Instance
        {
            get
            {

                // The instance is created with double-checked locking. m_Instance is volatile, so
                // the unlocked read sees a fully built object.
                if (m_Instance == null)
                {
                    lock (m_SyncRoot)
                    {
                        if (m_Instance == null)
                        {
                            m_Instance = new SecureStorage();
                        }
                    }
                }

                // Key registration and module setup run once per process under the same lock,
                // after construction.
                lock (m_SyncRoot)
                {
                    if (!m_HardwareBuilt)
                    {
                        AuthenticationService.AddKey("GeneralUse", m_GeneralUseKeyPieces.ElementAt(1) as int[], m_GeneralUseKeyPieces.ElementAt(2) as byte[]);
                        AuthenticationService.AddKey("RewriteUse", m_RewriteUseKeyPieces.ElementAt(1) as int[], m_RewriteUseKeyPieces.ElementAt(2) as byte[]);
                        // The flag is set before SetupStorage, so if SetupStorage throws, the next
                        // access does not try again.
                        m_HardwareBuilt = true;
                        // Setup the storage modules after all keys have been built (and validators created).
                        SetupStorage();
                    }
                }
			 
                return m_Instance;
            }
        }

        //
        // Public properties
        //
        public List<ISecureStorageModule> Modules 
        { 
            get 
            {
                return m_Modules;
            } 
        }

        public List<string> ErrorList
        {
            get
            {
                List<string> errorList = new List<string>();
                if (m_Modules != null)
                {
                    // Container-level errors come first, then each module's errors. foreach casts
                    // every entry to SecureStorageModule.
                    errorList.AddRange(m_Modules.ErrorList);
                    foreach (SecureStorageModule secureStorageModule in m_Modules)
                        errorList.AddRange(secureStorageModule.ErrorList);
                }
                return errorList;
            }
        }

        /// <summary>
        /// Validators are added only after both keys are registered in Instance, and the modules
        /// are created last.
        /// </summary>
        static void SetupStorage()
        {

            AuthenticationService.Instance.AddValidator("GeneralUse", m_GeneralUseKeyPieces.ElementAt(4) as int[]);
            AuthenticationService.Instance.AddValidator("RewriteUse", m_RewriteUseKeyPieces.ElementAt(4) as int[]);

            // Find the modules.  The PciModuleContainer and SimulatedModuleContainer classes both inherit from ModuleContainer.
            if (!Simulated)
                m_Modules = new PciModuleContainer();
            else
                m_Modules = new SimulatedModuleContainer(SimulationFilename);
        }

        /// <summary>
        /// Returns the five key pieces stored for the given key index.
        /// An unknown index gives an empty list.
        /// </summary>
        static List<object> GetExistingKeyPieces(int value)
        {
            // The order HI, IF, BR, BF, IR gives list indices 0 to 4, which the constructor and
            // Instance rely on.
            List<object> keyPieceList = new List<object>();
            switch (value)
            {
                case 1:
                    keyPieceList.Add(MangledKeyConstants.Key1_HI);
                    keyPieceList.Add(MangledKeyConstants.Key1_IF);
                    keyPieceList.Add(MangledKeyConstants.Key1_BR);
                    keyPieceList.Add(MangledKeyConstants.Key1_BF);
                    keyPieceList.Add(MangledKeyConstants.Key1_IR);
                    break;
                case 2:
                    keyPieceList.Add(MangledKeyConstants.Key2_HI);
                    keyPieceList.Add(MangledKeyConstants.Key2_IF);
                    keyPieceList.Add(MangledKeyConstants.Key2_BR);
                    keyPieceList.Add(MangledKeyConstants.Key2_BF);
                    keyPieceList.Add(MangledKeyConstants.Key2_IR);
                    break;
                case 3:
                    keyPieceList.Add(MangledKeyConstants.Key3_HI);
                    keyPieceList.Add(MangledKeyConstants.Key3_IF);
                    keyPieceList.Add(MangledKeyConstants.Key3_BR);
                    keyPieceList.Add(MangledKeyConstants.Key3_BF);
                    keyPieceList.Add(MangledKeyConstants.Key3_IR);
                    break;
                case 4:
                    keyPieceList.Add(MangledKeyConstants.Key4_HI);
                    keyPieceList.Add(MangledKeyConstants.Key4_IF);
                    keyPieceList.Add(MangledKeyConstants.Key4_BR);
                    keyPieceList.Add(MangledKeyConstants.Key4_BF);
                    keyPieceList.Add(MangledKeyConstants.Key4_IR);
                    break;
                case 5:
                    keyPieceList.Add(MangledKeyConstants.Key5_HI);
                    keyPieceList.Add(MangledKeyConstants.Key5_IF);
                    keyPieceList.Add(MangledKeyConstants.Key5_BR);
                    keyPieceList.Add(MangledKeyConstants.Key5_BF);
                    keyPieceList.Add(MangledKeyConstants.Key5_IR);
                    break;

            }
            return keyPieceList;
        }

        // Singleton class - the single instance
        private static volatile SecureStorage m_Instance;

        // Singleton class - Synchronization primitive for creating initial instance
        private static readonly object      m_SyncRoot = new object();

        // Static variable to hold information about whether we've connected to hardware for keys.
        private static bool                 m_HardwareBuilt = false;

        // Static modules container
        private static ModuleContainer      m_Modules;

        private static List<object>         m_GeneralUseKeyPieces;
        private static List<object>         m_RewriteUseKeyPieces;
        
        //
        // Private Constants
        //
        private const int     mc_GeneralKeyIndex = 4;
        /// <summary>
        /// Only key indices 4 and 5 are used here. Each must be one of the cases in
        /// GetExistingKeyPieces.
        /// </summary>
        private const int     mc_RewriteKeyIndex = 5;

    }
}
