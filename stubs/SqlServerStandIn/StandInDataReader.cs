// Stand-in for SQL Server's data reader (SqlDataReader): reads the result sets of a batch that
// StandInCommand has run, in order.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;

namespace SqlServerStandIn
{
    public sealed class StandInDataReader : DbDataReader
    {
        private readonly List<ResultSet> results;
        private readonly int recordsAffected;
        private readonly DbConnection closeWith;
        private int resultIndex;
        private int rowIndex = -1;
        private bool closed;

        internal StandInDataReader(List<ResultSet> results, int recordsAffected, DbConnection closeWith)
        {
            this.results = results;
            this.recordsAffected = recordsAffected;
            this.closeWith = closeWith;
        }

        private ResultSet Current
        {
            get
            {
                if (resultIndex >= results.Count)
                {
                    throw new InvalidOperationException("The reader has no result set.");
                }
                return results[resultIndex];
            }
        }

        public override int Depth
        {
            get { return 0; }
        }

        public override int FieldCount
        {
            get { return resultIndex < results.Count ? Current.Names.Length : 0; }
        }

        public override bool HasRows
        {
            get { return resultIndex < results.Count && Current.Rows.Count > 0; }
        }

        public override bool IsClosed
        {
            get { return closed; }
        }

        public override int RecordsAffected
        {
            get { return recordsAffected; }
        }

        public override object this[int ordinal]
        {
            get { return GetValue(ordinal); }
        }

        public override object this[string name]
        {
            get { return GetValue(GetOrdinal(name)); }
        }

        public override bool Read()
        {
            // There is no check for a closed reader here, so Read goes on returning the buffered
            // rows after Close, whereas SqlDataReader throws InvalidOperationException.
            return resultIndex < results.Count && ++rowIndex < Current.Rows.Count;
        }

        public override bool NextResult()
        {
            rowIndex = -1;
            return ++resultIndex < results.Count;
        }

        public override void Close()
        {
            closed = true;
            if (closeWith != null)
            {
                closeWith.Close();
            }
        }

        public override DataTable GetSchemaTable()
        {
            return resultIndex < results.Count ? Current.Schema : null;
        }

        public override string GetName(int ordinal)
        {
            return Current.Names[ordinal];
        }

        public override int GetOrdinal(string name)
        {
            int ordinal = Array.FindIndex(Current.Names, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            if (ordinal < 0)
            {
                throw new IndexOutOfRangeException(name);
            }
            return ordinal;
        }

        public override Type GetFieldType(int ordinal)
        {
            return Current.Types[ordinal];
        }

        public override string GetDataTypeName(int ordinal)
        {
            // Gives the CLR type's name, such as "Int64" or "String", whereas SqlDataReader gives
            // the SQL Server type name, such as "bigint" or "nvarchar".
            return GetFieldType(ordinal).Name;
        }

        public override object GetValue(int ordinal)
        {
            if (rowIndex < 0 || rowIndex >= Current.Rows.Count)
            {
                throw new InvalidOperationException("The reader is not on a row.");
            }
            return Current.Rows[rowIndex][ordinal];
        }

        public override int GetValues(object[] values)
        {
            int count = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < count; i++)
            {
                values[i] = GetValue(i);
            }
            return count;
        }

        public override bool IsDBNull(int ordinal)
        {
            return GetValue(ordinal) == DBNull.Value;
        }

        public override bool GetBoolean(int ordinal)
        {
            // This getter and the other typed getters below convert the value with Convert, so an
            // Int64 column read with GetInt32 or GetBoolean succeeds. SqlDataReader performs no
            // conversion and throws InvalidCastException when the column's type does not match.
            return Convert.ToBoolean(GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        public override byte GetByte(int ordinal)
        {
            return Convert.ToByte(GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            byte[] data = (byte[])GetValue(ordinal);
            if (buffer == null)
            {
                return data.Length;
            }
            int count = (int)Math.Max(0, Math.Min(length, data.Length - dataOffset));
            Array.Copy(data, dataOffset, buffer, bufferOffset, count);
            return count;
        }

        public override char GetChar(int ordinal)
        {
            return GetString(ordinal)[0];
        }

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            string data = GetString(ordinal);
            if (buffer == null)
            {
                return data.Length;
            }
            int count = (int)Math.Max(0, Math.Min(length, data.Length - dataOffset));
            data.CopyTo((int)dataOffset, buffer, bufferOffset, count);
            return count;
        }

        public override DateTime GetDateTime(int ordinal)
        {
            return Convert.ToDateTime(GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        public override decimal GetDecimal(int ordinal)
        {
            return Convert.ToDecimal(GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        public override double GetDouble(int ordinal)
        {
            return Convert.ToDouble(GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        public override float GetFloat(int ordinal)
        {
            return Convert.ToSingle(GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        public override Guid GetGuid(int ordinal)
        {
            return (Guid)GetValue(ordinal);
        }

        public override short GetInt16(int ordinal)
        {
            return Convert.ToInt16(GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        public override int GetInt32(int ordinal)
        {
            return Convert.ToInt32(GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        public override long GetInt64(int ordinal)
        {
            return Convert.ToInt64(GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        public override string GetString(int ordinal)
        {
            return Convert.ToString(GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        public override IEnumerator GetEnumerator()
        {
            return new DbEnumerator(this, false);
        }
    }
}
