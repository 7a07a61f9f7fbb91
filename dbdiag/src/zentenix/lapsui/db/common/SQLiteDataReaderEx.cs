/*
 * Wraps a SQLite data reader with getters that return a default instead of failing on NULL, and
 * that accept either a column ordinal or a case-insensitive column name. Name lookups use a
 * lowercase name-to-ordinal map, built by Index on the first name-based call and then kept. The
 * map reflects the columns of the result set at that moment. Read advances the wrapped reader.
 * Dispose closes the reader and clears the reference, after which every getter throws
 * ArgumentNullException.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Text;

namespace zentenix.lapsui.db.common
{
    public class SQLiteDataReaderEx: IDisposable
    {
        /// <summary>
        /// Owned by this wrapper: Dispose closes it if it is still open and sets it to null, so a
        /// second Dispose does nothing.
        /// </summary>
        private SQLiteDataReader _innerReader;
        /// <summary>
        /// Null until the first name lookup or an explicit Index call.
        /// </summary>
        private Dictionary<string, int> _fieldIndex;

        public SQLiteDataReaderEx(SQLiteDataReader inner)
        {
            _innerReader = inner;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_innerReader != null)
            {
                if(!_innerReader.IsClosed)
                    _innerReader.Close();
                _innerReader = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Keys are lowercased column names. When a result has two columns with the same name, such
        /// as two 'id' columns from a join, the first ordinal is kept. Calling Index again rebuilds
        /// the map from the current columns.
        /// </summary>
        public void Index()
        {
            _fieldIndex = new Dictionary<string, int>();
            for(int i = 0; i < _innerReader.FieldCount; i++)
            {
                string sFieldName = _innerReader.GetName(i).ToLowerInvariant();
                if(!_fieldIndex.ContainsKey(sFieldName))
                    _fieldIndex.Add(sFieldName, i);
            }
        }

        /// <summary>
        /// Advancing does not touch the name map; it stays as built at the first lookup.
        /// </summary>
        public bool Read()
        {
            return _innerReader.Read();
        }

        public string SafeGetString(int index)
        {
            if (_innerReader == null)
                throw new ArgumentNullException("reader");
            // Only the upper bound is checked here: an index above the last ordinal throws before
            // the inner reader is touched.
            if (index > _innerReader.FieldCount - 1)
                throw new IndexOutOfRangeException();
            if (_innerReader.IsDBNull(index))
                return null;
            return _innerReader.GetString(index);
        }

        /// <summary>
        /// The requested name is lowercased to match the map keys, so 'UserName' and 'username'
        /// find the same column. An unknown name throws IndexOutOfRangeException carrying that
        /// lowercased name. If throwOnNotFound is false, it returns null instead, the same value as
        /// for a NULL column.
        /// </summary>
        public string SafeGetString(string index, bool throwOnNotFound = true)
        {
            index = index.ToLowerInvariant();

            if (_innerReader == null)
                throw new ArgumentNullException("reader");
            if (_fieldIndex == null)
                Index();

            if(!_fieldIndex.ContainsKey(index))
            {
                if (throwOnNotFound)
                    throw new IndexOutOfRangeException(index);
                else
                    return null;
            }

            if (_innerReader.IsDBNull(_fieldIndex[index]))
                return null;
            return _innerReader.GetString(_fieldIndex[index]);
        }

        public Int16 SafeGetInt16(int index)
        {
            if (_innerReader == null)
                throw new ArgumentNullException("reader");
            if (index > _innerReader.FieldCount - 1)
                throw new IndexOutOfRangeException();
            // NULL maps to 0 here, as in the other non-nullable integer getters.
            if (_innerReader.IsDBNull(index))
                return 0;
            return _innerReader.GetInt16(index);
        }

        public Int16 SafeGetInt16(string index, bool throwOnNotFound = true)
        {
            index = index.ToLowerInvariant();

            if (_innerReader == null)
                throw new ArgumentNullException("reader");
            if (_fieldIndex == null)
                Index();

            if (!_fieldIndex.ContainsKey(index))
            {
                if (throwOnNotFound)
                    throw new IndexOutOfRangeException(index);
                else
                    return 0;
            }

            if (_innerReader.IsDBNull(_fieldIndex[index]))
                return 0;
            return _innerReader.GetInt16(_fieldIndex[index]);
        }

        public int SafeGetInt32(int index)
        {
            if (_innerReader == null)
                throw new ArgumentNullException("reader");
            if (index > _innerReader.FieldCount - 1)
                throw new IndexOutOfRangeException();
            if (_innerReader.IsDBNull(index))
                return 0;
            // When the stored value is boxed as Int64, it is read as Int64 and narrowed. The cast
            // is unchecked by default and keeps the low 32 bits, so 5000000000 becomes 705032704.
            if (_innerReader[index].GetType() == typeof(System.Int64))
                return (int)_innerReader.GetInt64(index);
            return _innerReader.GetInt32(index);
        }

        public int SafeGetInt32(string index, bool throwOnNotFound = true)
        {
            index = index.ToLowerInvariant();

            if (_innerReader == null)
                throw new ArgumentNullException("reader");
            if (_fieldIndex == null)
                Index();

            if (!_fieldIndex.ContainsKey(index))
            {
                if (throwOnNotFound)
                    throw new IndexOutOfRangeException(index);
                else
                    return 0;
            }

            if (_innerReader.IsDBNull(_fieldIndex[index]))
                return 0;
            // This name-based overload calls GetInt32 directly, without the Int64 check made by
            // the ordinal overload.
            return _innerReader.GetInt32(_fieldIndex[index]);
        }

        public Int64 SafeGetInt64(int index)
        {
            if (_innerReader == null)
                throw new ArgumentNullException("reader");
            if (index > _innerReader.FieldCount - 1)
                throw new IndexOutOfRangeException();
            if (_innerReader.IsDBNull(index))
                return 0;
            return _innerReader.GetInt64(index);
        }

        public Int64 SafeGetInt64(string index, bool throwOnNotFound = true)
        {
            index = index.ToLowerInvariant();

            if (_innerReader == null)
                throw new ArgumentNullException("reader");
            if (_fieldIndex == null)
                Index();

            if (!_fieldIndex.ContainsKey(index))
            {
                if (throwOnNotFound)
                    throw new IndexOutOfRangeException(index);
                else
                    return 0;
            }

            if (_innerReader.IsDBNull(_fieldIndex[index]))
                return 0;
            return _innerReader.GetInt64(_fieldIndex[index]);
        }

        /// <summary>
        /// Unlike SafeGetInt64, a NULL value returns null rather than 0, and so does an unknown
        /// name when throwOnNotFound is false. This keeps a stored 0 distinguishable from a missing
        /// value.
        /// </summary>
        public Int64? SafeGetNullableInt64(string index, bool throwOnNotFound = true)
        {
            index = index.ToLowerInvariant();

            if (_innerReader == null)
                throw new ArgumentNullException("reader");
            if (_fieldIndex == null)
                Index();

            if (!_fieldIndex.ContainsKey(index))
            {
                if (throwOnNotFound)
                    throw new IndexOutOfRangeException(index);
                else
                    return null;
            }

            if (_innerReader.IsDBNull(_fieldIndex[index]))
                return null;
            return _innerReader.GetInt64(_fieldIndex[index]);
        }

        public bool SafeGetBoolean(int index)
        {
            if (_innerReader == null)
                throw new ArgumentNullException("reader");
            if (index > _innerReader.FieldCount - 1)
                throw new IndexOutOfRangeException();
            // Goes through the SafeGetInt64 extension, so NULL reads as 0 and gives false. Only
            // exactly 1 is true; 2 or -1 give false.
            return _innerReader.SafeGetInt64(index) == 1;
        }

        public bool SafeGetBoolean(string index, bool throwOnNotFound = true)
        {
            index = index.ToLowerInvariant();

            if (_innerReader == null)
                throw new ArgumentNullException("reader");
            if (_fieldIndex == null)
                Index();

            if (!_fieldIndex.ContainsKey(index))
            {
                if (throwOnNotFound)
                    throw new IndexOutOfRangeException(index);
                else
                    return false;
            }

            // There is no IsDBNull check of its own here; the extension returns 0 for NULL, which
            // gives false.
            return _innerReader.SafeGetInt64(_fieldIndex[index]) == 1;
        }

        public DateTime? SafeGetDateTime(int index)
        {
            if (_innerReader == null)
                throw new ArgumentNullException("reader");
            if (index > _innerReader.FieldCount - 1)
                throw new IndexOutOfRangeException();
            if (_innerReader.IsDBNull(index))
                return null;
            string sDataType = _innerReader.GetDataTypeName(index);
            // An INTEGER column is taken as a tick count (100-nanosecond units since 0001-01-01),
            // so 621355968000000000 gives 1970-01-01 00:00. A DATETIME column uses the reader's
            // own conversion, and any other declared type throws InvalidCastException.
            if (sDataType == "INTEGER")
                return new DateTime(_innerReader.GetInt64(index));
            if (sDataType == "DATETIME")
                return _innerReader.GetDateTime(index);
            throw new InvalidCastException($"Cannot cast column {index} which is of type {sDataType} to DateTime.");
        }

        public DateTime? SafeGetDateTime(string index, bool throwOnNotFound = true)
        {
            index = index.ToLowerInvariant();

            if (_innerReader == null)
                throw new ArgumentNullException("reader");
            if (_fieldIndex == null)
                Index();

            if (!_fieldIndex.ContainsKey(index))
            {
                if (throwOnNotFound)
                    throw new IndexOutOfRangeException(index);
                else
                    return null;
            }


            if (_innerReader.IsDBNull(_fieldIndex[index]))
                return null;
            string sDataType = _innerReader.GetDataTypeName(_fieldIndex[index]);
            if (sDataType == "INTEGER")
                return new DateTime(_innerReader.GetInt64(_fieldIndex[index]));
            if (sDataType == "DATETIME")
                return _innerReader.GetDateTime(_fieldIndex[index]);
            // The message names the column by its lowercased name.
            throw new InvalidCastException($"Cannot cast column {index} which is of type {sDataType} to DateTime.");
        }

        public byte[] SafeGetBase64(int index)
        {
            if (_innerReader == null)
                throw new ArgumentNullException("reader");
            if (index > _innerReader.FieldCount - 1)
                throw new IndexOutOfRangeException();
            if (_innerReader.IsDBNull(index))
                return null;
            // Empty or whitespace text is treated like NULL and returns null. Other text must be
            // valid Base64, or Convert.FromBase64String throws; for example, 'AQID' decodes to the
            // bytes 1, 2, 3.
            string sBase64 = _innerReader.GetString(index);
            if (string.IsNullOrWhiteSpace(sBase64))
                return null;
            return Convert.FromBase64String(sBase64);
        }

        public byte[] SafeGetBase64(string index, bool throwOnNotFound = true)
        {
            index = index.ToLowerInvariant();

            if (_innerReader == null)
                throw new ArgumentNullException("reader");
            if (_fieldIndex == null)
                Index();

            if (!_fieldIndex.ContainsKey(index))
            {
                if (throwOnNotFound)
                    throw new IndexOutOfRangeException(index);
                else
                    return null;
            }

            if (_innerReader.IsDBNull(_fieldIndex[index]))
                return null;
            string sBase64 = _innerReader.GetString(_fieldIndex[index]);
            if (string.IsNullOrWhiteSpace(sBase64))
                return null;
            return Convert.FromBase64String(sBase64);
        }
    }
}
