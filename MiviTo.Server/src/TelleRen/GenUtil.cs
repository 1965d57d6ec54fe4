/*
 * Static string helpers behind the server's sync check. ParseVal slices a key; Sync and Desync
 * encrypt and decrypt with DES, carrying the ciphertext as Base64; DesyncFix stops a resource;
 * AlphaNumeric swaps each character for a neighbour. Every Sync or Desync call overwrites the
 * shared static key, and the 8-byte IV is fixed.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using CitizenFX.Core;
using CitizenFX.Core.Native;

namespace TelleRen {
    public class GenUtil {
        /// <summary>
        /// Replaced with the UTF-8 bytes of the key text on each Sync or Desync call.
        /// </summary>
        private static byte[] key = { };
        private static byte[] IV = { 0x12, 0x34, 0x56, 0x78, 0x90, 0xAB, 0xCD, 0xEF };

        public static string ParseVal(string key) {
            try {
                // Returns the four characters that start at index 4, so "abcd1234xyz" gives
                // "1234". Input that is null or shorter than 8 characters makes Substring throw,
                // and the method returns "".
                string bRval = key.Substring(4, 4);
                return bRval;
            } catch {
                return "";
            }
        }

        public static string Sync(string stringToEncrypt, string SEncryptionKey) {
            try {
                // DES needs an 8-byte key. Key text of any other UTF-8 length makes the encryptor
                // throw, and the method returns the exception message in place of ciphertext.
                key = Encoding.UTF8.GetBytes(SEncryptionKey);
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                byte[] inputByteArray = Encoding.UTF8.GetBytes(stringToEncrypt);
                MemoryStream ms = new MemoryStream();
                CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(key, IV), CryptoStreamMode.Write);
                cs.Write(inputByteArray, 0, inputByteArray.Length);
                cs.FlushFinalBlock();
                // Same input, key and IV always give the same Base64 output, which lets appsync
                // compare two results for equality.
                return Convert.ToBase64String(ms.ToArray());
            }
            catch (Exception e) {
                return e.Message;
            }
        }

        public static string Desync(string stringToDecrypt, string sEncryptionKey) {
            byte[] inputByteArray = new byte[stringToDecrypt.Length + 1];
            try {
                key = Encoding.UTF8.GetBytes(sEncryptionKey);
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                // Invalid Base64 or a key that does not match throws, and the exception message is
                // returned as if it were the plaintext.
                inputByteArray = Convert.FromBase64String(stringToDecrypt);
                MemoryStream ms = new MemoryStream();
                CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(key, IV), CryptoStreamMode.Write);
                cs.Write(inputByteArray, 0, inputByteArray.Length);
                cs.FlushFinalBlock();
                System.Text.Encoding encoding = System.Text.Encoding.UTF8;
                return encoding.GetString(ms.ToArray());
            }
            catch (System.Exception e) {
                return e.Message;
            }
        }

        /// <param name="rn">Resource Name</param>
        public static void DesyncFix(string rn) {
            // Stops the named resource through the platform API.
            API.StopResource(rn);
        }

        ///<summary>
        ///TelleRen AlphaNumeric
        ///</summary>
        ///<param name="v">String to encrypt</param>
        ///<example>
        ///<code>
        ///TelleRen.GenUtil.AlphaNumeric("321");
        ///</code>
        ///</example>
        ///<remarks>
        ///Encrypts the string
        ///</remarks>
        ///<returns>A numbered AlphaNumeric String of the string supplied</returns>
        public static string AlphaNumeric(string v) {
            // Returns "" for an empty input.
            string nV = "";
            if (v.Length > 0) {
                foreach (char c in v) {
                    if (IsNumeric(c.ToString())) {
                        // Each digit becomes its value minus one, written as text, so "3" gives
                        // "2" and "0" gives "-1". The documented example "321" becomes "210".
                        nV = nV + (int.Parse(c.ToString()) - 1);
                    }
                    else {
                        // Each letter becomes the character before it in the lookup string, so "b"
                        // gives "a" and "A" gives "z".
                        nV = nV + AlphaIndex(c.ToString());
                    }
                }
            }
            return nV;
        }

        public static bool IsNumeric(string val) {
            int i;
            return int.TryParse(val, out i);
        }

        public static string AlphaIndex(string l) {
            string t = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";
            // For "a" or a character not in the string, the start index is negative and Substring
            // throws.
            return t.Substring(t.IndexOf(l) - 1, 1);
        }
    }
}
