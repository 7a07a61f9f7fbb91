/*
 * Reads typed values out of the three directory result containers from System.DirectoryServices
 * and its Protocols namespace: SearchResultAttributeCollection, PropertyCollection and
 * ResultPropertyCollection. Each public reader first calls the matching AttributeIsSet guard, then
 * takes the first non-null value of the attribute and hands it to a shared converter that switches
 * on the exact runtime type (string, byte[], int, long, DateTime or a COM object). Byte arrays are
 * treated as text: zero bytes are dropped, the rest is decoded as UTF-8 and then parsed as a
 * number or date where needed. The LAPS helpers build on these readers to classify a computer's
 * local administrator password as NotSet, Set or Expired, and ParseJSONPassword unpacks a small
 * JSON password record. No mutable state is shared; the only static field is a read-only date.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using zentenix.activedirectory.LDAP;
using zentenix.log;

namespace zentenix.activedirectory
{
	/// <summary>
	/// Static and internal, so its extension methods apply to the three collection types anywhere
	/// in this assembly where the namespace is imported.
	/// </summary>
	internal static class DomainPropertyReader
	{
		#region attribute is set
		/// <summary>
		/// Returns true only when the collection exists, contains the key, the key yields a
		/// non-null value list with at least one entry, and that first entry is non-null. The
		/// checks run in this order so that each later indexing step never touches a missing or
		/// empty list. Each failing check logs its own reason at Information level when
		/// logFailureReason is true; callers that probe for one of several alternatives pass false
		/// to keep the log quiet.
		/// </summary>
		public static bool AttributeIsSet(this SearchResultAttributeCollection attributes, string key, bool logFailureReason = true)
		{
			// Any exception thrown while reading the collection, COM or otherwise, becomes a false
			// result instead of propagating.
			try
			{
				if (attributes == null)
				{
					if (logFailureReason)
					{
						Log.Write("Attribute list is null, cannot check for attribute {0}.", LogCat.Information, key);
					}
					return false;
				}
				if (!attributes.Contains(key))
				{
					if (logFailureReason)
					{
						Log.Write("Attribute list does not contain {0} property or OVERLAPS doesn't have permission to read it.", LogCat.Information, key);
					}
					return false;
				}
				// The indexer is read again for each check; a key that Contains reports can still
				// give null here, and that counts as unset.
				if (attributes[key] == null)
				{
					if (logFailureReason)
					{
						Log.Write("{0} attribute is null or OVERLAPS doesn't have permission to read it.", LogCat.Information, key);
					}
					return false;
				}
				if (attributes[key].Count == 0)
				{
					if (logFailureReason)
					{
						Log.Write("{0} attribute exists but it is empty or OVERLAPS doesn't have permission to read it.", LogCat.Information, key);
					}
					return false;
				}
				// Only the first entry is tested. The Read methods below scan for the first
				// non-null value, but after this guard has passed that is always index 0.
				if (attributes[key][0] == null)
				{
					if (logFailureReason)
					{
						Log.Write("{0} attribute exists but it is null or OVERLAPS doesn't have permission to read it.", LogCat.Information, key);
					}
					return false;
				}
			}
			catch (COMException ex)
			{
				// With logging turned off, an exception here produces no log output at all, unlike
				// the PropertyCollection overload below.
				if (logFailureReason)
				{
					Log.WriteDebugException("Exception checking for attribute: {0}", ex, key);
				}
				return false;
			}
			catch (Exception ex)
			{
				if (logFailureReason)
				{
					Log.WriteDebugException("Exception checking for attribute: {0}", ex, key);
				}
				return false;
			}
			return true;
		}
		/// <summary>
		/// Same five-step test applied to a DirectoryEntry property cache; failure reasons are
		/// logged at Information level.
		/// </summary>
		public static bool AttributeIsSet(this PropertyCollection properties, string key, bool logFailureReason = true)
		{
			try
			{
				if (properties == null)
				{
					if (logFailureReason)
					{
						Log.Write("Property list is null, cannot check for property {0}.", LogCat.Information, key);
					}
					return false;
				}
				if (!properties.Contains(key))
				{
					if (logFailureReason)
					{
						Log.Write("Property list does not contain {0} property or OVERLAPS doesn't have permission to read it.", LogCat.Information, key);
					}
					return false;
				}
				if (properties[key] == null)
				{
					if (logFailureReason)
					{
						Log.Write("{0} property is null or OVERLAPS doesn't have permission to read it.", LogCat.Information, key);
					}
					return false;
				}
				if (properties[key].Count == 0)
				{
					if (logFailureReason)
					{
						Log.Write("{0} property exists but it is empty or OVERLAPS doesn't have permission to read it.", LogCat.Information, key);
					}
					return false;
				}
				if (properties[key][0] == null)
				{
					if (logFailureReason)
					{
						Log.Write("{0} property exists but it is null or OVERLAPS doesn't have permission to read it.", LogCat.Information, key);
					}
					return false;
				}
			}
			catch (COMException ex)
			{
				if (logFailureReason)
				{
					Log.WriteDebugException("Exception checking for attribute: {0}", ex, key);
				}
				else
				{
					Log.Write("Exception checking for attribute '{0}': {1}.", LogCat.Debug, key, ex.Message);
				}
				return false;
			}
			catch (Exception ex)
			{
				if (logFailureReason)
				{
					Log.WriteDebugException("Exception checking for attribute: {0}", ex, key);
				}
				else
				{
					Log.Write("Exception checking for attribute '{0}': {1}.", LogCat.Debug, key, ex.Message);
				}
				return false;
			}
			return true;
		}
		/// <summary>
		/// Same five-step test for a DirectorySearcher result row; failure reasons go to the
		/// Verbose category rather than Information.
		/// </summary>
		public static bool AttributeIsSet(this ResultPropertyCollection resultProperties, string key, bool logFailureReason = true)
		{
			try
			{
				if (resultProperties == null)
				{
					if (logFailureReason)
					{
						Log.Write("Result Property list is null, cannot check for property {0}.", LogCat.Verbose, key);
					}
					return false;
				}
				if (!resultProperties.Contains(key))
				{
					if (logFailureReason)
					{
						Log.Write("Result Property list does not contain {0} property or OVERLAPS doesn't have permission to read it.", LogCat.Verbose, key);
					}
					return false;
				}
				if (resultProperties[key] == null)
				{
					if (logFailureReason)
					{
						Log.Write("{0} result property is null or OVERLAPS doesn't have permission to read it.", LogCat.Verbose, key);
					}
					return false;
				}
				if (resultProperties[key].Count == 0)
				{
					if (logFailureReason)
					{
						Log.Write("{0} result property exists but it is empty or OVERLAPS doesn't have permission to read it.", LogCat.Verbose, key);
					}
					return false;
				}
				if (resultProperties[key][0] == null)
				{
					if (logFailureReason)
					{
						Log.Write("{0} result property exists but it is null or OVERLAPS doesn't have permission to read it.", LogCat.Verbose, key);
					}
					return false;
				}
			}
			catch (COMException ex)
			{
				if (logFailureReason)
				{
					Log.WriteDebugException("Exception checking for attribute: {0}", ex, key);
				}
				return false;
			}
			catch (Exception ex)
			{
				if (logFailureReason)
				{
					Log.WriteDebugException("Exception checking for attribute: {0}", ex, key);
				}
				return false;
			}
			return true;
		}
        #endregion
        #region dump property collection
        /// <summary>
        /// Writes each non-blank property name with its value count, then each value on its own
        /// indented line, all at Verbose level. A null collection produces only the header line,
        /// because the header is written before the null check.
        /// </summary>
        public static void DumpPropertyCollection(ResultPropertyCollection properties)
        {
            Log.Write("DumpPropertyCollection", LogCat.Verbose);
            if (properties == null)
            {
                return;
            }
            foreach (string text in properties.PropertyNames)
            {
                if (!string.IsNullOrWhiteSpace(text))
                {
                    Log.Write("  {0} ({1})", LogCat.Verbose, new object[]
                    {
                            text,
                            properties[text].Count
                    });
                    if (properties[text].Count > 0)
                    {
                        foreach (object obj in properties[text])
                        {
                            // Types are matched exactly, so anything not listed, such as a
                            // DateTime or a COM object, falls through to the last branch and is
                            // printed with its own ToString.
                            if (obj.GetType() == typeof(string))
                            {
                                Log.Write("     {0}", LogCat.Verbose, new object[]
                                {
                                        obj
                                });
                            }
                            else if (obj.GetType() == typeof(short))
                            {
                                // A short is widened to int before logging; the printed number
                                // does not change.
                                Log.Write("     {0}", LogCat.Verbose, new object[]
                                {
                                        (int)((short)obj)
                                });
                            }
                            else if (obj.GetType() == typeof(int))
                            {
                                Log.Write("     {0}", LogCat.Verbose, new object[]
                                {
                                        (int)obj
                                });
                            }
                            else if (obj.GetType() == typeof(long))
                            {
                                Log.Write("     {0}", LogCat.Verbose, new object[]
                                {
                                        (long)obj
                                });
                            }
                            else if (obj.GetType() == typeof(byte[]))
                            {
                                if (obj == null)
                                {
                                    Log.Write("     NULL", LogCat.Verbose);
                                }
                                else if ((obj as byte[]).Length == 0)
                                {
                                    Log.Write("     EMPTY", LogCat.Verbose);
                                }
                                else
                                {
                                    // Binary values are shown as text via
                                    // convertASCIIByteArrayToString. Example: bytes 0x31 0x32
                                    // print as 12, while binary data that is not text prints as
                                    // whatever UTF-8 decoding makes of it.
                                    Log.Write("     {0}", LogCat.Verbose, new object[]
                                    {
                                            convertASCIIByteArrayToString(obj as byte[])
                                    });
                                }
                            }
                            else
                            {
                                Log.Write("     {0}", LogCat.Verbose, new object[]
                                {
                                        obj
                                });
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Same listing for a DirectoryEntry property cache, with identical type handling.
        /// </summary>
        public static void DumpPropertyCollection(PropertyCollection properties)
        {
            Log.Write("DumpPropertyCollection", LogCat.Verbose);
            if (properties == null)
            {
                return;
            }
            foreach (string text in properties.PropertyNames)
            {
                if (!string.IsNullOrWhiteSpace(text))
                {
                    Log.Write("  {0} ({1})", LogCat.Verbose, new object[]
                    {
                            text,
                            properties[text].Count
                    });
                    if (properties[text].Count > 0)
                    {
                        foreach (object obj in properties[text])
                        {
                            if (obj.GetType() == typeof(string))
                            {
                                Log.Write("     {0}", LogCat.Verbose, new object[]
                                {
                                        obj
                                });
                            }
                            else if (obj.GetType() == typeof(short))
                            {
                                Log.Write("     {0}", LogCat.Verbose, new object[]
                                {
                                        (int)((short)obj)
                                });
                            }
                            else if (obj.GetType() == typeof(int))
                            {
                                Log.Write("     {0}", LogCat.Verbose, new object[]
                                {
                                        (int)obj
                                });
                            }
                            else if (obj.GetType() == typeof(long))
                            {
                                Log.Write("     {0}", LogCat.Verbose, new object[]
                                {
                                        (long)obj
                                });
                            }
                            else if (obj.GetType() == typeof(byte[]))
                            {
                                if (obj == null)
                                {
                                    Log.Write("     NULL", LogCat.Verbose);
                                }
                                else if ((obj as byte[]).Length == 0)
                                {
                                    Log.Write("     EMPTY", LogCat.Verbose);
                                }
                                else
                                {
                                    Log.Write("     {0}", LogCat.Verbose, new object[]
                                    {
                                            convertASCIIByteArrayToString(obj as byte[])
                                    });
                                }
                            }
                            else
                            {
                                Log.Write("     {0}", LogCat.Verbose, new object[]
                                {
                                        obj
                                });
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Same listing for LDAP protocol search attributes, walking AttributeNames instead of
        /// PropertyNames.
        /// </summary>
        public static void DumpPropertyCollection(SearchResultAttributeCollection attributes)
        {
            Log.Write("DumpPropertyCollection", LogCat.Verbose);
            if (attributes == null)
            {
                return;
            }
            foreach (string text in attributes.AttributeNames)
            {
                if (!string.IsNullOrWhiteSpace(text))
                {
                    Log.Write("  {0} ({1})", LogCat.Verbose, new object[]
                    {
                            text,
                            attributes[text].Count
                    });
                    if (attributes[text].Count > 0)
                    {
                        foreach (object obj in attributes[text])
                        {
                            if (obj.GetType() == typeof(string))
                            {
                                Log.Write("     {0}", LogCat.Verbose, new object[]
                                {
                                        obj
                                });
                            }
                            else if (obj.GetType() == typeof(short))
                            {
                                Log.Write("     {0}", LogCat.Verbose, new object[]
                                {
                                        (int)((short)obj)
                                });
                            }
                            else if (obj.GetType() == typeof(int))
                            {
                                Log.Write("     {0}", LogCat.Verbose, new object[]
                                {
                                        (int)obj
                                });
                            }
                            else if (obj.GetType() == typeof(long))
                            {
                                Log.Write("     {0}", LogCat.Verbose, new object[]
                                {
                                        (long)obj
                                });
                            }
                            else if (obj.GetType() == typeof(byte[]))
                            {
                                if (obj == null)
                                {
                                    Log.Write("     NULL", LogCat.Verbose);
                                }
                                else if ((obj as byte[]).Length == 0)
                                {
                                    Log.Write("     EMPTY", LogCat.Verbose);
                                }
                                else
                                {
                                    Log.Write("     {0}", LogCat.Verbose, new object[]
                                    {
                                            convertASCIIByteArrayToString(obj as byte[])
                                    });
                                }
                            }
                            else
                            {
                                Log.Write("     {0}", LogCat.Verbose, new object[]
                                {
                                        obj
                                });
                            }
                        }
                    }
                }
            }
        }
        #endregion
        #region read properties
        /// <summary>
        /// Returns null when the attribute is unset; otherwise converts the first non-null value
        /// with ParseDateTimeFromObject. This overload does not filter out the 1601 or MinValue
        /// dates, and a value of an unrecognised type makes the converter throw
        /// InvalidCastException out to the caller.
        /// </summary>
        public static DateTime? ReadDateTime(this ResultPropertyCollection properties, string propertyName)
		{
			if (!DomainPropertyReader.AttributeIsSet(properties, propertyName, true))
			{
				return null;
			}
			// Walks the values to the first non-null one; a multi-valued attribute therefore
			// yields only its first usable value.
			IEnumerator enumerator = properties[propertyName].GetEnumerator();
			object obj = null;
			while (enumerator.MoveNext())
			{
				if (enumerator.Current != null)
				{
					obj = enumerator.Current;
					break;
				}
			}
			if (obj == null)
			{
				return null;
			}
			return ParseDateTimeFromObject(obj);
		}
		/// <summary>
		/// Same as the ResultPropertyCollection overload, for a DirectoryEntry property cache; no
		/// sentinel dates are filtered.
		/// </summary>
		public static DateTime? ReadDateTime(this PropertyCollection properties, string propertyName)
		{
			if (!DomainPropertyReader.AttributeIsSet(properties, propertyName, true))
			{
				return null;
			}
			IEnumerator enumerator = properties[propertyName].GetEnumerator();
			object obj = null;
			while (enumerator.MoveNext())
			{
				if (enumerator.Current != null)
				{
					obj = enumerator.Current;
					break;
				}
			}
			if (obj == null)
			{
				return null;
			}
			return ParseDateTimeFromObject(obj);
		}
		/// <summary>
		/// Unlike the other two collection overloads, this one also turns DateTime.MinValue and
		/// 1601-01-01 00:00:00 into null, so those values read the same as an unset attribute.
		/// </summary>
		public static DateTime? ReadDateTime(this SearchResultAttributeCollection attributes, string attributeName)
		{
			if (!DomainPropertyReader.AttributeIsSet(attributes, attributeName, true))
			{
				return null;
			}
			IEnumerator enumerator = attributes[attributeName].GetEnumerator();
			object obj = null;
			while (enumerator.MoveNext())
			{
				if (enumerator.Current != null)
				{
					obj = enumerator.Current;
					break;
				}
			}
			if (obj == null)
			{
				return null;
			}
			DateTime? result = ParseDateTimeFromObject(obj);
			// DateTime equality compares ticks only and ignores Kind. Example: a string value that
			// parses to 1601-01-01 00:00:00 matches here and comes back as null.
			if (result != null && (result == DateTime.MinValue || result == new DateTime(1601, 1, 1, 0, 0, 0)))
			{
				return null;
			}
			return result;
		}
		/// <summary>
		/// Applies the same sentinel filtering as the SearchResultAttributeCollection overload to a
		/// value that has already been taken out of a collection.
		/// </summary>
		private static DateTime? ReadDateTime(object dateTimeObject)
		{
			DateTime? result = ParseDateTimeFromObject(dateTimeObject);
			if (result != null && (result == DateTime.MinValue || result == new DateTime(1601, 1, 1, 0, 0, 0)))
			{
				return null;
			}
			return result;
		}
		/// <summary>
		/// Prefers mail. Only when mail is missing or blank does it fall back to userPrincipalName,
		/// and then only if that value contains an @. Example: mail unset and a UPN of the form
		/// name@domain gives that UPN; a UPN without @ gives null.
		/// </summary>
		public static string ReadEmail(this SearchResultAttributeCollection attributes)
		{
			string text = null;
			// A missing mail attribute logs its reason here, because this guard passes true for
			// logging.
			if (DomainPropertyReader.AttributeIsSet(attributes, "mail", true))
			{
				text = DomainPropertyReader.ReadString(attributes, "mail");
			}
			if (string.IsNullOrWhiteSpace(text) && DomainPropertyReader.AttributeIsSet(attributes, "userPrincipalName", true))
			{
				string text2 = DomainPropertyReader.ReadString(attributes, "userPrincipalName");
				if (!string.IsNullOrWhiteSpace(text2) && text2.Contains("@"))
				{
					text = text2;
				}
			}
			return text;
		}
		/// <summary>
		/// Same mail-then-UPN fallback for a DirectorySearcher result row.
		/// </summary>
		public static string ReadEmail(this ResultPropertyCollection properties)
		{
			string text = null;
			if (DomainPropertyReader.AttributeIsSet(properties, "mail", true))
			{
				text = DomainPropertyReader.ReadString(properties, "mail");
			}
			if (string.IsNullOrWhiteSpace(text) && DomainPropertyReader.AttributeIsSet(properties, "userPrincipalName", true))
			{
				string text2 = DomainPropertyReader.ReadString(properties, "userPrincipalName");
				if (!string.IsNullOrWhiteSpace(text2) && text2.Contains("@"))
				{
					text = text2;
				}
			}
			return text;
		}
		/// <summary>
		/// Returns the GUID as a string: a byte[] value goes through the Guid(byte[]) constructor
		/// and is formatted in standard hyphenated form, and a string value is returned unchanged.
		/// Returns null when the attribute is unset.
		/// </summary>
		public static string ReadGUID(this SearchResultAttributeCollection attributes, string attributeName)
		{
			if (!DomainPropertyReader.AttributeIsSet(attributes, attributeName, true))
			{
				return null;
			}
			IEnumerator enumerator = attributes[attributeName].GetEnumerator();
			object obj = null;
			while (enumerator.MoveNext())
			{
				if (enumerator.Current != null)
				{
					obj = enumerator.Current;
					break;
				}
			}
			if (obj == null)
			{
				return null;
			}
			return parseGuidFromObject(obj);
		}
		/// <summary>
		/// Same GUID conversion for a DirectoryEntry property cache.
		/// </summary>
		public static string ReadGUID(this PropertyCollection properties, string propertyName)
		{
			if (!DomainPropertyReader.AttributeIsSet(properties, propertyName, true))
			{
				return null;
			}
			IEnumerator enumerator = properties[propertyName].GetEnumerator();
			object obj = null;
			while (enumerator.MoveNext())
			{
				if (enumerator.Current != null)
				{
					obj = enumerator.Current;
					break;
				}
			}
			if (obj == null)
			{
				return null;
			}
			return parseGuidFromObject(obj);
		}
		/// <summary>
		/// Same GUID conversion for a DirectorySearcher result row.
		/// </summary>
		public static string ReadGUID(this ResultPropertyCollection properties, string propertyName)
		{
			if (!DomainPropertyReader.AttributeIsSet(properties, propertyName, true))
			{
				return null;
			}
			IEnumerator enumerator = properties[propertyName].GetEnumerator();
			object obj = null;
			while (enumerator.MoveNext())
			{
				if (enumerator.Current != null)
				{
					obj = enumerator.Current;
					break;
				}
			}
			if (obj == null)
			{
				return null;
			}
			return parseGuidFromObject(obj);
		}
		/// <summary>
		/// Returns 0 both when the attribute is unset and when it holds 0 or text that is not a
		/// number, so callers cannot tell these cases apart from the result alone.
		/// </summary>
		public static int ReadInt32(this SearchResultAttributeCollection attributes, string attributeName)
		{
			if (!DomainPropertyReader.AttributeIsSet(attributes, attributeName, true))
			{
				return 0;
			}
			IEnumerator enumerator = attributes[attributeName].GetEnumerator();
			object obj = null;
			while (enumerator.MoveNext())
			{
				if (enumerator.Current != null)
				{
					obj = enumerator.Current;
					break;
				}
			}
			if (obj == null)
			{
				return 0;
			}
			return parseInt32FromObject(obj);
		}
		/// <summary>
		/// Same Int32 rules for a DirectorySearcher result row.
		/// </summary>
		public static int ReadInt32(this ResultPropertyCollection properties, string propertyName)
		{
			if (!DomainPropertyReader.AttributeIsSet(properties, propertyName, true))
			{
				return 0;
			}
			IEnumerator enumerator = properties[propertyName].GetEnumerator();
			object obj = null;
			while (enumerator.MoveNext())
			{
				if (enumerator.Current != null)
				{
					obj = enumerator.Current;
					break;
				}
			}
			if (obj == null)
			{
				return 0;
			}
			return parseInt32FromObject(obj);
		}
		/// <summary>
		/// Same pattern as ReadInt32, but through parseInt64FromObject, which also accepts COM
		/// objects exposing HighPart and LowPart. An unset attribute gives 0.
		/// </summary>
		public static long ReadInt64(this SearchResultAttributeCollection attributes, string attributeName)
		{
			if (!DomainPropertyReader.AttributeIsSet(attributes, attributeName, true))
			{
				return 0L;
			}
			IEnumerator enumerator = attributes[attributeName].GetEnumerator();
			object obj = null;
			while (enumerator.MoveNext())
			{
				if (enumerator.Current != null)
				{
					obj = enumerator.Current;
					break;
				}
			}
			if (obj == null)
			{
				return 0L;
			}
			// The false argument lets a COM value be split into its halves once; any failure there
			// surfaces as InvalidCastException.
			return parseInt64FromObject(obj, false);
		}
		public static long ReadInt64(this ResultPropertyCollection properties, string propertyName)
		{
			if (!DomainPropertyReader.AttributeIsSet(properties, propertyName, true))
			{
				return 0L;
			}
			IEnumerator enumerator = properties[propertyName].GetEnumerator();
			object obj = null;
			while (enumerator.MoveNext())
			{
				if (enumerator.Current != null)
				{
					obj = enumerator.Current;
					break;
				}
			}
			if (obj == null)
			{
				return 0L;
			}
			return parseInt64FromObject(obj, false);
		}
		/// <summary>
		/// Same Int64 rules for a DirectoryEntry property cache, where large integers can arrive as
		/// COM objects.
		/// </summary>
		public static long ReadInt64(this PropertyCollection properties, string propertyName)
		{
			if (!DomainPropertyReader.AttributeIsSet(properties, propertyName, true))
			{
				return 0L;
			}
			IEnumerator enumerator = properties[propertyName].GetEnumerator();
			object obj = null;
			while (enumerator.MoveNext())
			{
				if (enumerator.Current != null)
				{
					obj = enumerator.Current;
					break;
				}
			}
			if (obj == null)
			{
				return 0L;
			}
			return parseInt64FromObject(obj, false);
		}
		/// <summary>
		/// All three outputs start as empty strings, so every false return, whether for blank input
		/// or a parse failure, leaves them empty.
		/// </summary>
		public static bool ParseJSONPassword(string jsonString, out string accountName, out string updateTimestamp, out string password)
		{
			accountName = "";
			updateTimestamp = "";
			password = "";
			if (string.IsNullOrWhiteSpace(jsonString))
			{
				return false;
			}
			try
			{
				// The serializer maps the JSON keys n, t and p onto the LAPSPasswordDataStructure
				// fields. A key missing from the JSON leaves its field null, and the method still
				// returns true with that null in the output.
				DataContractJsonSerializer dataContractJsonSerializer = new DataContractJsonSerializer(typeof(LAPSPasswordDataStructure));
				using (MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(jsonString)))
				{
					// Malformed JSON makes ReadObject throw. The outputs are assigned only after a
					// successful read, so the catch below returns false with all three still
					// empty.
					LAPSPasswordDataStructure lapspasswordDataStructure = (LAPSPasswordDataStructure)dataContractJsonSerializer.ReadObject(memoryStream);
					accountName = lapspasswordDataStructure.AccountName;
					updateTimestamp = lapspasswordDataStructure.UpdateTimestamp;
					password = lapspasswordDataStructure.Password;
					return true;
				}
			}
			catch (Exception e)
			{
				Log.WriteException("Exception parsing password data.", e);
				return false;
			}
		}
		/// <summary>
		/// Returns the first non-null value only when it is exactly a byte[]; any other type gives
		/// null, because the private overload is called with throwOnFail set to false.
		/// </summary>
		public static byte[] ReadByteArray(this SearchResultAttributeCollection attributes, string attributeName)
		{
			if (!DomainPropertyReader.AttributeIsSet(attributes, attributeName, true))
			{
				return null;
			}
			IEnumerator enumerator = attributes[attributeName].GetEnumerator();
			object obj = null;
			while (enumerator.MoveNext())
			{
				if (enumerator.Current != null)
				{
					obj = enumerator.Current;
					break;
				}
			}
			if (obj == null)
			{
				return null;
			}
			return DomainPropertyReader.ReadByteArray(obj, false);
		}
		public static byte[] ReadByteArray(this ResultPropertyCollection properties, string propertyName)
		{
			if (!DomainPropertyReader.AttributeIsSet(properties, propertyName, true))
			{
				return null;
			}
			IEnumerator enumerator = properties[propertyName].GetEnumerator();
			object obj = null;
			while (enumerator.MoveNext())
			{
				if (enumerator.Current != null)
				{
					obj = enumerator.Current;
					break;
				}
			}
			if (obj == null)
			{
				return null;
			}
			return DomainPropertyReader.ReadByteArray(obj, false);
		}
		public static byte[] ReadByteArray(this PropertyCollection properties, string propertyName)
		{
			if (!DomainPropertyReader.AttributeIsSet(properties, propertyName, true))
			{
				return null;
			}
			IEnumerator enumerator = properties[propertyName].GetEnumerator();
			object obj = null;
			while (enumerator.MoveNext())
			{
				if (enumerator.Current != null)
				{
					obj = enumerator.Current;
					break;
				}
			}
			if (obj == null)
			{
				return null;
			}
			return DomainPropertyReader.ReadByteArray(obj, false);
		}
		/// <summary>
		/// The cast returns the same array object the enumerator produced.
		/// </summary>
		private static byte[] ReadByteArray(object byteArray, bool throwOnFail = false)
		{
			if (byteArray.GetType() == typeof(byte[]))
			{
				return (byte[])byteArray;
			}
			// With throwOnFail true, an unexpected type raises InvalidCastException naming the
			// type; every caller in this class passes false.
			if (throwOnFail)
			{
				throw new InvalidCastException(string.Format("Property is of unrecognised type {0} and cannot be cast to byte array.", byteArray.GetType().FullName));
			}
			return null;
		}
		/// <summary>
		/// Returns null when the attribute is unset. A byte[] value is decoded to text with zero
		/// bytes removed and whitespace trimmed, a string is returned as stored, and any other type
		/// throws InvalidCastException out of this method.
		/// </summary>
		public static string ReadString(this SearchResultAttributeCollection attributes, string attributeName)
		{
			if (!DomainPropertyReader.AttributeIsSet(attributes, attributeName, true))
			{
				return null;
			}
			IEnumerator enumerator = attributes[attributeName].GetEnumerator();
			object obj = null;
			while (enumerator.MoveNext())
			{
				if (enumerator.Current != null)
				{
					obj = enumerator.Current;
					break;
				}
			}
			if (obj == null)
			{
				return null;
			}
			return ParseStringFromObject(obj);
		}
		/// <summary>
		/// Same string rules for a DirectorySearcher result row.
		/// </summary>
		public static string ReadString(this ResultPropertyCollection properties, string propertyName)
		{
			if (!DomainPropertyReader.AttributeIsSet(properties, propertyName, true))
			{
				return null;
			}
			IEnumerator enumerator = properties[propertyName].GetEnumerator();
			object obj = null;
			while (enumerator.MoveNext())
			{
				if (enumerator.Current != null)
				{
					obj = enumerator.Current;
					break;
				}
			}
			if (obj == null)
			{
				return null;
			}
			return ParseStringFromObject(obj);
		}
		/// <summary>
		/// Same string rules for a DirectoryEntry property cache.
		/// </summary>
		public static string ReadString(this PropertyCollection properties, string propertyName)
		{
			if (!DomainPropertyReader.AttributeIsSet(properties, propertyName, true))
			{
				return null;
			}
			IEnumerator enumerator = properties[propertyName].GetEnumerator();
			object obj = null;
			while (enumerator.MoveNext())
			{
				if (enumerator.Current != null)
				{
					obj = enumerator.Current;
					break;
				}
			}
			if (obj == null)
			{
				return null;
			}
			return ParseStringFromObject(obj);
		}
		/// <summary>
		/// Gives a value that has already been extracted the same conversion rules as the
		/// collection readers.
		/// </summary>
		private static string ReadString(object stringObject)
		{
			return ParseStringFromObject(stringObject);
		}
		/// <summary>
		/// Reads distinguishedName as text; a missing or blank value gives null. Otherwise the text
		/// is parsed with LdapPath and its Path is returned through ToString(false). The
		/// stripServerInfo argument is not read in this body.
		/// </summary>
		public static string ReadDistinguishedName(this ResultPropertyCollection properties, bool stripServerInfo = true)
		{
			string text = DomainPropertyReader.ReadString(properties, "distinguishedName");
			if (string.IsNullOrWhiteSpace(text))
			{
				return null;
			}
			LdapPath ldapPath = new LdapPath(text, LdapParseFlag.None);
			return ldapPath.Path.ToString(false);
		}
		/// <summary>
		/// Same distinguished-name handling for a DirectoryEntry property cache.
		/// </summary>
		public static string ReadDistinguishedName(this PropertyCollection properties, bool stripServerInfo = true)
		{
			string text = DomainPropertyReader.ReadString(properties, "distinguishedName");
			if (string.IsNullOrWhiteSpace(text))
			{
				return null;
			}
			LdapPath ldapPath = new LdapPath(text, LdapParseFlag.None);
			return ldapPath.Path.ToString(false);
		}
		#endregion
		#region convert ascii property collection

		/// <summary>
		/// The FILETIME epoch, with unspecified Kind; it is the same instant the date readers
		/// compare against when they discard sentinel dates.
		/// </summary>
		public static readonly DateTime MinFileTime = new DateTime(1601, 1, 1, 0, 0, 0);

		/// <summary>
		/// Decodes the bytes as text and parses it with int.TryParse. Text that is not an integer
		/// or does not fit in Int32 gives 0. Example: bytes spelling 42 give 42; bytes spelling
		/// 3000000000 give 0.
		/// </summary>
		private static int convertASCIIByteArrayToInt32(byte[] data)
		{
			try
			{
				string s = DomainPropertyReader.convertASCIIByteArrayToString(data);
				int result = 0;
				// If the decode step returned null, TryParse fails here and the result is 0.
				if (!int.TryParse(s, out result))
				{
					return 0;
				}
				return result;
			}
			catch (Exception e)
			{
				Log.WriteException("Exception converting data.", e);
				return 0;
			}
		}
		/// <summary>
		/// Int64 version of the same decode-then-parse step; the wider range lets FILETIME values
		/// stored as decimal text fit.
		/// </summary>
		private static long convertASCIIByteArrayToInt64(byte[] data)
		{
			try
			{
				string s = DomainPropertyReader.convertASCIIByteArrayToString(data);
				long result = 0L;
				if (!long.TryParse(s, out result))
				{
					return 0L;
				}
				return result;
			}
			catch (Exception e)
			{
				Log.WriteException("Exception converting data.", e);
				return 0L;
			}
		}
		/// <summary>
		/// Removes every zero byte, wherever it occurs, then decodes the rest as UTF-8 and trims
		/// surrounding whitespace. Example: bytes 0x31 0x32 0x00 become 12. A null array makes the
		/// LINQ query throw; that is logged and null is returned.
		/// </summary>
		private static string convertASCIIByteArrayToString(byte[] data)
		{
			try
			{
				data = (from x in data
						where x > 0
						select x).ToArray<byte>();
				return Encoding.UTF8.GetString(data).Trim();
			}
			catch (Exception e)
			{
				Log.WriteException("Exception converting data.", e);
				return null;
			}
		}
		/// <summary>
		/// Treats the value as a Windows FILETIME, counted in 100-nanosecond intervals since
		/// 1601-01-01 UTC, and returns a UTC DateTime. Example: 10,000,000 becomes 1601-01-01
		/// 00:00:01 UTC.
		/// </summary>
		private static DateTime? TicksToDateTime(long ticks)
		{
			// Zero, negative values and long.MaxValue return null at once. long.MaxValue lies
			// beyond DateTime's range, so testing for it here keeps it from reaching
			// FromFileTimeUtc, which would throw.
			if (ticks <= 0L || ticks == 9223372036854775807L)
			{
				return null;
			}
			try
			{
				return new DateTime?(DateTime.FromFileTimeUtc(ticks));
			}
			catch (Exception e)
			{
				// Any other out-of-range value makes FromFileTimeUtc throw; the failure is logged
				// with the number and null is returned.
				Log.WriteException("Exception converting {0} to file time.", e, ticks);
			}
			return null;
		}
		#endregion
		#region data converters
		/// <summary>
		/// Chooses a conversion by exact runtime type. A DateTime is returned as is; a long is
		/// taken as a FILETIME; a byte[] is read as the decimal text of a FILETIME; a string is
		/// parsed as a date; a COM object is joined from its two 32-bit halves and then taken as a
		/// FILETIME. Null gives null, and any other type throws InvalidCastException, which the
		/// LAPS state methods catch.
		/// </summary>
		public static DateTime? ParseDateTimeFromObject(object property)
		{
			if (property == null)
			{
				return null;
			}
			if (property.GetType() == typeof(DateTime))
			{
				return new DateTime?((DateTime)property);
			}
			if (property.GetType() == typeof(byte[]))
			{
				// Example: bytes spelling 10000000 become the number 10,000,000 and then
				// 1601-01-01 00:00:01 UTC. Text that is not a number becomes 0 and therefore null.
				return DomainPropertyReader.TicksToDateTime(DomainPropertyReader.convertASCIIByteArrayToInt64((byte[])property));
			}
			if (property.GetType() == typeof(long))
			{
				return DomainPropertyReader.TicksToDateTime((long)property);
			}
			if (property.GetType() == typeof(string))
			{
				// DateTime.TryParse uses the current culture, so the same text can parse
				// differently under different regional settings. A failed parse gives null rather
				// than an exception.
				DateTime dateTime = DateTime.MinValue;
				if (DateTime.TryParse((string)property, out dateTime))
				{
					return new DateTime?(dateTime);
				}
				return null;
			}
			else
			{
				// Late-bound COM wrappers report this type name, so a name comparison is used. A
				// failure inside parseInt64FromObject reaches the caller as InvalidCastException.
				if (property.GetType().FullName == "System.__ComObject")
				{
					return DomainPropertyReader.TicksToDateTime(DomainPropertyReader.parseInt64FromObject(property, false));
				}
				throw new InvalidCastException(string.Format("Property is of unrecognised type {0} and cannot be converted to DateTime", property.GetType().FullName));
			}
		}
		/// <summary>
		/// Reads the value as 100-nanosecond units after 1601-01-01 UTC, but first divides by
		/// 10,000 to get whole milliseconds, dropping any finer precision. Example: 864,000,000,000
		/// becomes 86,400,000 ms, giving 1601-01-02 00:00:00 UTC. Zero and negative values are not
		/// screened here as they are in TicksToDateTime, and a result outside DateTime's range
		/// makes AddMilliseconds throw.
		/// </summary>
		public static DateTime PasswordExpiryToDateTime(long expiryValue)
		{
			DateTime dateTime = new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			expiryValue /= 10000L;
			return dateTime.AddMilliseconds((double)expiryValue);
		}
		/// <summary>
		/// Callers pass only non-null values. The Guid(byte[]) constructor needs exactly 16 bytes
		/// and throws ArgumentException for any other length. Other types throw
		/// InvalidCastException.
		/// </summary>
		private static string parseGuidFromObject(object property)
		{
			if (property.GetType() == typeof(byte[]))
			{
				return new Guid((byte[])property).ToString();
			}
			if (property.GetType() == typeof(string))
			{
				return property.ToString();
			}
			throw new InvalidCastException(string.Format("Property is of unrecognised type {0} and cannot be converted to GUID", property.GetType().FullName));
		}
		/// <summary>
		/// Accepts an exact int, a byte[] holding decimal text, or a string. Text that is not a
		/// number gives 0, because TryParse leaves its out value at 0. A long or any other type
		/// throws InvalidCastException.
		/// </summary>
		private static int parseInt32FromObject(object property)
		{
			if (property == null)
			{
				return 0;
			}
			if (property.GetType() == typeof(byte[]))
			{
				return DomainPropertyReader.convertASCIIByteArrayToInt32((byte[])property);
			}
			if (property.GetType() == typeof(int))
			{
				return (int)property;
			}
			if (property.GetType() == typeof(string))
			{
				int result = 0;
				// The TryParse result is ignored on purpose here; the out value alone decides the
				// return, 0 on failure.
				int.TryParse((string)property, out result);
				return result;
			}
			throw new InvalidCastException(string.Format("Property is of unrecognised type {0} and cannot be converted to Int32", property.GetType().FullName));
		}
		/// <summary>
		/// Accepts a long, a byte[] holding decimal text, a string, or a COM object exposing
		/// HighPart and LowPart. comObjectTryAgain marks the recursive call made after a COM object
		/// has been joined into a long, and it blocks a second COM attempt.
		/// </summary>
		private static long parseInt64FromObject(object property, bool comObjectTryAgain = false)
		{
			if (property == null)
			{
				return 0L;
			}
			if (property.GetType() == typeof(long))
			{
				return (long)property;
			}
			if (property.GetType() == typeof(byte[]))
			{
				return DomainPropertyReader.convertASCIIByteArrayToInt64((byte[])property);
			}
			if (property.GetType() == typeof(string))
			{
				long result = 0L;
				long.TryParse((string)property, out result);
				return result;
			}
			if (property.GetType().FullName == "System.__ComObject" && !comObjectTryAgain)
			{
				try
				{
					// Both halves are read by late-bound reflection, because the COM wrapper
					// offers no compile-time type here.
					object value = property.GetType().InvokeMember("LowPart", BindingFlags.GetProperty, null, property, null);
					long num = Convert.ToInt64(property.GetType().InvokeMember("HighPart", BindingFlags.GetProperty, null, property, null)) << 32;
					// LowPart arrives as a signed 32-bit value; going through uint keeps its bit
					// pattern in the range 0 to 4294967295 instead of sign-extending it. Example:
					// HighPart 1 and LowPart -1 give 4294967296 + 4294967295 = 8589934591, whereas
					// adding a signed -1 would give 4294967295.
					long num2 = (long)unchecked((uint)Convert.ToInt32(value));
					// The joined value is a boxed long, so the recursive call returns it straight
					// from the long branch.
					return DomainPropertyReader.parseInt64FromObject(num + num2, true);
				}
				catch (InvalidCastException)
				{
					// An InvalidCastException from Convert is passed on unchanged. Every other
					// failure is logged and wrapped in InvalidCastException, so callers need to
					// catch only that one type.
					throw;
				}
				catch (Exception ex)
				{
					Log.WriteException("Exception attempting to handle COM object.", ex);
					throw new InvalidCastException("COM Exception", ex);
				}
			}
			// Reached for unrecognised types and for a COM object on the retry path; the message
			// includes the value's ToString text.
			throw new InvalidCastException(string.Format("Property is of unrecognised type {0} and cannot be converted to Int64. Value is \"{1}\"", property.GetType().FullName, property.ToString()));
		}
		/// <summary>
		/// Null gives null. A byte[] is decoded with zero bytes stripped and the result trimmed, a
		/// string is returned as is, and any other type throws InvalidCastException.
		/// </summary>
		public static string ParseStringFromObject(object property)
		{
			if (property == null)
			{
				return null;
			}
			if (property.GetType() == typeof(byte[]))
			{
				return DomainPropertyReader.convertASCIIByteArrayToString((byte[])property);
			}
			if (property.GetType() == typeof(string))
			{
				return property.ToString();
			}
			throw new InvalidCastException(string.Format("Property is of unrecognised type {0} and cannot be cast to string.", property.GetType().FullName));
		}
		#endregion
		#region state property collection
		/// <summary>
		/// Result of the LAPS checks: NotSet when the attributes are missing or could not be read
		/// or converted, Expired when the expiry time is past or present but reads as null, and Set
		/// when it lies in the future.
		/// </summary>
		public enum LAPSPasswordState
		{
			NotSet,
			Set,
			Expired
		}
		/// <summary>
		/// Classifies an expiry time that has already been read. Null is logged and gives NotSet, a
		/// time earlier than the current UTC clock gives Expired, and anything else, including a
		/// time equal to now, gives Set. The comparison ignores Kind, so the value is compared as
		/// if it were UTC.
		/// </summary>
		public static LAPSPasswordState CheckIfLAPSPasswordHasExpiredAndLogErrors(DateTime? msMcsAdmPwdExpirationTime, string path)
		{
			if (msMcsAdmPwdExpirationTime == null)
			{
				Log.Write("Computer ms-Mcs-AdmPwdExpirationTime property is null or OVERLAPS doesn't have permission to read it: {0}", LogCat.Information, path);
				return LAPSPasswordState.NotSet;
			}
			if (msMcsAdmPwdExpirationTime.Value < DateTime.UtcNow)
			{
				return LAPSPasswordState.Expired;
			}
			return LAPSPasswordState.Set;
		}
		/// <summary>
		/// Checks a DirectoryEntry property cache in three stages. At least one of the three
		/// password attributes must be set, then at least one of the two expiry attributes; if
		/// either stage fails the result is NotSet. The chosen expiry time is then compared with
		/// the current UTC time.
		/// </summary>
		public static LAPSPasswordState GetLAPSPasswordState(this PropertyCollection properties, string path, bool logErrors = true)
		{
			try
			{
				// The && chain stops at the first attribute it finds. With logErrors true, each
				// attribute checked before it was missing and has logged its own reason.
				if (!DomainPropertyReader.AttributeIsSet(properties, "ms-Mcs-AdmPwd", logErrors) && !DomainPropertyReader.AttributeIsSet(properties, "msLAPS-Password", logErrors) && !DomainPropertyReader.AttributeIsSet(properties, "msLAPS-EncryptedPassword", logErrors))
				{
					if (logErrors)
					{
						Log.Write("Could not read LAPS properties for computer object: {0}.", LogCat.Information, path);
					}
					return LAPSPasswordState.NotSet;
				}
				if (!DomainPropertyReader.AttributeIsSet(properties, "ms-Mcs-AdmPwdExpirationTime", logErrors) && !DomainPropertyReader.AttributeIsSet(properties, "msLAPS-PasswordExpirationTime", logErrors))
				{
					if (logErrors)
					{
						Log.Write("Could not read LAPS properties for computer object: {0}.", LogCat.Information, path);
					}
					return LAPSPasswordState.NotSet;
				}
				try
				{
					DateTime? dateTime = null;
					// The newer attribute wins when both exist. This probe passes false so that
					// checking for it stays silent when only the legacy attribute is present.
					if (DomainPropertyReader.AttributeIsSet(properties, "msLAPS-PasswordExpirationTime", false))
					{
						dateTime = properties.ReadDateTime("msLAPS-PasswordExpirationTime");
					}
					else
					{
						dateTime = properties.ReadDateTime("ms-Mcs-AdmPwdExpirationTime");
					}
					if (dateTime != null)
					{
						if (dateTime.Value < DateTime.UtcNow)
						{
							return LAPSPasswordState.Expired;
						}
						return LAPSPasswordState.Set;
					}
					// An expiry attribute that is present but reads as null, for example a
					// FILETIME of zero or long.MaxValue, is reported as Expired, not NotSet.
					return LAPSPasswordState.Expired;
				}
				catch (FormatException ex)
				{
					// Conversion failures of the expiry value land in this handler or the next
					// three; each one logs and then falls through to NotSet below.
					Log.Write("[{1}] The computer's ms-Mcs-AdmPwdExpirationTime did not conform to the correct format and couldn't be read: {0}.", LogCat.Information, path, ex.HResult);
				}
				catch (InvalidCastException ex2)
				{
					Log.Write("[{1}] The computer's ms-Mcs-AdmPwdExpirationTime could not be cast to a 64-bit integer and couldn't be read: {0}.", LogCat.Information, path, ex2.HResult);
				}
				catch (OverflowException ex3)
				{
					Log.Write("[{1}] The computer's ms-Mcs-AdmPwdExpirationTime is out of bounds and couldn't be read: {0}.", LogCat.Information, path, ex3.HResult);
				}
				catch (Exception e)
				{
					Log.WriteException("Unhandled exception validating LAPS password expiration time.", e);
				}
				return LAPSPasswordState.NotSet;
			}
			catch (DirectoryServicesCOMException e2)
			{
				Log.WriteException("Unhandled Directory Services COM Exception validating LAPS password and expiration time properties.", e2);
			}
			catch (COMException e3)
			{
				Log.WriteException("Unhandled COM Exception validating LAPS password and expiration time properties.", e3);
			}
			catch (Exception e4)
			{
				Log.WriteException("Exception checking ms-Mcs-AdmPwd and ms-Mcs-AdmPwdExpiryTime properties on computer {0}.", e4, new object[]
				{
					path
				});
			}
			// Every failure caught by the outer handlers also ends as NotSet.
			return LAPSPasswordState.NotSet;
		}
		/// <summary>
		/// Same decision sequence as GetLAPSPasswordState, for attributes from an LDAP
		/// SearchResultEntry. Its ReadDateTime overload also turns DateTime.MinValue and 1601-01-01
		/// into null, so such a stored value yields Expired here.
		/// </summary>
		public static LAPSPasswordState CheckIfLAPSPasswordHasExpiredAndLogErrors(SearchResultAttributeCollection attributes, string path, bool logErrors = true)
		{
			try
			{
				if (!DomainPropertyReader.AttributeIsSet(attributes, "ms-Mcs-AdmPwd", logErrors) && !DomainPropertyReader.AttributeIsSet(attributes, "msLAPS-Password", logErrors) && !DomainPropertyReader.AttributeIsSet(attributes, "msLAPS-EncryptedPassword", logErrors))
				{
					if (logErrors)
					{
						Log.Write("Could not read LAPS properties for computer object: {0}.", LogCat.Information, path);
					}
					return LAPSPasswordState.NotSet;
				}
				if (!DomainPropertyReader.AttributeIsSet(attributes, "ms-Mcs-AdmPwdExpirationTime", logErrors) && !DomainPropertyReader.AttributeIsSet(attributes, "msLAPS-PasswordExpirationTime", logErrors))
				{
					if (logErrors)
					{
						Log.Write("Could not read LAPS properties for computer object: {0}.", LogCat.Information, path);
					}
					return LAPSPasswordState.NotSet;
				}
				try
				{
					DateTime? dateTime = null;
					if (DomainPropertyReader.AttributeIsSet(attributes, "msLAPS-PasswordExpirationTime", false))
					{
						dateTime = attributes.ReadDateTime("msLAPS-PasswordExpirationTime");
					}
					else
					{
						dateTime = attributes.ReadDateTime("ms-Mcs-AdmPwdExpirationTime");
					}
					if (dateTime != null)
					{
						if (dateTime.Value < DateTime.UtcNow)
						{
							return LAPSPasswordState.Expired;
						}
						return LAPSPasswordState.Set;
					}
					return LAPSPasswordState.Expired;
				}
				catch (FormatException ex)
				{
					Log.Write("[{1}] The computer's ms-Mcs-AdmPwdExpirationTime did not conform to the correct format and couldn't be read: {0}.", LogCat.Information, path, ex.HResult);
				}
				catch (InvalidCastException ex2)
				{
					Log.Write("[{1}] The computer's ms-Mcs-AdmPwdExpirationTime could not be cast to a 64-bit integer and couldn't be read: {0}.", LogCat.Information, path, ex2.HResult);
				}
				catch (OverflowException ex3)
				{
					Log.Write("[{1}] The computer's ms-Mcs-AdmPwdExpirationTime is out of bounds and couldn't be read: {0}.", LogCat.Information, path, ex3.HResult);
				}
				catch (Exception e)
				{
					Log.WriteException("Unhandled exception validating LAPS password expiration time.", e);
				}
				return LAPSPasswordState.NotSet;
			}
			catch (DirectoryServicesCOMException e2)
			{
				Log.WriteException("Unhandled Directory Services COM Exception validating LAPS password and expiration time properties.", e2);
			}
			catch (COMException e3)
			{
				Log.WriteException("Unhandled COM Exception validating LAPS password and expiration time properties.", e3);
			}
			catch (Exception e4)
			{
				Log.WriteException("Exception checking ms-Mcs-AdmPwd and ms-Mcs-AdmPwdExpiryTime properties on computer {0}.", e4, new object[]
				{
					path
				});
			}
			return LAPSPasswordState.NotSet;
		}
		/// <summary>
		/// Same decision sequence for a DirectorySearcher result row. Here the two
		/// missing-attribute log lines state separately whether the password attributes or the
		/// expiry attributes were absent.
		/// </summary>
		public static LAPSPasswordState CheckIfLAPSPasswordHasExpiredAndLogErrors(ResultPropertyCollection properties, string path, bool logErrors = true)
		{
			try
			{
				if (!DomainPropertyReader.AttributeIsSet(properties, "ms-Mcs-AdmPwd", logErrors) && !DomainPropertyReader.AttributeIsSet(properties, "msLAPS-Password", logErrors) && !DomainPropertyReader.AttributeIsSet(properties, "msLAPS-EncryptedPassword", logErrors))
				{
					if (logErrors)
					{
						Log.Write("Could not read LAPS password properties for computer object: {0}.", LogCat.Information, path);
					}
					return LAPSPasswordState.NotSet;
				}
				if (!DomainPropertyReader.AttributeIsSet(properties, "ms-Mcs-AdmPwdExpirationTime", logErrors) && !DomainPropertyReader.AttributeIsSet(properties, "msLAPS-PasswordExpirationTime", logErrors))
				{
					if (logErrors)
					{
						Log.Write("Could not read LAPS expiration properties for computer object: {0}.", LogCat.Information, path);
					}
					return LAPSPasswordState.NotSet;
				}
				try
				{
					DateTime? dateTime = null;
					if (DomainPropertyReader.AttributeIsSet(properties, "msLAPS-PasswordExpirationTime", false))
					{
						dateTime = properties.ReadDateTime("msLAPS-PasswordExpirationTime");
					}
					else
					{
						dateTime = properties.ReadDateTime("ms-Mcs-AdmPwdExpirationTime");
					}
					if (dateTime != null)
					{
						if (dateTime.Value < DateTime.UtcNow)
						{
							return LAPSPasswordState.Expired;
						}
						return LAPSPasswordState.Set;
					}
					return LAPSPasswordState.Expired;
				}
				catch (FormatException ex)
				{
					Log.Write("[{1}] The computer's ms-Mcs-AdmPwdExpirationTime did not conform to the correct format and couldn't be read: {0}.", LogCat.Information, path, ex.HResult);
				}
				catch (InvalidCastException ex2)
				{
					Log.Write("[{1}] The computer's ms-Mcs-AdmPwdExpirationTime could not be cast to a 64-bit integer and couldn't be read: {0}.", LogCat.Information, path, ex2.HResult);
				}
				catch (OverflowException ex3)
				{
					Log.Write("[{1}] The computer's ms-Mcs-AdmPwdExpirationTime is out of bounds and couldn't be read: {0}.", LogCat.Information, path, ex3.HResult);
				}
				catch (Exception e)
				{
					Log.WriteException("Unhandled exception validating LAPS password expiration time.", e);
				}
				return LAPSPasswordState.NotSet;
			}
			catch (DirectoryServicesCOMException e2)
			{
				Log.WriteException("Unhandled Directory Services COM Exception validating LAPS password and expiration time properties.", e2);
			}
			catch (COMException e3)
			{
				Log.WriteException("Unhandled COM Exception validating LAPS password and expiration time properties.", e3);
			}
			catch (Exception e4)
			{
				Log.WriteException("Exception checking ms-Mcs-AdmPwd and ms-Mcs-AdmPwdExpiryTime properties on computer {0}.", e4, new object[]
				{
					path
				});
			}
			return LAPSPasswordState.NotSet;
        }
        #endregion

        /// <summary>
        /// Data contract for the JSON password record read by ParseJSONPassword. The DataMember
        /// names are the single-letter JSON keys, so renaming the C# fields does not change which
        /// keys are read.
        /// </summary>
        [DataContract]
        private class LAPSPasswordDataStructure
        {
            [DataMember(Name = "n")]
            public string AccountName;
            [DataMember(Name = "t")]
            public string UpdateTimestamp;
            [DataMember(Name = "p")]
            public string Password;
            public override string ToString()
            {
                // Formats the account name, the timestamp and the password's character count, not
                // the password text itself.
                return string.Format("{0}:{1}:{2}", AccountName, UpdateTimestamp, Password.Length);
            }
        }
    }
}
