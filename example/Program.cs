using System;
using System.Runtime.InteropServices;
using InTheHand.AdoceNet;

namespace InTheHand.AdoceNet.Example
{
	/// <summary>
	/// Opens a connection on the database file named by the argument, creates a table, inserts two
	/// rows and prints every row's fields. A statement that fails prints the provider's errors.
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			Connection connection = new Connection();
			connection.Open("Data Source=" + args[0]);
			Run(connection, "CREATE TABLE contacts (id INT, name NVARCHAR(40), born DATETIME, active BIT, rating FLOAT)");
			Run(connection, "INSERT INTO contacts VALUES (1, 'Ada', '1815-12-10 08:30:00', 1, 4.5)");
			Run(connection, "INSERT INTO contacts VALUES (2, 'Alan', '1912-06-23 12:00:00', 0, 4.25)");
			Recordset recordset = new Recordset();
			recordset.Open("contacts", connection);
			while (!recordset.EOF)
			{
				foreach (Field field in recordset.Fields)
				{
					Console.Write(field.Name + " (" + field.Type + ") = " + field.Value + "; ");
				}
				Console.WriteLine();
				recordset.MoveNext();
			}
			recordset.Close();
			connection.Close();
		}

		/// <summary>
		/// Runs a statement; when it fails, prints the errors the provider recorded and goes on.
		/// </summary>
		static void Run(Connection connection, string sql)
		{
			try
			{
				connection.ExecuteNonQuery(sql);
			}
			catch (ExternalException)
			{
				foreach (Error error in connection.Errors)
				{
					Console.WriteLine("Error 0x" + error.Number.ToString("X8") + " from " + error.Source + ": " + error.Description);
				}
			}
		}
	}
}
