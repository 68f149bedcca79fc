/*
 * Encrypts and decrypts strings with AES. The key is derived from a fixed salt plus the licence
 * installation identifier, and the IV is the same fixed vector on every call, so text encoded by
 * one installation decodes only with the same identifier. Codiere writes UTF-8 bytes through an
 * encrypting CryptoStream and returns Base64. Decodiere reverses each step. Both return "" for
 * empty input or any failure.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace brideTor {
    public static class VerschluesselungAES {
        /// <summary>
        /// Builds a 32-byte key by cycling through the UTF-8 bytes of the hashed salted identifier.
        /// A 32-character string maps one to one, and a shorter one repeats from its start.
        /// </summary>
        private static byte[] ErstelleSchluessel() {
            string saltedInstId = Tools.CreateMD5(salt + Lizenz.Installationskennung);
            byte[] key = new byte[32];
            byte[] sirra = Encoding.UTF8.GetBytes(saltedInstId);
            for (int s = 0; s < 32; s++) {
                key[s] = sirra[s%saltedInstId.Length];
            }
            return key;
        }

        /// <summary>
        /// Builds the same 16-byte vector every time from the index alone, rounded by
        /// Convert.ToByte. For example, index 3 gives 1.068, which becomes 1, and index 15 gives 5.
        /// Decodiere relies on this matching Codiere exactly.
        /// </summary>
        private static byte[] InitialisiereVector() {
            int vLen = 16;
            byte[] vector = new byte[vLen];
            for(byte i = 0; i < vLen; i++) {
                vector[i] = Convert.ToByte(i * 0.356);
            }
            return vector;
        }

        public static string Codiere(string clearText) {
            if(String.IsNullOrEmpty(clearText)) return "";
            try {
                using(var aesAlg = Aes.Create()) {
                    aesAlg.Key = ErstelleSchluessel();
                    aesAlg.IV = InitialisiereVector();
                    MemoryStream ms = new MemoryStream();
                    CryptoStream cs = new CryptoStream(ms, aesAlg.CreateEncryptor(), CryptoStreamMode.Write);
                    byte[] bytesToCrypt = Encoding.UTF8.GetBytes(clearText);
                    cs.Write(bytesToCrypt, 0, bytesToCrypt.Length);
                    // FlushFinalBlock writes the padded last block. The memory stream is read only
                    // after this, otherwise the output would be incomplete.
                    cs.FlushFinalBlock();
                    byte[] r = ms.ToArray();
                    ms.Close();
                    cs.Close();
                    return Convert.ToBase64String(r);
                }
            } catch {
                return "";
            }
        }

        /// <summary>
        /// Input that is not valid Base64, or that was encrypted under another key, throws and ends
        /// up as "".
        /// </summary>
        public static string Decodiere(string encryptedText) {
            if(String.IsNullOrEmpty(encryptedText)) return "";
            try {
                using(var aesAlg = Aes.Create()) {
                    aesAlg.Key = ErstelleSchluessel();
                    aesAlg.IV = InitialisiereVector();
                    MemoryStream ms = new MemoryStream();
                    CryptoStream cs = new CryptoStream(ms, aesAlg.CreateDecryptor(), CryptoStreamMode.Write);
                    byte[] bytesToCrypt = Convert.FromBase64String(encryptedText);
                    cs.Write(bytesToCrypt, 0, bytesToCrypt.Length);
                    cs.FlushFinalBlock();
                    byte[] r = ms.ToArray();
                    ms.Close();
                    cs.Close();
                    return Encoding.UTF8.GetString(r);
                }
            } catch {
                return "";
            }
        }

        /// <summary>
        /// Prepended to the installation identifier before hashing in ErstelleSchluessel.
        /// </summary>
        private static readonly string salt = "SALT_PLACEHOLDER";
    }
}
