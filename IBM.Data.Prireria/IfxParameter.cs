using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Ifx32 = IBM.Data.Common.UnsafeNativeMethods.Ifx32;

namespace IBM.Data.Prireria
{
	/// <summary>
	/// An input parameter, bound by its position in the command's collection. An adapter takes its
	/// value from SourceColumn in the row's SourceVersion.
	/// </summary>
	public sealed class IfxParameter : DbParameter
	{
		private DbType dbType = DbType.String;
		private ParameterDirection direction = ParameterDirection.Input;
		private DataRowVersion sourceVersion = DataRowVersion.Current;
		private string parameterName = string.Empty;
		private string sourceColumn = string.Empty;
		private object value;

		public IfxParameter()
		{
		}

		/// <summary>
		/// Kept for the caller: the value's own type chooses how it is bound.
		/// </summary>
		public override DbType DbType
		{
			get
			{
				return dbType;
			}
			set
			{
				dbType = value;
			}
		}

		public override ParameterDirection Direction
		{
			get
			{
				return direction;
			}
			set
			{
				if (value != ParameterDirection.Input)
					throw new NotSupportedException("Only input parameters are supported.");
				direction = value;
			}
		}

		public override bool IsNullable { get; set; }

		public override string ParameterName
		{
			get
			{
				return parameterName;
			}
			set
			{
				parameterName = value ?? string.Empty;
			}
		}

		public override int Size { get; set; }

		public override string SourceColumn
		{
			get
			{
				return sourceColumn;
			}
			set
			{
				sourceColumn = value ?? string.Empty;
			}
		}

		public override bool SourceColumnNullMapping { get; set; }

		public override DataRowVersion SourceVersion
		{
			get
			{
				return sourceVersion;
			}
			set
			{
				sourceVersion = value;
			}
		}

		public override object Value
		{
			get
			{
				return value;
			}
			set
			{
				this.value = value;
			}
		}

		public override void ResetDbType()
		{
			dbType = DbType.String;
		}

		/// <summary>
		/// Binds the value as parameter number of the statement, in a buffer that must live until
		/// the statement has run: its first 8 bytes hold the length or the null indicator, the
		/// value follows. Integers go as 64-bit, floating values as double, decimals and dates as
		/// text of their SQL type, everything else, and NULL, as text.
		/// </summary>
		internal IntPtr Bind(IntPtr hstmt, ushort number, IfxConnection connection)
		{
			// SQL_C_WCHAR, SQL_WVARCHAR
			short cType = -8;
			short sqlType = -9;
			byte[] data;
			TypeCode code = (value == null) ? TypeCode.Empty : Convert.GetTypeCode(value);
			if ((value == null) || (value is DBNull))
			{
				data = null;
			}
			else if (value is byte[])
			{
				data = (byte[])value;
				cType = -2;
				sqlType = -3;
			}
			else if (code == TypeCode.Boolean)
			{
				data = new byte[] { (byte)((bool)value ? 1 : 0) };
				cType = sqlType = -7;
			}
			else if ((code == TypeCode.Single) || (code == TypeCode.Double))
			{
				data = BitConverter.GetBytes(Convert.ToDouble(value));
				cType = sqlType = 8;
			}
			else if ((code >= TypeCode.SByte) && (code <= TypeCode.UInt64))
			{
				data = BitConverter.GetBytes(Convert.ToInt64(value));
				cType = -25;
				sqlType = -5;
			}
			else
			{
				string text = (code == TypeCode.DateTime) ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
				data = Encoding.Unicode.GetBytes(text);
				if (code == TypeCode.Decimal)
					sqlType = 2;
				else if (code == TypeCode.DateTime)
					sqlType = 93;
			}

			int length = (data == null) ? 0 : data.Length;
			IntPtr buffer = Marshal.AllocHGlobal(8 + Math.Max(length, 2));
			Marshal.WriteInt64(buffer, (data == null) ? -1 : length);
			if (data != null)
				Marshal.Copy(data, 0, buffer + 8, length);
			// 1: an input parameter
			Ifx32.RETCODE rc = Ifx32.SQLBindParameter(hstmt, number, 1, cType, sqlType, (IntPtr)Math.Max(length, 1), 0, buffer + 8, (IntPtr)length, buffer);
			if ((rc != Ifx32.RETCODE.SUCCESS) && (rc != Ifx32.RETCODE.SUCCESS_WITH_INFO))
			{
				Marshal.FreeHGlobal(buffer);
				connection.HandleError(hstmt, Ifx32.SQL_HANDLE.STMT, rc);
			}
			return buffer;
		}
	}
}
