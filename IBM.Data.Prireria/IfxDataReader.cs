/*
 * Reads the rows of a statement handle that has already been executed, describing its result
 * columns and fetching one row at a time through the call-level client. Each column is converted
 * into a .NET value by its SQL type. One unmanaged buffer of 4096 bytes, made with the reader and
 * freed on Close, takes every fixed-size value and each piece of variable-length data. HasRows may
 * fetch the first row early, and Read then returns that peeked row instead of fetching again.
 * NextResult moves the statement to its next result and describes it again. GetSchemaTable asks
 * the client for base table and column names, and looks up primary keys on a second statement to
 * set IsKey.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Ifx32 = IBM.Data.Common.UnsafeNativeMethods.Ifx32;

namespace IBM.Data.Prireria
{
	/// <summary>
	/// Reads the rows of a statement forward only. Each row's values are fetched whole and
	/// converted by the column's SQL type; NULL is DBNull. Closing frees the statement.
	/// </summary>
	public sealed class IfxDataReader : DbDataReader
	{
		private const int BufferSize = 4096;

		private readonly IfxConnection connection;
		private IntPtr hstmt;
		/// <summary>
		/// Shared by GetFixed and GetVariable and overwritten on every SQLGetData call; it is freed
		/// only in Close, together with the statement handle.
		/// </summary>
		private IntPtr buffer = Marshal.AllocHGlobal(BufferSize);
		private string[] names;
		private short[] sqlTypes;
		private int[] sizes;
		private bool[] nullables;
		private object[] values;
		private int recordsAffected;
		/// <summary>
		/// anyRow turns true once a row has been fetched. peeked means HasRows fetched a row that
		/// Read has not yet returned. peekedRow holds that fetch's result.
		/// </summary>
		private bool anyRow;
		private bool peeked;
		private bool peekedRow;

		/// <summary>
		/// The reader owns hstmt from here on. If Describe fails, Close frees both the handle and
		/// the buffer before the exception goes on, so the caller must not free the handle again.
		/// </summary>
		internal IfxDataReader(IfxConnection connection, IntPtr hstmt)
		{
			this.connection = connection;
			this.hstmt = hstmt;
			try
			{
				Describe();
			}
			catch
			{
				Close();
				throw;
			}
		}

		/// <summary>
		/// Reads the columns of the current result, and the count of rows a statement without one
		/// changed (-1 for a result).
		/// </summary>
		private void Describe()
		{
			short count;
			// A statement without a result, such as an UPDATE, has zero columns, and the arrays
			// below are then empty.
			Check(Ifx32.SQLNumResultCols(hstmt, out count));
			names = new string[count];
			sqlTypes = new short[count];
			sizes = new int[count];
			nullables = new bool[count];
			for (ushort i = 0; i < count; i++)
			{
				StringBuilder name = new StringBuilder(256);
				short nameLength, digits, nullable;
				IntPtr size;
				Check(Ifx32.SQLDescribeColW(hstmt, (ushort)(i + 1), name, 256, out nameLength, out sqlTypes[i], out size, out digits, out nullable));
				names[i] = name.ToString();
				// The client reports the size as a pointer-sized value, so any size above
				// int.MaxValue is clamped to int.MaxValue.
				sizes[i] = (int)Math.Min((long)size, int.MaxValue);
				// 0 is SQL_NO_NULLS
				nullables[i] = nullable != 0;
			}
			IntPtr rows;
			Check(Ifx32.SQLRowCount(hstmt, out rows));
			// For example, an UPDATE that changes 2 rows has no columns, so recordsAffected is 2.
			// A SELECT gives -1. ExecuteNonQuery reads this value after closing the reader.
			recordsAffected = (count > 0) ? -1 : (int)rows;
			// Clearing the row state makes GetValue throw until the next Read on this result, and
			// lets HasRows peek again.
			values = null;
			anyRow = peeked = false;
		}

		private void Check(Ifx32.RETCODE rc)
		{
			// SUCCESS_WITH_INFO also goes to HandleError, which returns without throwing for it,
			// so only real failures throw here.
			if (rc != Ifx32.RETCODE.SUCCESS)
				connection.HandleError(hstmt, Ifx32.SQL_HANDLE.STMT, rc);
		}

		public override int Depth
		{
			get
			{
				return 0;
			}
		}

		public override int FieldCount
		{
			get
			{
				return names.Length;
			}
		}

		/// <summary>
		/// Asked before the first Read, this fetches the first row, which Read then returns.
		/// </summary>
		public override bool HasRows
		{
			get
			{
				// Peeks at most once, and only when the result has columns. Once Read has returned
				// a row, anyRow is already true and nothing more is fetched.
				if (!anyRow && !peeked && (FieldCount > 0))
				{
					peekedRow = Fetch();
					peeked = true;
				}
				return anyRow;
			}
		}

		public override bool IsClosed
		{
			get
			{
				return hstmt == IntPtr.Zero;
			}
		}

		public override int RecordsAffected
		{
			get
			{
				return recordsAffected;
			}
		}

		public override object this[int ordinal]
		{
			get
			{
				return GetValue(ordinal);
			}
		}

		public override object this[string name]
		{
			get
			{
				return GetValue(GetOrdinal(name));
			}
		}

		public override bool Read()
		{
			// Trace
			IfxTrace trace = IfxTrace.GetIfxTrace();
			if (trace != null)
				trace.ApiEntry();

			bool row;
			// The peeked row's values are already in values, because Fetch stored them there.
			if (peeked)
			{
				peeked = false;
				row = peekedRow;
			}
			else
			{
				row = Fetch();
			}

			if (trace != null)
				trace.ApiExit();
			return row;
		}

		private bool Fetch()
		{
			if (IsClosed)
				throw new InvalidOperationException("The reader is closed.");
			// Cleared first so that a failed or final fetch leaves no stale row for GetValue.
			values = null;
			if (FieldCount == 0)
				return false;
			Ifx32.RETCODE rc = Ifx32.SQLFetch(hstmt);
			if (rc == Ifx32.RETCODE.NO_DATA)
				return false;
			Check(rc);
			// Every column is read into the array at fetch time. The getters then read only the
			// array, so they can be called in any order and as often as needed.
			object[] row = new object[FieldCount];
			for (int i = 0; i < row.Length; i++)
				row[i] = GetColumnValue(i);
			values = row;
			anyRow = true;
			return true;
		}

		public override bool NextResult()
		{
			// Trace
			IfxTrace trace = IfxTrace.GetIfxTrace();
			if (trace != null)
				trace.ApiEntry();

			Ifx32.RETCODE rc = Ifx32.SQLMoreResults(hstmt);
			// NO_DATA means there are no more results. Any other code is checked, and the new
			// result's columns are described.
			bool more = rc != Ifx32.RETCODE.NO_DATA;
			if (more)
			{
				Check(rc);
				Describe();
			}

			if (trace != null)
				trace.ApiExit();
			return more;
		}

		public override void Close()
		{
			// Trace
			IfxTrace trace = IfxTrace.GetIfxTrace();
			if (trace != null)
				trace.ApiEntry();

			// A second Close does nothing, because the handle is zeroed. The connection itself is
			// left open.
			if (hstmt != IntPtr.Zero)
			{
				Ifx32.SQLFreeHandle(Ifx32.SQL_HANDLE.STMT, hstmt);
				hstmt = IntPtr.Zero;
				Marshal.FreeHGlobal(buffer);
				buffer = IntPtr.Zero;
			}

			if (trace != null)
				trace.ApiExit();
		}

		/// <summary>
		/// The type a column's values take, after its SQL type.
		/// </summary>
		private static Type TypeOf(short sqlType)
		{
			// Standard ODBC SQL type codes. Any code not listed here, including the character
			// types, comes back as a string.
			switch (sqlType)
			{
				case 5: case -6: return typeof(short);
				case 4: return typeof(int);
				case -5: return typeof(long);
				case 7: return typeof(float);
				case 6: case 8: return typeof(double);
				case 2: case 3: return typeof(decimal);
				case -7: return typeof(bool);
				case 91: case 93: return typeof(DateTime);
				case 92: return typeof(TimeSpan);
				case -2: case -3: case -4: return typeof(byte[]);
				case -11: return typeof(Guid);
				default: return typeof(string);
			}
		}

		private object GetColumnValue(int ordinal)
		{
			ushort column = (ushort)(ordinal + 1);
			Type type = TypeOf(sqlTypes[ordinal]);
			// SQL_C_SSHORT, SQL_C_SLONG, SQL_C_SBIGINT, SQL_C_FLOAT, SQL_C_DOUBLE, SQL_C_BIT, SQL_C_TYPE_TIMESTAMP
			if (type == typeof(short))
				return GetFixed(column, -15) ? (object)Marshal.ReadInt16(buffer) : DBNull.Value;
			if (type == typeof(int))
				return GetFixed(column, -16) ? (object)Marshal.ReadInt32(buffer) : DBNull.Value;
			if (type == typeof(long))
				return GetFixed(column, -25) ? (object)Marshal.ReadInt64(buffer) : DBNull.Value;
			// The 32 bits are reinterpreted as a single through their bytes, and the 64 bits below
			// as a double, with no numeric conversion.
			if (type == typeof(float))
				return GetFixed(column, 7) ? (object)BitConverter.ToSingle(BitConverter.GetBytes(Marshal.ReadInt32(buffer)), 0) : DBNull.Value;
			if (type == typeof(double))
				return GetFixed(column, 8) ? (object)BitConverter.Int64BitsToDouble(Marshal.ReadInt64(buffer)) : DBNull.Value;
			if (type == typeof(bool))
				return GetFixed(column, -7) ? (object)(Marshal.ReadByte(buffer) != 0) : DBNull.Value;
			if (type == typeof(DateTime))
			{
				// Date columns are fetched as a timestamp too. The fraction is in nanoseconds and
				// becomes ticks of 100 ns: for example, 123456700 ns becomes 1234567 ticks.
				if (!GetFixed(column, 93))
					return DBNull.Value;
				// year, month, day, hour, minute, second as 16-bit, then the fraction in nanoseconds
				return new DateTime(Marshal.ReadInt16(buffer), Marshal.ReadInt16(buffer, 2), Marshal.ReadInt16(buffer, 4), Marshal.ReadInt16(buffer, 6), Marshal.ReadInt16(buffer, 8), Marshal.ReadInt16(buffer, 10)).AddTicks(Marshal.ReadInt32(buffer, 12) / 100);
			}
			// SQL_C_BINARY, else SQL_C_WCHAR and a conversion of the text
			if (type == typeof(byte[]))
				return (object)GetVariable(column, -2, 0) ?? DBNull.Value;
			// The text comes back as UTF-16 with a 2-byte terminator after each piece. Decimal,
			// time and Guid values are then parsed from that text.
			byte[] data = GetVariable(column, -8, 2);
			if (data == null)
				return DBNull.Value;
			string text = Encoding.Unicode.GetString(data);
			// Parsing uses the invariant culture, so "12.50" becomes 12.50m whatever the current
			// culture is.
			if (type == typeof(decimal))
				return decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
			if (type == typeof(TimeSpan))
				return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
			if (type == typeof(Guid))
				return new Guid(text);
			return text;
		}

		/// <summary>
		/// Gets a fixed-size value into the buffer; false for NULL.
		/// </summary>
		private bool GetFixed(ushort column, short cType)
		{
			IntPtr indicator;
			// Fixed-size values always fit in the 4096-byte buffer, so one call is enough.
			Check(Ifx32.SQLGetData(hstmt, column, cType, buffer, (IntPtr)BufferSize, out indicator));
			// -1 is SQL_NULL_DATA
			return (long)indicator != -1;
		}

		/// <summary>
		/// Gets a value of any length piece by piece; null for NULL. terminator is the size of the
		/// terminator the client writes after each piece.
		/// </summary>
		private byte[] GetVariable(ushort column, short cType, int terminator)
		{
			// Example: for a binary value of 10000 bytes with no terminator, the first two calls
			// return SUCCESS_WITH_INFO and copy 4096 bytes each. The third returns SUCCESS with a
			// length of 1808 and copies 1808 bytes, for 10000 bytes in all. For text, each full
			// piece holds 4094 bytes.
			MemoryStream data = new MemoryStream();
			byte[] piece = new byte[BufferSize];
			while (true)
			{
				IntPtr indicator;
				Ifx32.RETCODE rc = Ifx32.SQLGetData(hstmt, column, cType, buffer, (IntPtr)BufferSize, out indicator);
				// NO_DATA means the previous call already returned the last piece. A zero-length
				// value instead returns SUCCESS with length 0 and gives an empty array.
				if (rc == Ifx32.RETCODE.NO_DATA)
					break;
				Check(rc);
				long length = (long)indicator;
				if (length == -1)
					return null;
				// -4 is SQL_NO_TOTAL: more than the buffer holds
				int count = ((length == -4) || (length > BufferSize - terminator)) ? BufferSize - terminator : (int)length;
				Marshal.Copy(buffer, piece, 0, count);
				data.Write(piece, 0, count);
				// SUCCESS marks the last piece. SUCCESS_WITH_INFO passes Check and means more data
				// remains.
				if (rc == Ifx32.RETCODE.SUCCESS)
					break;
			}
			return data.ToArray();
		}

		private string GetColumnAttribute(int ordinal, ushort field)
		{
			StringBuilder text = new StringBuilder(256);
			short length;
			IntPtr numeric;
			// 512 is the size in bytes of the 256-character wide-text builder.
			Check(Ifx32.SQLColAttributeW(hstmt, (ushort)(ordinal + 1), field, text, 512, out length, out numeric));
			return text.ToString();
		}

		/// <summary>
		/// The columns' schema, with the base table and column that the client names and the key
		/// columns of that table as IsKey.
		/// </summary>
		public override DataTable GetSchemaTable()
		{
			// Trace
			IfxTrace trace = IfxTrace.GetIfxTrace();
			if (trace != null)
				trace.ApiEntry();

			DataTable schema = new DataTable("SchemaTable");
			schema.Columns.Add("ColumnName", typeof(string));
			schema.Columns.Add("ColumnOrdinal", typeof(int));
			schema.Columns.Add("ColumnSize", typeof(int));
			schema.Columns.Add("DataType", typeof(Type));
			schema.Columns.Add("ProviderType", typeof(int));
			schema.Columns.Add("AllowDBNull", typeof(bool));
			schema.Columns.Add("IsKey", typeof(bool));
			schema.Columns.Add("BaseTableName", typeof(string));
			schema.Columns.Add("BaseColumnName", typeof(string));
			// Keys are fetched once, for the first column that names a base table. Every column is
			// then matched against that one list by its base column name.
			ArrayList keys = null;
			for (int i = 0; i < FieldCount; i++)
			{
				// SQL_DESC_BASE_TABLE_NAME, SQL_DESC_BASE_COLUMN_NAME
				string table = GetColumnAttribute(i, 23);
				string column = GetColumnAttribute(i, 22);
				if ((keys == null) && (table.Length > 0))
					keys = GetPrimaryKeys(table);
				// IsKey is true only when a key list exists and holds the base column name
				// exactly.
				schema.Rows.Add(names[i], i, sizes[i], TypeOf(sqlTypes[i]), (int)sqlTypes[i], nullables[i], (keys != null) && keys.Contains(column), table, column);
			}

			if (trace != null)
				trace.ApiExit();
			return schema;
		}

		/// <summary>
		/// The key columns of a table, from the client's primary-key call on a statement of its own.
		/// </summary>
		private ArrayList GetPrimaryKeys(string table)
		{
			// A separate statement keeps this reader's current result undisturbed. Catalog and
			// schema are passed as null, so only the table name narrows the search.
			IntPtr keyStmt = connection.AllocStatement();
			Ifx32.RETCODE rc = Ifx32.SQLPrimaryKeysW(keyStmt, null, 0, null, 0, table, -3);
			if (rc != Ifx32.RETCODE.SUCCESS)
			{
				// On failure HandleError throws, and the finally block frees keyStmt. On success,
				// the nested reader takes ownership of keyStmt and frees it when disposed.
				try
				{
					connection.HandleError(keyStmt, Ifx32.SQL_HANDLE.STMT, rc);
				}
				finally
				{
					Ifx32.SQLFreeHandle(Ifx32.SQL_HANDLE.STMT, keyStmt);
				}
			}
			ArrayList keys = new ArrayList();
			using (IfxDataReader reader = new IfxDataReader(connection, keyStmt))
			{
				// the fourth column is COLUMN_NAME
				while (reader.Read())
					keys.Add(reader.GetString(3));
			}
			return keys;
		}

		public override string GetName(int ordinal)
		{
			return names[ordinal];
		}

		public override int GetOrdinal(string name)
		{
			for (int i = 0; i < names.Length; i++)
			{
				// The match ignores case, and the first match wins when names repeat. An unknown
				// name throws IndexOutOfRangeException.
				if (string.Equals(names[i], name, StringComparison.OrdinalIgnoreCase))
					return i;
			}
			throw new IndexOutOfRangeException(name);
		}

		public override Type GetFieldType(int ordinal)
		{
			return TypeOf(sqlTypes[ordinal]);
		}

		public override string GetDataTypeName(int ordinal)
		{
			// SQL_DESC_TYPE_NAME
			return GetColumnAttribute(ordinal, 14);
		}

		public override object GetValue(int ordinal)
		{
			// values is null before the first Read, after a Read that returned false, and after
			// NextResult.
			if (values == null)
				throw new InvalidOperationException("No row has been read.");
			return values[ordinal];
		}

		public override int GetValues(object[] values)
		{
			// For example, an array of 5 with 3 columns fills 3 slots and returns 3.
			int count = Math.Min(values.Length, FieldCount);
			for (int i = 0; i < count; i++)
				values[i] = GetValue(i);
			return count;
		}

		public override bool IsDBNull(int ordinal)
		{
			// NULL is held as DBNull. The typed getters below cast the stored value directly, so
			// on NULL they throw InvalidCastException.
			return GetValue(ordinal) is DBNull;
		}

		public override bool GetBoolean(int ordinal)
		{
			return (bool)GetValue(ordinal);
		}

		public override byte GetByte(int ordinal)
		{
			// Convert accepts the short of a tinyint column, but a value above 255 throws
			// OverflowException.
			return Convert.ToByte(GetValue(ordinal));
		}

		public override char GetChar(int ordinal)
		{
			// Takes the first character of the text. An empty string throws
			// IndexOutOfRangeException.
			return ((string)GetValue(ordinal))[0];
		}

		public override DateTime GetDateTime(int ordinal)
		{
			return (DateTime)GetValue(ordinal);
		}

		public override decimal GetDecimal(int ordinal)
		{
			return (decimal)GetValue(ordinal);
		}

		public override double GetDouble(int ordinal)
		{
			return (double)GetValue(ordinal);
		}

		public override float GetFloat(int ordinal)
		{
			// Unboxing needs the exact type from TypeOf: a double column read here throws
			// InvalidCastException.
			return (float)GetValue(ordinal);
		}

		public override Guid GetGuid(int ordinal)
		{
			return (Guid)GetValue(ordinal);
		}

		public override short GetInt16(int ordinal)
		{
			return (short)GetValue(ordinal);
		}

		public override int GetInt32(int ordinal)
		{
			return (int)GetValue(ordinal);
		}

		public override long GetInt64(int ordinal)
		{
			return (long)GetValue(ordinal);
		}

		public override string GetString(int ordinal)
		{
			return (string)GetValue(ordinal);
		}

		public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
		{
			return CopyOut((byte[])GetValue(ordinal), dataOffset, buffer, bufferOffset, length);
		}

		public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
		{
			return CopyOut(((string)GetValue(ordinal)).ToCharArray(), dataOffset, buffer, bufferOffset, length);
		}

		/// <summary>
		/// Copies up to length items of data from dataOffset; with no buffer, gives data's length.
		/// </summary>
		private static long CopyOut(Array data, long dataOffset, Array buffer, int bufferOffset, int length)
		{
			if (buffer == null)
				return data.Length;
			// Example: with 10 items, dataOffset 8 and length 5, min(5, 2) gives 2 items copied.
			int count = (int)Math.Max(0, Math.Min(length, data.Length - dataOffset));
			Array.Copy(data, dataOffset, buffer, bufferOffset, count);
			return count;
		}

		public override IEnumerator GetEnumerator()
		{
			// DbEnumerator walks the rows by calling Read on this reader.
			return new DbEnumerator(this);
		}
	}
}
