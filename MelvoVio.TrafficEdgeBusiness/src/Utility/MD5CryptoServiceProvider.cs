/*
 * Factory for this library's own MD5 type. The named overload accepts only the exact,
 * case-sensitive name "MD5" and throws NotSupportedException for any other.
 */
using System;

namespace MelvoVio.TrafficEdgeBusiness.Utility
{
	/// <summary>
    /// A stub for the real System.Security.Cryptography.MD5CryptoServiceProvider object
    /// </summary>
    public sealed class MD5CryptoServiceProvider
    {
        public static MD5 Create(String hashName)
        {
            if (hashName == "MD5")
                return new MD5();
            throw new NotSupportedException();
        }
        public static MD5 Create()
        {
            return new MD5();
        }

        private MD5CryptoServiceProvider()
        {
        }
    }
}
