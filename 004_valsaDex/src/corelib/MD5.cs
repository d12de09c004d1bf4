using System;

namespace corelib
{
    /// <summary>
    /// MD5 hash of a byte buffer, given as Base64 text (the same form as
    /// ConfigurationFileReader's CalculateHash).
    /// </summary>
    public sealed class MD5
    {
        public string CalculateHash(byte[] bytes)
        {
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                return Convert.ToBase64String(md5.ComputeHash(bytes));
            }
        }
    }
}
