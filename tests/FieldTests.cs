/*
 * Checks how Field maps each declared column type to a .NET value and a DbType, and how
 * FieldCollection finds, indexes and copies its fields. RecordsetTests reuses the table from
 * CreateAllTypes, so its column order from i to bin fixes the indexes that both test classes use.
 * The second test covers the failures when a name or index is unknown, when the cursor sits past
 * either end, and when the recordset is closed.
 */
using System;
using System.Collections;
using System.Data;
using System.Runtime.InteropServices;
using InTheHand.AdoceNet;
using Xunit;

namespace InTheHand.Tests
{
	public class FieldTests : DatabaseTest
	{
		internal const string CreateAllTypes = "CREATE TABLE t (i INT, s SMALLINT, us UNSIGNED SMALLINT, ui UNSIGNED INT, "
			+ "d FLOAT, dt DATETIME, b BIT, v NVARCHAR(20), l NTEXT, bin IMAGE)";

		[Fact]
		public void ReadsEveryMappedTypeAndNull()
		{
			Connection connection = Open(CreateAllTypes,
				"INSERT INTO t VALUES (-7, 300, 65000, 4000000000, 1.5, '2024-02-29 13:45:10', 1, 'short', 'long text', x'00FF10')",
				"INSERT INTO t (i) VALUES (NULL)");
			Recordset recordset = new Recordset();
			recordset.Open("t", connection);
			FieldCollection fields = recordset.Fields;
			Assert.Equal(10, fields.Count);
			// Expected values are boxed with their exact types, because Assert.Equal on objects
			// compares types too: 300 must come back as a short, not an int.
			object[] values = { -7, (short)300, (ushort)65000, 4000000000u, 1.5, new DateTime(2024, 2, 29, 13, 45, 10), true, "short", "long text", new byte[] { 0, 255, 16 } };
			DbType[] types = { DbType.Int32, DbType.Int16, DbType.UInt16, DbType.UInt32, DbType.Double, DbType.DateTime, DbType.Boolean, DbType.String, DbType.String, DbType.Object };
			int i = 0;
			foreach (Field field in (IEnumerable)fields)
			{
				Assert.Equal(values[i], field.Value);
				Assert.Equal(types[i], field.Type);
				// Field.ToString is expected to match the value's own ToString, so the byte array
				// gives its type name.
				Assert.Equal(values[i].ToString(), field.ToString());
				i++;
			}
			Assert.Equal(10, i);
			Assert.Equal("v", fields["V"].Name);
			Assert.Equal(20, fields["v"].DefinedSize);
			// ActualSize counts bytes: the five-character 'short' gives 10, two per character,
			// while DefinedSize reports the declared 20.
			Assert.Equal(10, fields["v"].ActualSize);
			Assert.Equal(4, fields["i"].DefinedSize);
			Assert.Equal(10, fields["i"].Precision);
			Assert.Equal(0, fields["i"].NumericScale);
			Assert.Equal(0x70, fields["i"].Attributes);
			Assert.True(((IList)fields).Contains("bin"));
			// The IList view compares names exactly, unlike the indexer: dt is found at 5 but DT
			// is not.
			Assert.Equal(5, ((IList)fields).IndexOf("dt"));
			Assert.Equal(-1, ((IList)fields).IndexOf("DT"));
			Field[] copied = new Field[12];
			((ICollection)fields).CopyTo(copied, 2);
			// Copying from index 2 puts the first field in slot 2 and the tenth in slot 11 of the
			// 12-slot array.
			Assert.Equal(new[] { "i", "bin" }, new[] { copied[2].Name, copied[11].Name });
			recordset.MoveNext();
			foreach (Field field in (IEnumerable)fields)
			{
				// The second row set only i, to NULL, so every column, including those it never
				// named, reads as DBNull.
				Assert.Equal(DBNull.Value, field.Value);
			}
			Assert.Equal(0, fields["v"].ActualSize);
			recordset.Close();
			connection.Dispose();
		}

		[Fact]
		public void ReadingAndMovingFailWhereNoRowIs()
		{
			Connection connection = Open("CREATE TABLE t (i INT)", "INSERT INTO t VALUES (1)");
			Recordset recordset = connection.Execute("SELECT i FROM t");
			Assert.Throws<ArgumentException>(() => recordset.Fields["missing"]);
			Assert.Throws<IndexOutOfRangeException>(() => recordset.Fields[1]);
			recordset.MoveNext();
			Assert.True(recordset.EOF);
			// Reading a value at EOF fails with a provider error number that the test pins
			// exactly.
			Assert.Equal(unchecked((int)0x800A0BCD), Assert.Throws<ExternalException>(() => recordset.Fields[0].Value).ErrorCode);
			Assert.Throws<ExternalException>(() => recordset.MoveNext());
			recordset.MoveFirst();
			// From the first row, one MovePrevious lands on BOF without error; only a second move
			// past it throws.
			recordset.MovePrevious();
			Assert.True(recordset.BOF);
			Assert.Throws<ExternalException>(() => recordset.MovePrevious());
			recordset.Close();
			// Once closed, Fields throws NotSupportedException and a second Close throws
			// ExternalException.
			Assert.Throws<NotSupportedException>(() => recordset.Fields);
			Assert.Throws<ExternalException>(() => recordset.Close());
			connection.Dispose();
		}
	}
}
