/*
 * Wraps a native connection object, held as a COM pointer, and exposes open, close, execute, state
 * and property access through P/Invoke calls into the adocewrapper library. Each native call's int
 * result goes through AdoceNet.CheckHRESULT, and strings come back as native buffers that are
 * copied and then freed with SysFreeString. Execute wraps any returned recordset pointer in a
 * Recordset, while ExecuteNonQuery releases it. Flush works on the database volume named after
 * "Source=" in the connection string, mounting, flushing and unmounting it through coredll.
 * Dispose closes an open connection before releasing the pointer, and the finalizer calls Dispose
 * too.
 */
using System;
using System.Data;
using System.Runtime.InteropServices;
using System.Reflection;

namespace InTheHand.AdoceNet
{
	public class Connection : IDisposable
	{
		/// <summary>
		/// Native connection pointer owned by this object; every wrapper call passes it as self,
		/// and Dispose releases it once.
		/// </summary>
		private IntPtr m_pConnection;

		[DllImport("adocewrapper", EntryPoint="_Connection_get_Version")]
		unsafe static extern int do_get_Version(IntPtr self,
				                                ref IntPtr pbstr);

		[DllImport("adocewrapper", EntryPoint="_Connection_get_Errors")]
		unsafe static extern int do_get_Errors(IntPtr self,
                                               ref IntPtr ppErrors);

		[DllImport("adocewrapper", EntryPoint="_Connection_Create")]
		unsafe static extern int UnmanagedConstructor(
				ref IntPtr rpConn);

		[DllImport("adocewrapper", EntryPoint="_Connection_get_ConnectionString")]
		unsafe static extern int do_get_ConnectionString(IntPtr self,
				ref IntPtr pbstr);

		[DllImport("adocewrapper", EntryPoint="_Connection_put_ConnectionString")]
		unsafe static extern int do_put_ConnectionString(IntPtr self,
				string pbstr);

		[DllImport("adocewrapper", EntryPoint="_Connection_Close")]
		unsafe static extern int do_Close(IntPtr self);

		[DllImport("adocewrapper", EntryPoint="_Connection_Execute")]
		unsafe static extern int do_Execute(IntPtr self,
                                            string CommandText,
                                            ref IntPtr rpRecordset);

		[DllImport("adocewrapper", EntryPoint="_Connection_Open")]
		unsafe static extern int do_Open(IntPtr self, string ConnectionString);

		[DllImport("adocewrapper", EntryPoint="_Connection_get_State")]
		unsafe static extern int do_get_State(IntPtr self,
				ref int plObjState);

		[DllImport("coredll.dll")]
		static extern int CeMountDBVol(byte[] pGUID, string lpszVol, int dwFlags);

		[DllImport("coredll.dll")]
		static extern int CeFlushDBVol(byte[] pGUID);

		[DllImport("coredll.dll")]
		static extern int CeUnmountDBVol(byte[] pGUID);

		/// <summary>
		/// Guards Dispose so the pointer is released only once, whether Dispose runs directly or
		/// from the finalizer.
		/// </summary>
		bool m_disposed = false;

		/// <summary>
		/// Creates a closed native connection, ready for Open.
		/// </summary>
		public Connection()
		{
			AdoceNet.CheckHRESULT(UnmanagedConstructor(ref m_pConnection));
		}

		/// <summary>
		/// Takes ownership of a pointer that already exists, so no native create call is made here.
		/// </summary>
		internal Connection(IntPtr pConnection)
		{
			m_pConnection = pConnection;
		}

		public void Dispose()
		{
			if (!m_disposed)
			{
				// Close throws when the connection is not open, so the state is checked before
				// closing.
				if (this.State == ConnectionState.Open)
				{
					this.Close();
				}
				AdoceNet.ReleaseCOMPtr(m_pConnection);
				m_disposed = true;
			}
		}

		~Connection()
		{
			Dispose();
		}

		public string ConnectionString
		{
			get
			{
				IntPtr cs = new IntPtr(0);
				string connstr = null;
				// The result is kept before the try so the returned buffer is freed in finally
				// even when the check throws.
				int rc = do_get_ConnectionString(m_pConnection, ref cs);
				try
				{
					AdoceNet.CheckHRESULT(rc);
					connstr = Marshal.PtrToStringUni(cs);
				}
				finally
				{
					AdoceNet.SysFreeString(cs);
				}
				return connstr;
			}
			set
			{
				AdoceNet.CheckHRESULT(do_put_ConnectionString(m_pConnection,
						value));
			}
		}

		internal string Path
		{
			get
			{
				string path = ConnectionString;
				// IndexOf gives -1 when the key is missing, so startindex is 6. Example: "Data
				// Source=\Temp\db.cdb" finds the key at 5, startindex is 12, and "\Temp\db.cdb" is
				// returned; everything after the key to the end of the string is taken.
				int startindex = (path.IndexOf("Source=", 0) + 7);
				// Without a "Source=" key the connection names no volume file, and the path is
				// empty.
				if (startindex < 7)
				{
					return "";
				}
				string localpath = path.Substring(startindex,
						path.Length - startindex);
				return localpath;
			}
		}

		public void Close()
		{
			if (State == ConnectionState.Open)
			{
				AdoceNet.CheckHRESULT(do_Close(m_pConnection));
			}
			else
			{
				// Closing twice is an error, so callers that may already be closed should check
				// State first.
				throw new System.NotSupportedException("Connection is already Closed");
			}
		}

		public void Close(bool flush)
		{
			if (flush)
			{
				// The volume is flushed while the connection is still open, and only then is it
				// closed.
				Flush(this.Path);
			}
			this.Close();
		}

		public Recordset Execute(string commandText)
		{
			IntPtr prs = new IntPtr(0);
			int rc = do_Execute(m_pConnection, commandText, ref prs);
			try
			{
				AdoceNet.CheckHRESULT(rc);
			}
			catch
			{
				// The native call may hand back a recordset pointer even on failure, so it is
				// released before the error is rethrown.
				if (prs != IntPtr.Zero)
				{
					AdoceNet.ReleaseCOMPtr(prs);
				}
				throw;
			}
			// A command that yields no recordset returns null rather than an empty Recordset.
			if (prs == IntPtr.Zero)
			{
				return null;
			}

			// The Recordset takes over ownership of the pointer.
			return new Recordset(prs);
		}

		public void ExecuteNonQuery(string commandText)
		{
			IntPtr prs = new IntPtr(0);
			int rc = do_Execute(m_pConnection, commandText, ref prs);
			try
			{
				AdoceNet.CheckHRESULT(rc);
			}
			catch
			{
				if (prs != IntPtr.Zero)
				{
					AdoceNet.ReleaseCOMPtr(prs);
				}
				throw;
			}
			// No result is wanted, so any recordset produced is released at once.
			if (prs != IntPtr.Zero)
			{
				AdoceNet.ReleaseCOMPtr(prs);
			}
		}

		public void Open(string connectionString)
		{
			AdoceNet.CheckHRESULT(do_Open(m_pConnection, connectionString));
		}

		public void Open()
		{
			this.Open("");
		}

		public ConnectionState State
		{
			get
			{
				int x = 0;
				AdoceNet.CheckHRESULT(do_get_State(m_pConnection, ref x));
				// The native state integer is cast straight to System.Data.ConnectionState; Close,
				// Flush and Dispose compare it with Open.
				return (ConnectionState)x;
			}
		}

		public override string ToString()
		{
			return typeof(Connection).ToString() + ": " + this.ConnectionString;
		}

		public string Version
		{
			get
			{
				IntPtr ver = new IntPtr(0);
				string version = null;

				int rc = do_get_Version(m_pConnection, ref ver);
				try
				{
					AdoceNet.CheckHRESULT(rc);
					version = Marshal.PtrToStringUni(ver);
				}
				finally
				{
					AdoceNet.SysFreeString(ver);
				}

				return version +
						"." +
						Assembly.GetExecutingAssembly().GetName().Version.Major + "." +
						Assembly.GetExecutingAssembly().GetName().Version.Minor;
			}
		}

		public ErrorCollection Errors
		{
			get
			{
				IntPtr perrors = IntPtr.Zero;
				int result = do_get_Errors(m_pConnection, ref perrors);
				try
				{
					AdoceNet.CheckHRESULT(result);
				}
				catch
				{
					// On failure the pointer is released before rethrowing; on success
					// ErrorCollection receives it.
					AdoceNet.ReleaseCOMPtr(perrors);
					throw;
				}
				return new ErrorCollection(perrors);
			}
		}

		public static void Flush(string path)
		{
			// A CEGUID is 16 bytes.
			byte[] pGUID = new byte[16];

			// The mount fills pGUID with the volume's id, which the flush and unmount then use, so
			// the three calls must stay in this order. A volume that cannot be mounted is reported,
			// and nothing is flushed.
			if (Connection.CeMountDBVol(pGUID, path, 3) == 0)
			{
				throw new ExternalException("Unable to mount the database volume " + path);
			}
			Connection.CeFlushDBVol(pGUID);
			Connection.CeUnmountDBVol(pGUID);
		}

		public void Flush()
		{
			// Unlike the static overload, the instance Flush requires an open connection to take
			// its path from.
			if (State == ConnectionState.Open)
			{
				Flush(this.Path);
			}
			else
			{
				throw new System.NotSupportedException("Connection is Closed");
			}
		}
	}
}
