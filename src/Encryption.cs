/*
 * Decodes a Base64 value, unprotects it with DPAPI under the current user, and returns the result
 * as UTF-8 text; null or empty input gives an empty string.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Reflector
{
	internal class Encryption
	{
		public static string Decrypt(string value)
		{
			if ((value == null) || (value.Length == 0))
			{
				return string.Empty;
			}

			byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser);
			return Encoding.UTF8.GetString(data);
		}
	}
}
