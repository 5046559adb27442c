using System;
using System.Linq;
using System.Security.Cryptography;
using System.IO;
using Agilent.SA.LicenseHandler;

namespace Agilent.Sa.Module.Security
{
    //
    // Internal static class for our secure storage handling.
    // Our convention is to:
    //      There are two steps to secure our data: 
    //      1) Encrypt before we write it
    //      2) Embed a checksum before we write it.
    //
    // When reading our data back out, we do the opposite:
    //      1) Read checksum and data into buffers 
    //      2) Validate checksum
    //      3) Decrypt data into buffer
    //

    internal static class Encryption
    {
        /// <summary>
        /// MD5 hashes are always 16 bytes. Every checksummed buffer ends in exactly this many
        /// bytes, and callers strip this length back off.
        /// </summary>
        private const int mc_MD5ChecksumSize = 16;

        // AES should be more secure than Triple DES - and is a newer standard.
        private static AesCryptoServiceProvider m_AesCrypto;
        
        /// <summary>
        /// The IV is set once for the process from the first IV-length bytes of a constant, so the
        /// same key and data always give the same ciphertext. Array.Copy throws if the constant is
        /// shorter than the IV.
        /// </summary>
        static Encryption()
        {
            m_AesCrypto = new AesCryptoServiceProvider();

            // This is okay - since we're writing to an array of exact size of the IV. 
            byte[] iv = new byte[m_AesCrypto.IV.Length];
            Array.Copy(MangledKeyConstants.Key1_BR, iv, iv.Length);
            m_AesCrypto.IV = iv;
        }

        //
        // Public Static properties
        //
        public static int KeySize  { get { return m_AesCrypto.Key.Length; } }

        //
        // Public Static methods
        //
        public static byte[] GenerateKey()
        {
            // The new key also becomes the shared provider's current key, so KeySize and the
            // string methods see it until another key is set.
            m_AesCrypto.GenerateKey();
            return m_AesCrypto.Key;
        }

        // Encryption
        public static byte[] Encrypt(byte[] source, byte[] key)
        {
            // The caller's key is used only for this transform. The shared provider's Key is left
            // unchanged, unlike in EncryptString.
            ICryptoTransform encryptor = m_AesCrypto.CreateEncryptor(key, m_AesCrypto.IV);

            // There is an overhead, so the result is taken from the stream rather than a buffer of the source size
            byte[] result = new byte[source.Length];

            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                {
                    cryptoStream.Write(source, 0, source.Length);
                    // Closing the CryptoStream writes the final padded block. With the default
                    // PKCS7 padding, a 20-byte source gives 32 bytes and a 32-byte source gives
                    // 48.
                    cryptoStream.Close();
                }

                result = memoryStream.ToArray();
            }

            return result;
        }

        // Decryption
        public static byte[] Decrypt(byte[] source, byte[] key)
        {
            ICryptoTransform decryptor = m_AesCrypto.CreateDecryptor(key, m_AesCrypto.IV);
            // Decrypted data is never longer than the ciphertext, so a buffer of the source length
            // is large enough.
            byte[] result = new byte[source.Length];
            int length;

            using (MemoryStream memoryStream = new MemoryStream(source))
            {
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                {
                    // The returned count is the plaintext length used below to trim the buffer.
                    length = cryptoStream.Read(result, 0, source.Length);
                    cryptoStream.Close();
                }
            }

            // Resize to the bytes read - so that the 'expanded' encryption overhead is removed
            Array.Resize(ref result, length);

            return result;
        }

        // Encryption - string version
        public static byte[] EncryptString(string plainText, byte[] key)
        {
            // An empty string is rejected with the same exception as null.
            if (plainText == null || plainText.Length <= 0)
                throw new ArgumentNullException("plainText");

            if (key == null || key.Length <= 0)
                throw new ArgumentNullException("Key");

            // This replaces the shared provider's key, which later calls to KeySize and
            // CreateEncryptor without arguments will use.
            m_AesCrypto.Key = key;

            byte[] encryptedText;
            ICryptoTransform encryptor = m_AesCrypto.CreateEncryptor(m_AesCrypto.Key, m_AesCrypto.IV);
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                {
                    // Disposing the writer closes the crypto stream, which flushes the final block
                    // before ToArray reads the buffer. Text is written as UTF-8.
                    using (StreamWriter streamWriter = new StreamWriter(cryptoStream))
                    {
                        streamWriter.Write(plainText);
                    }

                    encryptedText = memoryStream.ToArray();
                }
            }

            return encryptedText;
        }
        
        // Decryption - string version
        public static string DecryptString(byte[] encryptedText, byte[] key)
        {
            if (encryptedText == null || encryptedText.Length <= 0)
                throw new ArgumentNullException("cipherText");

            if (key == null || key.Length <= 0)
                throw new ArgumentNullException("Key");

            string plainText = null;
            m_AesCrypto.Key = key;

            ICryptoTransform decryptor = m_AesCrypto.CreateDecryptor(m_AesCrypto.Key, m_AesCrypto.IV);
            using (MemoryStream memoryStream = new MemoryStream(encryptedText))
            {
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                {
                    using (StreamReader streamReader = new StreamReader(cryptoStream))
                    {   
                        // The reader's default UTF-8 decoding matches the writer in EncryptString.
                        plainText = streamReader.ReadToEnd();
                    }
                }
            }

            return plainText;
        }
        
        static byte[] ComputeChecksum(byte[] source)
        {
            MD5 md5 = MD5.Create();
            return md5.ComputeHash(source);
        }

        public static int ChecksumSize { get { return mc_MD5ChecksumSize; } }

        /// <summary>
        /// The result is the source bytes followed by their 16-byte MD5. For example, a 32-byte key
        /// becomes 48 bytes.
        /// </summary>
        public static byte[] EmbedChecksum(byte[] source)
        {
            byte[] checksum = ComputeChecksum(source);

            byte[] buf = new byte[source.Length + checksum.Length];
            Array.Copy(source, buf, source.Length);
            Array.Copy(checksum, 0, buf, source.Length, checksum.Length);

            return buf;            
        }

        /// <summary>
        /// The last 16 bytes are taken as the stored checksum. The input must be at least that
        /// long, or the array size below goes negative and throws.
        /// </summary>
        public static bool VerifyChecksum(byte[] bytestream)
        {
            bool bMatch = true;

            // The checksum occupies the last bytes, so the data part is
            // that much shorter than the stream.
            byte[] bytestreamWithoutChecksum = new byte[bytestream.Length - mc_MD5ChecksumSize];
            Array.Copy(bytestream, bytestreamWithoutChecksum, bytestreamWithoutChecksum.Length);

            byte[] embeddedChecksumFromStream = new byte[mc_MD5ChecksumSize];
            Array.Copy(bytestream, bytestreamWithoutChecksum.Length, embeddedChecksumFromStream, 0, mc_MD5ChecksumSize);
            
            byte[] streamChecksum = ComputeChecksum(bytestreamWithoutChecksum);


            if (embeddedChecksumFromStream.Length != streamChecksum.Length)
                return false;

            // The loop stops at the first differing byte. Any difference means the data or
            // checksum changed after EmbedChecksum.
            for (int i=0; i<embeddedChecksumFromStream.Length; i++)
            {
                // At the point of a mismatch, we can bail initially
                if (embeddedChecksumFromStream[i] != streamChecksum[i])
                {
                    bMatch = false;
                    break;
                }
            }

            return bMatch;
        }
    }
}
