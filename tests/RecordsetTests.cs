/*
 * Drives Recordset as a cursor over a real table. It covers absolute and relative moves,
 * bookmarks, paging and clones, and edits through Fields with AddNew, Update, CancelUpdate and
 * Delete, along with the ListChanged events they raise. It also covers binding through Windows
 * Forms and filling a DataSet. Edits need LockType.Optimistic; a recordset opened with the default
 * lock type refuses them, and so does a clone. The tests read positions as one-based and rely on a
 * table opened by name returning rows in insert order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using InTheHand.AdoceNet;
using Xunit;

namespace InTheHand.Tests
{
	public class RecordsetTests : DatabaseTest
	{
		[Fact]
		public void OpensAndMoves()
		{
			Connection connection = Open("CREATE TABLE t (id INT)");
			for (int i = 1; i <= 25; i++)
			{
				connection.ExecuteNonQuery("INSERT INTO t VALUES (" + i + ")");
			}
			Recordset recordset = new Recordset();
			recordset.Open("t", connection, LockType.Optimistic, CommandType.TableDirect);
			Assert.Equal("t", recordset.Source);
			Assert.Equal(LockType.Optimistic, recordset.LockType);
			Assert.True(recordset.Supports(CursorOptions.Update));
			Assert.Equal(25, recordset.Count);
			recordset.MoveLast();
			recordset.MovePrevious();
			recordset.Move(-3);
			// MoveLast puts the cursor on row 25, MovePrevious on 24 and Move(-3) on 21, which
			// AbsolutePosition reports one-based.
			Assert.Equal(21, recordset.AbsolutePosition);
			// A move with a bookmark counts from that row: two past First is row 3, and one before
			// Last is row 24.
			recordset.Move(2, Bookmarks.First);
			Assert.Equal(3, recordset.Fields[0].Value);
			recordset.Move(-1, Bookmarks.Last);
			string mark = recordset.Bookmark;
			recordset.AbsolutePosition = 5;
			Assert.Equal(5, recordset.Fields[0].Value);
			// Setting Bookmark back to the saved string restores row 24 after AbsolutePosition
			// moved elsewhere.
			recordset.Bookmark = mark;
			Assert.Equal(24, recordset.Fields[0].Value);
			// With the default PageSize of 10, 25 rows make 3 pages and row 24 lies on page 3;
			// with PageSize 5, page 2 begins at row 6.
			Assert.Equal(10, recordset.PageSize);
			Assert.Equal(3, recordset.PageCount);
			Assert.Equal(3, recordset.AbsolutePage);
			recordset.PageSize = 5;
			recordset.AbsolutePage = 2;
			Assert.Equal(6, recordset.AbsolutePosition);
			// A clone is read-only whatever the source's lock type, and it starts on its first row
			// rather than on the source's current one, yet it accepts the source's bookmarks.
			Recordset clone = recordset.Clone();
			Assert.Equal(LockType.ReadOnly, clone.LockType);
			Assert.False(clone.Supports(CursorOptions.Update));
			Assert.Equal(1, clone.Fields[0].Value);
			clone.Bookmark = mark;
			Assert.Equal(24, clone.Fields[0].Value);
			recordset.Move(100);
			Assert.True(recordset.EOF);
			// Past the end, AbsolutePosition reports -3 instead of a row number.
			Assert.Equal(-3, recordset.AbsolutePosition);
			recordset.Close();
			// Open also accepts a connection string in place of a Connection.
			recordset.Open("SELECT id FROM t WHERE id > 20", Source);
			Assert.Equal(5, recordset.Count);
			recordset.Dispose();
			clone.Dispose();
			connection.Dispose();
		}

		[Fact]
		public void ChangesRows()
		{
			Connection connection = Open(FieldTests.CreateAllTypes);
			Recordset recordset = new Recordset();
			recordset.Open("t", Source, LockType.Optimistic);
			List<ListChangedEventArgs> events = new List<ListChangedEventArgs>();
			recordset.ListChanged += delegate(object sender, ListChangedEventArgs e) { events.Add(e); };
			object[] values = { 42, (short)-5, (ushort)65000, 4000000000u, 2.25, new DateTime(1815, 12, 10, 8, 30, 0), true, "h\u00e9llo", "long", new byte[] { 1, 2, 3 } };
			recordset.AddNew();
			Assert.Equal(EditMode.Add, recordset.EditMode);
			for (int i = 0; i < values.Length; i++)
			{
				recordset.Fields[i].Value = values[i];
			}
			recordset.Update();
			recordset.AddNew();
			// Narrower .NET types are widened to the column: the byte 200 reads back as the short
			// 200, and the float 1.5 as a double.
			recordset.Fields["s"].Value = (byte)200;
			recordset.Fields["d"].Value = 1.5f;
			recordset.Fields["v"].Value = DBNull.Value;
			recordset.Update();
			// Each Update of a new row raises one event, so the second row's ItemAdded is at index
			// 1 with NewIndex 1.
			Assert.Equal(ListChangedType.ItemAdded, events[1].ListChangedType);
			Assert.Equal(1, events[1].NewIndex);
			recordset.Requery();
			Assert.Equal(ListChangedType.Reset, events[2].ListChangedType);
			Assert.Equal(2, recordset.Count);
			for (int i = 0; i < values.Length; i++)
			{
				Assert.Equal(values[i], recordset.Fields[i].Value);
			}
			recordset.MoveNext();
			Assert.Equal((short)200, recordset.Fields["s"].Value);
			Assert.Equal(1.5, recordset.Fields["d"].Value);
			Assert.Equal(DBNull.Value, recordset.Fields["v"].Value);
			recordset.MoveFirst();
			recordset.Fields["i"].Value = 7;
			// Setting a field on an existing row starts an edit that shows the new value at once;
			// CancelUpdate restores 42 without writing it.
			Assert.Equal(EditMode.InProgress, recordset.EditMode);
			Assert.Equal(7, recordset.Fields["i"].Value);
			recordset.CancelUpdate();
			Assert.Equal(EditMode.None, recordset.EditMode);
			Assert.Equal(42, recordset.Fields["i"].Value);
			// Delete takes effect at once: Count drops to 1 and EditMode becomes Delete.
			recordset.Delete();
			Assert.Equal(ListChangedType.ItemDeleted, events[3].ListChangedType);
			Assert.Equal(EditMode.Delete, recordset.EditMode);
			Assert.Equal(1, recordset.Count);
			recordset.Delete();
			// The second Delete on the same row raised no further event, leaving four in all.
			Assert.Equal(4, events.Count);
			// The deleted row stays current until a move, and reading it throws with the message
			// DeletedRow.
			Assert.Equal("DeletedRow", Assert.Throws<ExternalException>(() => recordset.Fields["i"].Value).Message);
			recordset.MoveNext();
			Assert.Equal((short)200, recordset.Fields["s"].Value);
			// Only the second added row remains in the table.
			Assert.Equal(1, connection.Execute("SELECT COUNT(*) FROM t").Fields[0].Value);
			connection.Dispose();
		}

		[Fact]
		public void BindsAsWindowsFormsDoes()
		{
			Connection connection = Open("CREATE TABLE t (id INT, name NVARCHAR(10))", "INSERT INTO t VALUES (1, 'a')", "INSERT INTO t VALUES (2, 'b')");
			Recordset recordset = new Recordset();
			recordset.Open("SELECT id, name FROM t ORDER BY id", connection, LockType.Optimistic);
			// BindingContext supplies a CurrencyManager over the recordset, and its item
			// properties come from the recordset's columns.
			CurrencyManager manager = (CurrencyManager)new BindingContext()[recordset];
			PropertyDescriptorCollection properties = manager.GetItemProperties();
			Assert.Equal(2, properties.Count);
			Assert.Equal(typeof(int), properties["id"].PropertyType);
			Assert.False(properties["name"].IsReadOnly);
			Assert.Equal(2, manager.Count);
			Assert.Equal("a", properties["name"].GetValue(manager.Current));
			properties["name"].SetValue(manager.Current, "z");
			manager.Position = 1;
			Assert.Equal("b", properties["name"].GetValue(manager.Current));
			// The value set through the descriptor is in the table once the manager has moved on
			// to the next row.
			Assert.Equal("z", connection.Execute("SELECT name FROM t WHERE id = 1").Fields[0].Value);
			// A recordset from Execute reports its columns as read-only.
			Assert.True(((ITypedList)connection.Execute("SELECT * FROM t")).GetItemProperties(null)["name"].IsReadOnly);
			connection.Dispose();
		}

		[Fact]
		public void FillsADataSet()
		{
			Connection connection = Open("CREATE TABLE t (id INT, name NVARCHAR(10))", "INSERT INTO t VALUES (1, 'a')", "INSERT INTO t VALUES (2, 'b')");
			DataSet dataSet = new DataSet();
			Recordset recordset = connection.Execute("SELECT id, name FROM t ORDER BY id");
			// Fill copies the rows into a table named t and maps the column types from the fields.
			recordset.Fill(dataSet, "t");
			DataTable table = dataSet.Tables["t"];
			Assert.Equal(typeof(int), table.Columns["id"].DataType);
			Assert.Equal(2, table.Rows.Count);
			Assert.Equal("b", table.Rows[1]["name"]);
			connection.Dispose();
		}

		[Fact]
		public void RefusesChangesAndPlacesOutOfRange()
		{
			Connection connection = Open("CREATE TABLE t (id INT)", "CREATE TABLE u (id INT)", "INSERT INTO t VALUES (1)", "INSERT INTO u VALUES (1)");
			Recordset recordset = new Recordset();
			recordset.Open("t", connection);
			// With the default lock type, AddNew, field writes and Delete all fail as provider
			// errors.
			Assert.False(recordset.Supports(CursorOptions.AddNew));
			Assert.Throws<ExternalException>(() => recordset.AddNew());
			Assert.Throws<ExternalException>(() => recordset.Fields[0].Value = 2);
			Assert.Throws<ExternalException>(() => recordset.Delete());
			// AbsolutePage past the single page throws ArgumentOutOfRangeException, while
			// AbsolutePosition 2 fails in the provider.
			Assert.Throws<ArgumentOutOfRangeException>(() => recordset.AbsolutePage = 2);
			Assert.Throws<ExternalException>(() => recordset.AbsolutePosition = 2);
			// LockType cannot be changed while the recordset is open.
			Assert.Throws<NotSupportedException>(() => recordset.LockType = LockType.Optimistic);
			recordset.Close();
			recordset.Open("SELECT t.id, u.id FROM t, u", connection, LockType.Optimistic);
			// Even with Optimistic locking, the fields of a join refuse updates.
			Assert.Throws<ExternalException>(() => recordset.Fields[0].Value = 2);
			recordset.Close();
			recordset.Open("t", connection, LockType.Optimistic);
			recordset.MoveNext();
			// Delete at EOF throws RowNotInTableException rather than a provider error.
			Assert.Throws<RowNotInTableException>(() => recordset.Delete());
			recordset.Close();
			// AbsolutePosition cannot be read once the recordset is closed.
			Assert.Throws<NotSupportedException>(() => recordset.AbsolutePosition);
			connection.Dispose();
		}
	}
}
