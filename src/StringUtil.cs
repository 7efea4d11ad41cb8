/*
 * Two static fallback helpers: ifNull returns valueIfNull only when the object is null; ifEmpty
 * also treats "" as missing, but whitespace such as " " is returned unchanged.
 */
namespace SQLIdl
{
	using System;

	/// <summary>
	/// Summary description for StringUtil
	/// </summary>
	public class StringUtil
	{
		public StringUtil()
		{
		}
		public static object ifNull(object objectToCheck,object valueIfNull)
		{
			object result=objectToCheck;
			if (objectToCheck==null)
			{
				result=valueIfNull;
			}
			return result;
		}
		public static string ifEmpty(string strToCheck,string valueIfNull)
		{
			string result=strToCheck;
			if (strToCheck==null || strToCheck.Equals(""))
			{
				result=valueIfNull;
			}
			return result;
		}

	}
}
