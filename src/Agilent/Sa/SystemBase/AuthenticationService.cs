using Agilent.SA.LicenseHandler;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace Agilent.Sa.SystemBase
{
    /// <summary>
    /// Hands out one challenge code per configuration name and checks authorization codes against
    /// it. A key is made of five pieces: HI and BF kept (mangled) by ChallengeCodeEntry, IF and BR
    /// added here, IR added with its validator.
    /// </summary>
    internal sealed class AuthenticationService
    {
        internal static void AddKey(string name, int[] keyIF, byte[] keyBR)
        {
            // The first registration of a name wins, as in ChallengeCodeEntry.AddKey.
            if (!m_keysIF.ContainsKey(name))
            {
                m_keysIF.Add(name, keyIF);
                m_keysBR.Add(name, keyBR);
            }
        }

        internal static AuthenticationService Instance
        {
            get { return m_instance; }
        }

        internal void AddValidator(string name, int[] keyIR)
        {
            if (!m_validators.ContainsKey(name))
                m_validators.Add(name, keyIR);
        }

        /// <summary>
        /// The same code comes back until it expires; then the entry generates a new one.
        /// </summary>
        internal uint GenerateChallengeCode(string configName)
        {
            ChallengeCodeEntry entry;
            if (!m_challenges.TryGetValue(configName, out entry))
            {
                entry = new ChallengeCodeEntry(configName);
                m_challenges.Add(configName, entry);
            }
            else if (entry.IsExpired)
            {
                entry.GenerateChallengeCode();
            }
            return entry.ChallengeCode;
        }

        /// <summary>
        /// True only when authCode is the first four bytes of the HMAC-SHA256, keyed by the named
        /// key's pieces, over the live challenge code of configName.
        /// </summary>
        internal bool ValidateAuthorizationCode(string configName, uint authCode, string keyName)
        {
            ChallengeCodeEntry entry;
            if (!m_challenges.TryGetValue(configName, out entry) || entry.IsExpired)
                return false;

            if (!ChallengeCodeEntry.KeyExists(keyName) || !m_keysIF.ContainsKey(keyName) || !m_validators.ContainsKey(keyName))
                return false;

            int keyMask = ChallengeCodeEntry.GetKeyMask(keyName);
            int[] keyHI = KeyMangler.MangleIntegers(ChallengeCodeEntry.GetKeyHI(keyName), keyMask);
            byte[] keyBF = KeyMangler.MangleBytes(ChallengeCodeEntry.GetKeyBF(keyName), keyMask);

            byte[] key = keyHI.Concat(m_keysIF[keyName]).Concat(m_validators[keyName])
                .SelectMany(piece => BitConverter.GetBytes(piece))
                .Concat(m_keysBR[keyName]).Concat(keyBF).ToArray();

            using (HMACSHA256 hmac = new HMACSHA256(key))
            {
                byte[] hash = hmac.ComputeHash(BitConverter.GetBytes(entry.ChallengeCode));
                return authCode == BitConverter.ToUInt32(hash, 0);
            }
        }

        private static readonly AuthenticationService m_instance = new AuthenticationService();

        static private Dictionary<string, int[]> m_keysIF = new Dictionary<string, int[]>();
        static private Dictionary<string, byte[]> m_keysBR = new Dictionary<string, byte[]>();
        private Dictionary<string, int[]> m_validators = new Dictionary<string, int[]>();
        private Dictionary<string, ChallengeCodeEntry> m_challenges = new Dictionary<string, ChallengeCodeEntry>();
    }
}
