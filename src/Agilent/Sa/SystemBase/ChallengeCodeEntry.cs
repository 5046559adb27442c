/*
 * Keeps a static registry of named key pieces, storing each piece as KeyMangler returns it, and
 * models a challenge code that expires 15 minutes after it was last generated. AddKey ignores a
 * name that is already present, so the first registration wins. The getters return 0 or null for
 * unknown names. Each instance generates its code in the constructor, and GenerateChallengeCode
 * replaces both the code and its timestamp. ParseCode turns user text back into a code and uses 0
 * to signal failure.
 */
using Agilent.SA.LicenseHandler;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Diagnostics;

namespace Agilent.Sa.SystemBase
{
    internal sealed class ChallengeCodeEntry
    {
        internal static void AddKey(string name, int keyMask, int[] key_hi, byte[] key_bf)
        {
            // Duplicate names are silently ignored, so a later call cannot replace keys that are
            // already registered.
            if (!m_keys.ContainsKey(name))
                m_keys.Add(name, new MangledKeyPieces(name, keyMask, key_hi, key_bf));
        }

        internal static int GetKeyMask(string name)
        {
            // An unknown name also yields 0, so callers can't tell it from a registered mask of 0;
            // KeyExists settles that.
            if (!m_keys.ContainsKey(name))
                return 0;
            return m_keys[name].KeyMask;
        }
        internal static int[] GetKeyHI(string name)
        {
            if (!m_keys.ContainsKey(name))
                return null;
            return m_keys[name].KeyHI;
        }
        internal static byte[] GetKeyBF(string name)
        {
            if (!m_keys.ContainsKey(name))
                return null;
            return m_keys[name].KeyBF;
        }
        internal static bool KeyExists(string name)
        {
            return m_keys.ContainsKey(name);
        }
        internal static string[] KeyNames
        {
            get
            {
                // This copy of the list allows users of this method to
                // iterate without touching m_keys directly.
                return m_keys.Keys.ToArray();
            }
        }

        internal class MangledKeyPieces
        {
            internal string Name { get; private set; }
            internal int KeyMask { get; private set; }
            internal int[] KeyHI { get; private set; }
            internal byte[] KeyBF { get; private set; }

            public MangledKeyPieces(string name, int keyMask, int[] key_hi, byte[] key_bf)
            {
                Name = name;
                // The stored arrays are the KeyMangler results for this mask, and KeyMask keeps
                // that same mask beside them.
                KeyBF = KeyMangler.MangleBytes(key_bf, keyMask);
                KeyHI = KeyMangler.MangleIntegers(key_hi, keyMask);
                KeyMask = keyMask;
            }
        }


        /// <summary>
        /// Shared by all instances and keyed with the default, case-sensitive string comparer.
        /// </summary>
        static private Dictionary<string, MangledKeyPieces> m_keys = new Dictionary<string, ChallengeCodeEntry.MangledKeyPieces>();

        private const double ExpirationPeriod = 15;     // minutes

        public ChallengeCodeEntry(string name)
        {
            this._name = name;
            GenerateChallengeCode();
        }

        private string _name;
        private uint _code;
        private DateTime _lastGenerateTime;

        public uint GenerateChallengeCode()
        {
            // The code and the timestamp change together, so every new code gets a fresh 15-minute
            // window.
            _lastGenerateTime = DateTime.Now;
            _code = (uint)KeyMangler.GenericRandomSequence.Next(1, Int32.MaxValue);
            return _code;
        }
        public uint ChallengeCode
        {
            get 
            {
                return this._code;
            }
        }

        public bool IsExpired
        {
            get
            {
                // The test is strictly greater than, so at exactly 15.0 minutes the code is still
                // live; one generated at 10:00 expires just after 10:15.
                return (DateTime.Now - _lastGenerateTime).TotalMinutes > ExpirationPeriod;
            }
            internal set
            {
                // Setting the property can only force expiry: false does nothing, and an entry
                // that has already expired keeps its timestamp. It backdates by Round(15)+1 = 16
                // minutes, so the elapsed time exceeds 15 at once.
                if (value == true && IsExpired == false)
                    _lastGenerateTime = DateTime.Now.Subtract(new TimeSpan(0, (int)Math.Round(ExpirationPeriod) + 1, 0));
            }
        }

        internal string Name { get { return _name; } }

        internal DateTime ExpirationTime
        {
            // This uses the same period as IsExpired, so it is the instant after which IsExpired
            // turns true.
            get  { return _lastGenerateTime.AddMinutes(ExpirationPeriod);  }
        }

        /// <summary>
        /// Converts the given string to a unit32, or returns 0 on failure.
        /// </summary>
        /// <param name="codeText"></param>
        /// <returns></returns>
        public static uint ParseCode(string codeText)
        {
            const string header = "ChallengeCodeEntry";
            if (String.IsNullOrWhiteSpace(codeText))
            {
                Trace.WriteLine("ParseCode() Cannot parse a null/empty string", header);
                return 0;
            }

            uint answer = 0;
            // A valid "0" also returns 0, so it can't be told apart from a failed parse; text such
            // as "-5" or "4294967296" fails.
            if (!UInt32.TryParse(codeText, out answer))
            {
                Trace.WriteLine(String.Format("ParseCode() Failed to parse '{0}' as a uing", codeText), header);
                return 0;
            }

            return answer;
        }


        /// <summary>
        /// Used for tracing
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // For an entry named "Front", this gives "Front: 12345", with " Expired" appended only
            // once the code has expired.
            return String.Format("{0}: {1}{2}", _name, _code, (IsExpired ? " Expired" : ""));
        }

    }
}
