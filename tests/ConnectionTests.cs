/*
 * Exercises Connection against a real database file: opening and closing by connection string,
 * running statements through ExecuteNonQuery and Execute, reading the provider's error collection
 * after a failed statement, and flushing to storage. The test classes in this namespace that need
 * a database derive from DatabaseTest. Its Open helper returns a connection that has already run
 * the given statements, so a failing setup statement throws before the test's own asserts. Each
 * test disposes its connection itself. DatabaseTest.Dispose only deletes the file, and xUnit calls
 * it after each test because it builds a new instance per test.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using InTheHand.AdoceNet;
using Xunit;

namespace InTheHand.Tests
{
	/// <summary>
	/// Each test gets a database file of its own in a temporary folder, deleted afterwards.
	/// </summary>
	public abstract class DatabaseTest : IDisposable
	{
		/// <summary>
		/// A new GUID in N format, 32 hex digits with no dashes, gives each test instance a file of
		/// its own, so no test sees another's tables.
		/// </summary>
		protected readonly string m_path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".cdb");

		protected string Source
		{
			get { return "Data Source=" + m_path; }
		}

		/// <summary>
		/// An open connection on the test's file that has run the given statements.
		/// </summary>
		protected Connection Open(params string[] statements)
		{
			Connection connection = new Connection();
			connection.Open(Source);
			foreach (string statement in statements)
			{
				connection.ExecuteNonQuery(statement);
			}
			return connection;
		}

		public void Dispose()
		{
			// File.Delete does nothing when the file is absent, so a test that never opened a
			// connection still disposes without error.
			File.Delete(m_path);
		}
	}

	public class ConnectionTests : DatabaseTest
	{
		[Fact]
		public void ConnectsAndCloses()
		{
			Connection connection = new Connection();
			Assert.Equal(ConnectionState.Closed, connection.State);
			connection.ConnectionString = Source;
			connection.Open();
			Assert.Equal(ConnectionState.Open, connection.State);
			Assert.True(File.Exists(m_path));
			Assert.Equal(Source, connection.ConnectionString);
			// ToString is expected to join the type's full name and the connection string with a
			// colon and a space.
			Assert.Equal(typeof(Connection) + ": " + Source, connection.ToString());
			Assert.Matches(@"^3\.\d+\.\d+\.1\.0$", connection.Version);
			connection.Close();
			Assert.Equal(ConnectionState.Closed, connection.State);
			// Reopening after Close shows a closed connection can be reused; Dispose is then left
			// to close it.
			connection.Open(Source);
			connection.Dispose();
		}

		[Fact]
		public void RunsSql()
		{
			Connection connection = Open("CREATE TABLE t (id INT, name NVARCHAR(10))",
				"INSERT INTO t VALUES (1, 'a')", "INSERT INTO t VALUES (2, 'b')",
				"UPDATE t SET name = 'c' WHERE id = 2", "DELETE FROM t WHERE id = 1");
			// Execute returns null for a statement that yields no rows, and a Recordset when it
			// does.
			Assert.Null(connection.Execute("INSERT INTO t VALUES (3, 'd')"));
			Recordset recordset = connection.Execute("SELECT name FROM t ORDER BY id");
			Assert.Equal(1, recordset.State);
			Assert.Equal(2, recordset.Count);
			Assert.Equal("c", recordset.Fields[0].Value);
			Assert.Equal("SELECT name FROM t ORDER BY id", recordset.Source);
			// ActiveConnection reports the connection string, not the Connection object.
			Assert.Equal(Source, recordset.ActiveConnection);
			recordset.MoveNext();
			// Lookup by name ignores case, since the column was created as name.
			Assert.Equal("d", recordset.Fields["NAME"].Value);
			recordset.Dispose();
			connection.Dispose();
		}

		[Fact]
		public void ReadsTheProvidersErrors()
		{
			Connection connection = Open();
			ErrorCollection errors = connection.Errors;
			Assert.Equal(0, errors.Count);
			ExternalException thrown = Assert.Throws<ExternalException>(() => connection.ExecuteNonQuery("SELECT * FROM missing"));
			// The collection read before the failing call now holds the new error, so it follows
			// the connection's current errors rather than being a snapshot.
			Assert.Equal(1, errors.Count);
			Error error = errors[0];
			Assert.Equal(thrown.ErrorCode, error.Number);
			// The test pins both the provider's error number and the native error; the exception's
			// ErrorCode carries the same number.
			Assert.Equal(unchecked((int)0x80040E14), error.Number);
			Assert.Contains("no such table: missing", error.Description);
			Assert.Equal(1, error.NativeError);
			Assert.False(string.IsNullOrEmpty(error.Source));
			Assert.Equal(typeof(Error) + ": " + error.Number + " " + error.Description, error.ToString());
			object[] copied = new object[2];
			// CopyTo honours its start index: with index 1 the single error lands in the second
			// slot.
			errors.CopyTo(copied, 1);
			Assert.Equal(error.Description, ((Error)copied[1]).Description);
			foreach (Error each in (IEnumerable)errors)
			{
				Assert.Equal(error.Description, each.Description);
			}
			Assert.Throws<ExternalException>(() => connection.Execute("INSERT INTO nowhere VALUES (1)"));
			// After the second failure, index 0 holds the error for the new statement.
			Assert.Contains("nowhere", connection.Errors[0].Description);
			errors.Clear();
			Assert.Equal(0, connection.Errors.Count);
			connection.Dispose();
		}

		[Fact]
		public void FlushesToStorage()
		{
			Connection connection = Open("PRAGMA journal_mode=WAL", "CREATE TABLE t (id INT)", "INSERT INTO t VALUES (1)");
			connection.Flush();
			Assert.Equal(0, new FileInfo(m_path + "-wal").Length);
			connection.ExecuteNonQuery("INSERT INTO t VALUES (2)");
			// The static overload flushes by file path while this connection stays open.
			Connection.Flush(m_path);
			connection.ExecuteNonQuery("INSERT INTO t VALUES (3)");
			// Close(true) still closes, and the rows of all three inserts survive reopening.
			connection.Close(true);
			Assert.Equal(ConnectionState.Closed, connection.State);
			connection.Open();
			Assert.Equal(3, connection.Execute("SELECT * FROM t").Count);
			connection.Dispose();
		}

		[Fact]
		public void ClosedConnectionRefusesCloseAndFlush()
		{
			Connection connection = new Connection();
			// Close and Flush on a connection that was never opened throw NotSupportedException,
			// while running SQL fails with ExternalException as a provider error does.
			Assert.Throws<NotSupportedException>(() => connection.Close());
			Assert.Throws<NotSupportedException>(() => connection.Flush());
			Assert.Throws<ExternalException>(() => connection.ExecuteNonQuery("SELECT 1"));
		}
	}
}
