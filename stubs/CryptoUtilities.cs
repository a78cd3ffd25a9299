// Stand-in for the suite's CryptoUtilities library, which is not in this repo and no registry
// serves: only the members that CommandUtils calls. Signs with HMAC-SHA256 under its own key.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using utilities;

namespace CryptoUtilities
{
    public class MBoxCipher
    {
        private static readonly MBoxCipher Instance = new MBoxCipher();
        private static readonly byte[] Key = Encoding.UTF8.GetBytes("CommandUtils stand-in signing key");

        /// <summary>
        /// The one shared instance.
        /// </summary>
        public static MBoxCipher GetInstance()
        {
            return Instance;
        }

        /// <summary>
        /// Base64 HMAC-SHA256 of the file's bytes, or null when the file can't be read.
        /// </summary>
        public string GetSignatureOfFileAsString(string filePath)
        {
            try
            {
                return Convert.ToBase64String(HMACSHA256.HashData(Key, File.ReadAllBytes(filePath)));
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("Signing failed on " + filePath + ": " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// True when the signature is the one the file's bytes give now.
        /// </summary>
        public bool VerifySignature(string filePath, string signature)
        {
            string expected = GetSignatureOfFileAsString(filePath);
            return expected != null && expected.Equals(signature);
        }
    }
}
