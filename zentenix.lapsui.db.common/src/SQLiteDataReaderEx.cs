/*
 * Wraps a SQLiteDataReader with typed getters that read a column by ordinal or by case-insensitive
 * name and turn database NULL into null, 0 or false instead of throwing. Name lookups go through a
 * lowercase name-to-ordinal map that the first such call builds through Index and keeps until
 * Index is called again. Read advances the wrapped reader, and the getters read the current row.
 * Dispose closes and releases the inner reader, after which every Safe getter throws
 * ArgumentNullException.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using zentenix.log;

namespace zentenix.lapsui.db.common
{
    public class SQLiteDataReaderEx : IDisposable
    {
        private SQLiteDataReader _innerReader;

        /// <summary>
        /// Maps each lowercased column name to the first ordinal that carries it; it stays null
        /// until Index runs.
        /// </summary>
        private Dictionary<string, int> _fieldIndex;

        public SQLiteDataReaderEx(SQLiteDataReader inner)
        {
            _innerReader = inner;
        }

        /// <summary>
        /// The disposing flag is not consulted, and a second call finds the reader already null and
        /// does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_innerReader != null)
            {
                if (!_innerReader.IsClosed)
                {
                    _innerReader.Close();
                }
                _innerReader = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Names are lowercased with the invariant culture to match the lowercased lookups, and a
        /// duplicate name keeps its lowest ordinal, so columns "Id" and "ID" both resolve to 0.
        /// </summary>
        public void Index()
        {
            _fieldIndex = new Dictionary<string, int>();
            for (int i = 0; i < _innerReader.FieldCount; i++)
            {
                string name = _innerReader.GetName(i).ToLowerInvariant();
                if (!_fieldIndex.ContainsKey(name))
                {
                    _fieldIndex.Add(name, i);
                }
            }
        }

        /// <summary>
        /// Returns false once no rows remain; it does not touch the name map.
        /// </summary>
        public bool Read() => _innerReader.Read();

        public string SafeGetString(int index)
        {
            if (_innerReader == null) throw new ArgumentNullException("reader");
            // Only the upper bound is checked here, so a negative ordinal is passed on to the
            // inner reader.
            if (index > _innerReader.FieldCount - 1) throw new IndexOutOfRangeException();

            if (_innerReader.IsDBNull(index)) return null;

            return _innerReader.GetString(index);
        }
        public string SafeGetString(string index, bool throwOnNotFound = true, bool logExceptions = false)
        {
            // Lowercasing first makes "UserName" and "username" hit the same map entry.
            index = index.ToLowerInvariant();

            if (_innerReader == null) throw new ArgumentNullException("reader");

            // The map is built lazily on the first name lookup.
            if (_fieldIndex == null)
            {
                Index();
            }
            if (!_fieldIndex.ContainsKey(index))
            {
                // With throwOnNotFound false, a missing column returns null, the same as a NULL
                // value; logExceptions only takes effect on the throwing path.
                if (throwOnNotFound)
                {
                    if (logExceptions) Log.Write("Column {0} not found.", LogCat.Error, index);
                    throw new IndexOutOfRangeException(index);
                }
                else
                {
                    return null;
                }
            }

            if (_innerReader.IsDBNull(_fieldIndex[index])) return null;

            return _innerReader.GetString(_fieldIndex[index]);
        }
        public short SafeGetInt16(int index)
        {
            if (_innerReader == null) throw new ArgumentNullException("reader");
            if (index > _innerReader.FieldCount - 1) throw new IndexOutOfRangeException();

            // A NULL reads as 0 and cannot be told apart from a stored zero.
            if (_innerReader.IsDBNull(index)) return 0;

            return _innerReader.GetInt16(index);
        }

        public short SafeGetInt16(string index, bool throwOnNotFound = true)
        {
            index = index.ToLowerInvariant();

            if (_innerReader == null) throw new ArgumentNullException("reader");

            if (_fieldIndex == null)
            {
                Index();
            }
            if (!_fieldIndex.ContainsKey(index))
            {
                if (throwOnNotFound)
                {
                    throw new IndexOutOfRangeException(index);
                }
                else
                {
                    return 0;
                }
            }

            if (_innerReader.IsDBNull(_fieldIndex[index])) return 0;
            return _innerReader.GetInt16(_fieldIndex[index]);
        }
        public int SafeGetInt32(int index)
        {
            if (_innerReader == null) throw new ArgumentNullException("reader");
            if (index > _innerReader.FieldCount - 1) throw new IndexOutOfRangeException();

            if (_innerReader.IsDBNull(index)) return 0;

            // The boxed value's runtime type decides the getter, because SQLite integers may come
            // back as long. The narrowing cast runs in the default unchecked context, so
            // 2147483648 would become -2147483648.
            if (_innerReader[index].GetType() == typeof(long))
                return (int)_innerReader.GetInt64(index);
            else
                return _innerReader.GetInt32(index);
        }

        public int SafeGetInt32(string index, bool throwOnNotFound = true)
        {
            index = index.ToLowerInvariant();

            if (_innerReader == null) throw new ArgumentNullException("reader");

            if (_fieldIndex == null)
            {
                Index();
            }
            if (!_fieldIndex.ContainsKey(index))
            {
                if (throwOnNotFound)
                {
                    throw new IndexOutOfRangeException(index);
                }
                else
                {
                    return 0;
                }
            }

            if (_innerReader.IsDBNull(_fieldIndex[index])) return 0;
            // Unlike the ordinal overload, this calls GetInt32 directly without checking for a
            // long value.
            return _innerReader.GetInt32(_fieldIndex[index]);
        }
        public long SafeGetInt64(int index)
        {
            if (_innerReader == null) throw new ArgumentNullException("reader");
            if (index > _innerReader.FieldCount - 1) throw new IndexOutOfRangeException();

            if (_innerReader.IsDBNull(index)) return 0;

            return _innerReader.GetInt64(index);
        }

        public long SafeGetInt64(string index, bool throwOnNotFound = true, bool logExceptions = false)
        {
            index = index.ToLowerInvariant();

            if (_innerReader == null) throw new ArgumentNullException("reader");

            if (_fieldIndex == null)
            {
                Index();
            }
            if (!_fieldIndex.ContainsKey(index))
            {
                if (throwOnNotFound)
                {
                    if (logExceptions) Log.Write("Column {0} not found.", LogCat.Error, index);
                    throw new IndexOutOfRangeException(index);
                }
                else
                {
                    return 0;
                }
            }

            // A NULL column yields 0, and a missing column yields 0 when not throwing.
            if (_innerReader.IsDBNull(_fieldIndex[index])) return 0;
            return _innerReader.GetInt64(_fieldIndex[index]);
        }

        /// <summary>
        /// This is the variant to use when 0 and NULL must stay distinct: both a NULL value and a
        /// missing column (when not throwing) give null.
        /// </summary>
        public long? SafeGetNullableInt64(string index, bool throwOnNotFound = true)
        {
            index = index.ToLowerInvariant();

            if (_innerReader == null) throw new ArgumentNullException("reader");

            if (_fieldIndex == null)
            {
                Index();
            }
            if (!_fieldIndex.ContainsKey(index))
            {
                if (throwOnNotFound)
                {
                    throw new IndexOutOfRangeException(index);
                }
                else
                {
                    return null;
                }
            }

            if (_innerReader.IsDBNull(_fieldIndex[index])) return null;
            return _innerReader.GetInt64(_fieldIndex[index]);
        }
        public bool SafeGetBoolean(int index)
        {
            if (_innerReader == null) throw new ArgumentNullException("reader");
            if (index > _innerReader.FieldCount - 1) throw new IndexOutOfRangeException();

            // Only a stored 1 counts as true, so 2 or -1 read as false.
            return DatabaseHelpers.SafeGetInt64(_innerReader, index) == 1;
        }

        public bool SafeGetBoolean(string index, bool throwOnNotFound = true)
        {
            index = index.ToLowerInvariant();

            if (_innerReader == null) throw new ArgumentNullException("reader");

            if (_fieldIndex == null)
            {
                Index();
            }
            if (!_fieldIndex.ContainsKey(index))
            {
                if (throwOnNotFound)
                {
                    throw new IndexOutOfRangeException(index);
                }
                else
                {
                    // A missing column reads as false when throwOnNotFound is off.
                    return false;
                }
            }

            return DatabaseHelpers.SafeGetInt64(_innerReader, _fieldIndex[index]) == 1;
        }
        public DateTime? SafeGetDateTime(int index)
        {
            if (_innerReader == null) throw new ArgumentNullException("reader");
            if (index > _innerReader.FieldCount - 1) throw new IndexOutOfRangeException();

            if (_innerReader.IsDBNull(index)) return null;

            // The conversion is chosen by the declared type name, compared exactly and
            // case-sensitively. INTEGER is taken as a tick count, so 0 becomes DateTime.MinValue;
            // DATETIME uses the provider's own parsing; any other type, such as TEXT, throws
            // InvalidCastException.
            string datatype = _innerReader.GetDataTypeName(index);
            if (datatype == "INTEGER")
                return new DateTime(_innerReader.GetInt64(index));
            if (datatype == "DATETIME")
                return _innerReader.GetDateTime(index);

            throw new InvalidCastException($"Cannot cast column {index} which is of type {datatype} to DateTime.");
        }

        public DateTime? SafeGetDateTime(string index, bool throwOnNotFound = true)
        {
            index = index.ToLowerInvariant();

            if (_innerReader == null) throw new ArgumentNullException("reader");

            if (_fieldIndex == null)
            {
                Index();
            }
            if (!_fieldIndex.ContainsKey(index))
            {
                if (throwOnNotFound)
                {
                    throw new IndexOutOfRangeException(index);
                }
                else
                {
                    return null;
                }
            }

            if (_innerReader.IsDBNull(_fieldIndex[index])) return null;

            // The same type-name dispatch as the ordinal overload applies, but the error message
            // names the lowercased column instead of the ordinal.
            string datatype = _innerReader.GetDataTypeName(_fieldIndex[index]);
            if (datatype == "INTEGER")
                return new DateTime(_innerReader.GetInt64(_fieldIndex[index]));
            if (datatype == "DATETIME")
                return _innerReader.GetDateTime(_fieldIndex[index]);

            throw new InvalidCastException("Cannot cast column " + index + " which is of type " + datatype + " to DateTime.");
        }

        public byte[] SafeGetBase64(int index)
        {
            if (_innerReader == null) throw new ArgumentNullException("reader");
            if (index > _innerReader.FieldCount - 1) throw new IndexOutOfRangeException();

            if (_innerReader.IsDBNull(index)) return null;

            // The bytes are stored as base64 text. Empty or whitespace text gives null rather than
            // an empty array, and malformed text makes Convert.FromBase64String throw
            // FormatException.
            string base64text = _innerReader.GetString(index);
            if (string.IsNullOrWhiteSpace(base64text)) return null;

            return System.Convert.FromBase64String(base64text);
        }

        public byte[] SafeGetBase64(string index, bool throwOnNotFound = true)
        {
            index = index.ToLowerInvariant();

            if (_innerReader == null) throw new ArgumentNullException("reader");

            if (_fieldIndex == null)
            {
                Index();
            }
            // A missing column returns null when not throwing, the same result as a NULL or blank
            // value.
            if (!_fieldIndex.ContainsKey(index))
            {
                if (throwOnNotFound)
                {
                    throw new IndexOutOfRangeException(index);
                }
                else
                {
                    return null;
                }
            }

            if (_innerReader.IsDBNull(_fieldIndex[index])) return null;

            // This decodes exactly as the ordinal overload does, once the name has been resolved
            // to its ordinal.
            string base64text = _innerReader.GetString(_fieldIndex[index]);
            if (string.IsNullOrWhiteSpace(base64text)) return null;

            return System.Convert.FromBase64String(base64text);
        }
    }
}
