/*
 * Shortens a .NET type name for display by removing "System.", mapping Int32 and Int64 to "int"
 * and lowercasing the rest, so "System.String" gives "string".
 */
using System;

namespace AdaptersPlugin.Helpers
{
	public static class Helpers
	{
		public static string ToNormalizedType(this string typename)
		{
			typename = typename.Replace("System.", "");
			switch (typename)
			{
				case "Int64":
				case "Int32":
					typename = "int";
					break;
			}

			return typename.ToLower();
		}

	}
}
