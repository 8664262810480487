using System;
using System.Text;

namespace MelvoVio.TrafficEdgeBusiness.Utility
{
	/// <summary>
	/// MD5 hashing of text, through the framework's own MD5.
	/// </summary>
	public sealed class MD5
	{
		/// <summary>
		/// Returns the MD5 of the UTF-8 bytes of text as 32 lower-case hex digits.
		/// </summary>
		public static string HashString(string text)
		{
			using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
			{
				byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text + ""));
				return BitConverter.ToString(hash).Replace("-", "").ToLower();
			}
		}
	}
}
