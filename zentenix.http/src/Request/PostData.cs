/*
 * Holds one submitted request value, either as a single string or as a list, and converts it on
 * demand into arrays or clamped integers. In both array methods, a non-null ArrayValue takes
 * priority over Value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace zentenix.http.Request
{
    public class PostData
    {
        public PostDataType Type = PostDataType.GET;

        public string Value = null;

        public List<string> ArrayValue = null;

        /// <summary>
        /// Each list entry is parsed separately, and entries that are not valid Int32 are dropped,
        /// so the list "4", "x", "7" gives [4, 7]. A lone Value that fails to parse gives an empty
        /// array instead of [0].
        /// </summary>
        public Int32[] ArrayOfIDS()
        {
            if (this.ArrayValue == null)
            {
                if (String.IsNullOrEmpty(this.Value))
                {
                    return new Int32[] { };
                }

                Int32[] ids = { 0 };
                if (!Int32.TryParse(this.Value, out ids[0]))
                {
                    return new Int32[] { };
                }
                return ids;
            }
            else
            {
                List<Int32> rv = new List<int>();
                foreach (string val in this.ArrayValue)
                {
                    Int32 i = 0;
                    if (Int32.TryParse(val, out i))
                    {
                        rv.Add(i);
                    }
                }
                return rv.ToArray();
            }
        }

        /// <summary>
        /// A null or empty Value with no list gives an empty array, never an array holding one
        /// empty string.
        /// </summary>
        public string[] ArrayValues()
        {
            if (this.ArrayValue == null)
            {
                if (String.IsNullOrEmpty(this.Value))
                {
                    return new string[] { };
                }
                return new string[] { this.Value };
            }
            else
            {
                return this.ArrayValue.ToArray();
            }
        }

        /// <summary>
        /// A null or unparseable Value gives 0. A parsed negative also becomes 0 unless
        /// allowNegative is set, so "-5" gives 0 by default and -5 when allowed. Text outside the
        /// Int16 range fails the parse and gives 0.
        /// </summary>
        public Int16 ValueToInt16(bool allowNegative = false)
        {
            Int16 ret;
            if (!Int16.TryParse(this.Value, out ret))
            {
                return 0;
            }
            if ((ret < 0) && (!allowNegative))
            {
                ret = 0;
            }
            return ret;
        }

        /// <summary>
        /// Follows the same rules as ValueToInt16 over the Int32 range.
        /// </summary>
        public Int32 ValueToInt32(bool allowNegative = false)
        {
            Int32 ret;
            if (!Int32.TryParse(this.Value, out ret))
            {
                return 0;
            }
            if ((ret < 0) && (!allowNegative))
            {
                ret = 0;
            }
            return ret;
        }

        /// <summary>
        /// Unlike the 16- and 32-bit versions, a failed parse gives -1 here. A negative that is not
        /// allowed still gives 0, so the two cases return different values.
        /// </summary>
        public Int64 ValueToInt64(bool allowNegative = false)
        {
            Int64 ret = -1;
            if (!Int64.TryParse(this.Value, out ret))
            {
                return -1;
            }
            if ((ret < 0) && (!allowNegative))
            {
                ret = 0;
            }
            return ret;
        }
    }
}
