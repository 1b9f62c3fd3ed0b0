/*
 * Wraps a native recordset, reached through adocewrapper.dll exports, so it can serve as a
 * data-binding list of rows. Each export takes the recordset pointer and returns an HRESULT that
 * is passed to AdoceNet.CheckHRESULT. Navigation and editing calls act directly on the native
 * cursor. Most property accessors first read State and throw NotSupportedException when the
 * recordset is in the wrong state. The list interfaces turn a zero-based index into a cursor move
 * to position index + 1 and return the one cached FieldCollection, whose values follow the cursor.
 * Edits raise ListChanged with the change type recorded by AddNew or CancelUpdate, and Fill and
 * GetItemProperties turn the Fields into typed columns.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Runtime.InteropServices;

namespace InTheHand.AdoceNet
{
	public sealed class Recordset : ITypedList, IDisposable, IBindingList
	{
		/// <summary>
		/// Native recordset pointer owned by this instance. It is filled by the public constructor
		/// or adopted from Clone, and released once in Dispose.
		/// </summary>
		private IntPtr m_pRecordset = IntPtr.Zero;
		/// <summary>
		/// Lazily built cache behind Fields. Close and Dispose dispose and clear it, so a reopened
		/// recordset builds a new collection for the new row set.
		/// </summary>
		private FieldCollection m_pFields = null;
		/// <summary>
		/// Writes the new native recordset into rpRS; the return value is the HRESULT.
		/// </summary>
		[DllImport("adocewrapper.dll", EntryPoint = "_Recordset_Create")]
		private static extern int UnmanagedConstructor(ref IntPtr rpRS);

		[DllImport("adocewrapper.dll", EntryPoint = "_Recordset_AddNewMode")]
		private static extern int do_AddNewMode(
			IntPtr self);
		
		[DllImport("adocewrapper.dll", EntryPoint = "_Recordset_CancelUpdate")]
		private static extern int do_CancelUpdate(
			IntPtr self);
		
		/// <summary>
		/// Writes the cloned recordset into ppvObject, which Clone releases itself if the HRESULT
		/// is a failure.
		/// </summary>
		[DllImport("adocewrapper.dll", EntryPoint = "_Recordset_Clone")]
		private static extern int do_Clone(
			IntPtr self,
			int LockType,
			ref IntPtr ppvObject);
		
		[DllImport("adocewrapper.dll", EntryPoint = "_Recordset_Close")]
		private static extern int do_Close(
			IntPtr self);

		[DllImport("adocewrapper.dll", EntryPoint = "_Recordset_Delete")]
		private static extern int do_Delete(
			IntPtr self);
		
		[DllImport("adocewrapper.dll", EntryPoint = "_Recordset_Move")]
		private static extern int do_Move(
			IntPtr self,
			int NumRecords,
			int Start);
		
		[DllImport("adocewrapper.dll", EntryPoint = "_Recordset_MoveFirst")]
		private static extern int do_MoveFirst(
			IntPtr self);
		
		[DllImport("adocewrapper.dll", EntryPoint = "_Recordset_MoveLast")]
		private static extern int do_MoveLast(
			IntPtr self);
		
		[DllImport("adocewrapper.dll", EntryPoint = "_Recordset_MoveNext")]
		private static extern int do_MoveNext(
			IntPtr self);
		
		[DllImport("adocewrapper.dll", EntryPoint = "_Recordset_MovePrevious")]
		private static extern int do_MovePrevious(
			IntPtr self);
		
		[DllImport("adocewrapper.dll", EntryPoint = "_Recordset_Open")]
		private static extern int do_Open(
			IntPtr self,
			string Source,
			string ActiveConnection,
			int CursorType,
			int LockType,
			int Options);
		
		[DllImport("adocewrapper.dll", EntryPoint = "_Recordset_Requery")]
		private static extern int do_Requery(
			IntPtr self);
		
		[DllImport("adocewrapper.dll", EntryPoint = "_Recordset_Supports")]
		private static extern int do_Supports(
			IntPtr self,
			int CursorOptions,
			ref short Result);

		[DllImport("adocewrapper.dll", EntryPoint = "_Recordset_Update")]
		private static extern int do_Update(
			IntPtr self);




		[DllImport("adocewrapper.dll", EntryPoint = "_Recordset_get_AbsolutePage")]
		private static extern int do_get_AbsolutePage(
			IntPtr self,
			ref int pVal);

		[DllImport("adocewrapper.dll", EntryPoint = "_Recordset_put_AbsolutePage")]
		private static extern int do_put_AbsolutePage(
			IntPtr self,
			int newVal);
		
		[DllImport("adocewrapper.dll", EntryPoint = "_Recordset_get_AbsolutePosition")]
		private static extern int do_get_AbsolutePosition(
			IntPtr self,
			ref int pVal);
		
		[DllImport("adocewrapper.dll", EntryPoint = "_Recordset_put_AbsolutePosition")]
		private static extern int do_put_AbsolutePosition(
			IntPtr self,
			int newVal);
		
		/// <summary>
		/// Reports through pVal, where nonzero means true; get_EOF works the same way.
		/// </summary>
		[DllImport("adocewrapper.dll", EntryPoint = "_Recordset_get_BOF")]
		private static extern int do_get_BOF(
			IntPtr self, 
			ref int pVal);
		
		/// <summary>
		/// Returns a string pointer through pVal that the caller must free with SysFreeString;
		/// get_Source and get_ActiveConnection use the same convention.
		/// </summary>
		[DllImport("adocewrapper.dll", EntryPoint = "_Recordset_get_Bookmark")]
		private static extern int do_get_Bookmark(
			IntPtr self,
			ref IntPtr pVal);
		
		[DllImport("adocewrapper.dll", EntryPoint = "_Recordset_get_BookmarkType")]
		private static extern int do_get_BookmarkType(
			IntPtr self,
			ref ushort pVal);
		
		[DllImport("adocewrapper.dll", EntryPoint = "_Recordset_put_Bookmark")]
		private static extern int do_put_Bookmark(
			IntPtr self,
			string newVal);

		[DllImport("adocewrapper.dll", EntryPoint = "_Recordset_get_EditMode")]
		private static extern int do_get_EditMode(
			IntPtr self,
			ref int pVal);
		
		[DllImport("adocewrapper.dll", EntryPoint = "_Recordset_get_EOF")]
		private static extern int do_get_EOF(
			IntPtr self,
			ref int pVal);

		[DllImport("adocewrapper.dll", EntryPoint = "_Recordset_get_Fields")]
		private static extern int do_get_Fields(
			IntPtr self,
			ref IntPtr pvObjects);

		[DllImport("adocewrapper.dll", EntryPoint = "_Recordset_get_LockType")]
		private static extern int do_get_LockType(
			IntPtr self,
			ref int pVal);
		
		[DllImport("adocewrapper.dll", EntryPoint = "_Recordset_put_LockType")]
		private static extern int do_put_LockType(
			IntPtr self,
			int newVal);
		
		[DllImport("adocewrapper.dll", EntryPoint = "_Recordset_get_PageCount")]
		private static extern int do_get_PageCount(
			IntPtr self,
			ref int pVal);
		
		[DllImport("adocewrapper.dll", EntryPoint = "_Recordset_get_PageSize")]
		private static extern int do_get_PageSize(
			IntPtr self,
			ref int pVal);
		
		[DllImport("adocewrapper.dll", EntryPoint = "_Recordset_put_PageSize")]
		private static extern int do_put_PageSize(
			IntPtr self,
			int newVal);

		[DllImport("adocewrapper.dll", EntryPoint = "_Recordset_get_RecordCount")]
		private static extern int do_get_RecordCount(
			IntPtr self,
			ref int pVal);
		
		[DllImport("adocewrapper.dll", EntryPoint = "_Recordset_get_Source")]
		private static extern int do_get_Source(
			IntPtr self, 
			ref IntPtr pbstr);
		
		[DllImport("adocewrapper.dll", EntryPoint = "_Recordset_put_Source")]
		private static extern int do_put_Source(
			IntPtr self,
			string pbstr);


		[DllImport("adocewrapper.dll", EntryPoint = "_Recordset_get_ActiveConnection")]
		private static extern int do_get_ActiveConnection(
			IntPtr self, 
			ref IntPtr pConn);
		
		[DllImport("adocewrapper.dll", EntryPoint = "_Recordset_get_State")]
		private static extern int do_get_State(
			IntPtr self,
			ref int plObjState);






		/// <summary>
		/// Set at the end of Dispose, so an explicit Dispose followed by the finalizer releases the
		/// pointer only once.
		/// </summary>
		private bool m_disposed = false;

		/// <summary>
		/// Creates a closed native recordset, ready for Open.
		/// </summary>
		public Recordset()
		{
			// The native call writes the new recordset pointer into m_pRecordset.
			AdoceNet.CheckHRESULT(UnmanagedConstructor(ref m_pRecordset));
		}

		/// <summary>
		/// Adopts a pointer the caller already holds, as Clone does; from then on this instance
		/// releases it in Dispose.
		/// </summary>
		internal Recordset(IntPtr pRecordset)
		{
			m_pRecordset = pRecordset;
		}
		
		/// <summary>
		/// Order matters: the cached Fields go first, then an open recordset is closed, then the
		/// pointer is released. An exception from Close is swallowed so the release still happens.
		/// </summary>
		public void Dispose()
		{
			if (!m_disposed)
			{
				if(m_pFields != null)
				{
					m_pFields.Dispose();
					m_pFields = null;
				}
				if(State == (int)InTheHand.AdoceNet.ObjectStateEnum.adStateOpen)
				{
					try
					{
						Close();
					} 
					catch {}
				}
				AdoceNet.ReleaseCOMPtr(m_pRecordset);
				m_disposed = true;
			}
		}

		/// <summary>
		/// Runs the same Dispose path; m_disposed keeps a second run from releasing the pointer
		/// again.
		/// </summary>
		~Recordset()
		{
			Dispose();
		}

		/// <summary>
		/// Records ItemAdded so that the next Update reports the row as an addition rather than a
		/// change.
		/// </summary>
		public void AddNew()
		{
			AdoceNet.CheckHRESULT(do_AddNewMode(m_pRecordset));
			changetype = ListChangedType.ItemAdded;
		}

		/// <summary>
		/// Drops a pending ItemAdded, so an Update after an abandoned add is reported as
		/// ItemChanged.
		/// </summary>
		public void CancelUpdate()
		{
			AdoceNet.CheckHRESULT(do_CancelUpdate(m_pRecordset));
			changetype = ListChangedType.ItemChanged;
		}
		
		/// <summary>
		/// If the HRESULT is a failure, whatever pointer came back is released before rethrowing.
		/// On success, ownership passes to the new Recordset.
		/// </summary>
		public Recordset Clone(LockType LockType)
		{
			if(State == (int)ObjectStateEnum.adStateClosed)
				throw new InvalidOperationException("Cannot Clone when Recordset is Closed.");
			IntPtr ppvObject = new IntPtr(0);
			int hrClone = do_Clone(m_pRecordset, (int)LockType, ref ppvObject);
			try
			{
				AdoceNet.CheckHRESULT(hrClone);
			} 
			catch (Exception)
			{
				AdoceNet.ReleaseCOMPtr(ppvObject);
				throw;
			}
			return new Recordset(ppvObject);
		}

		/// <summary>
		/// The parameterless form always clones read-only.
		/// </summary>
		public Recordset Clone()
		{
			return this.Clone(LockType.ReadOnly);
		}

		/// <summary>
		/// The cached Fields belong to the row set being closed, so they are disposed here. A later
		/// Fields read then fetches a new collection.
		/// </summary>
		public void Close()
		{
			AdoceNet.CheckHRESULT(do_Close(m_pRecordset));
			if(m_pFields != null)
			{
				m_pFields.Dispose();
				m_pFields = null;
			}
		}

		/// <summary>
		/// AbsolutePosition above zero is the test for a current record, and it also throws when
		/// the recordset is closed. The position is captured before the native delete so the event
		/// can name the removed row. For example, position 3 is reported as list index 2.
		/// </summary>
		public void Delete()
		{
			if(AbsolutePosition > 0)
			{
				try
				{
					int position = this.AbsolutePosition;
					AdoceNet.CheckHRESULT(do_Delete(m_pRecordset));
					if(ListChanged != null)
					{
						ListChanged(this, new ListChangedEventArgs(ListChangedType.ItemDeleted, position - 1, -1));
					}
				}
				catch(ExternalException ex)
				{
					// Only an ExternalException whose message is exactly "DeletedRow" is ignored,
					// and no ItemDeleted event is raised for it. Any other failure propagates.
					if(ex.Message != "DeletedRow")
						throw;
				}
			}
			else
			{
				throw new RowNotInTableException("No Current Record");
			}
		}

		public void Move(int NumberOfRecords, Bookmarks Start)
		{
			AdoceNet.CheckHRESULT(do_Move(m_pRecordset, NumberOfRecords, (int)Start));
		}
		
		/// <summary>
		/// Passes 0, the Bookmarks.Current value, so the move counts from the current record.
		/// </summary>
		public void Move(int NumberOfRecords)
		{
			AdoceNet.CheckHRESULT(do_Move(m_pRecordset, NumberOfRecords, 0));
		}
		
		public void MoveFirst()
		{
			AdoceNet.CheckHRESULT(do_MoveFirst(m_pRecordset));
		}
		
		public void MoveLast()
		{
			AdoceNet.CheckHRESULT(do_MoveLast(m_pRecordset));
		}
		
		public void MoveNext()
		{
			AdoceNet.CheckHRESULT(do_MoveNext(m_pRecordset));
		}
		
		public void MovePrevious()
		{
			AdoceNet.CheckHRESULT(do_MovePrevious(m_pRecordset));
		}

		/// <summary>
		/// Every public Open overload ends here. The cursor type is always 1, and -1 is passed for
		/// a lock type or options the caller left out.
		/// </summary>
		internal void Open(string source, string connectionString, int lockType, int commandType)
		{
			AdoceNet.CheckHRESULT(do_Open(m_pRecordset, source, connectionString, 1, lockType, commandType));
		}

		public void Open(string source, string connectionString, LockType lockType, CommandType commandType)
		{
			Open(source, connectionString, (int)lockType, (int)commandType);
		}

		/// <summary>
		/// Only the Connection's ConnectionString is forwarded, as a string.
		/// </summary>
		public void Open(string source, Connection activeConnection, LockType lockType, CommandType commandType)
		{
			Open(source, activeConnection.ConnectionString, (int)lockType, (int)commandType);
		}


		public void Open(string source, string connectionString, LockType lockType)
		{
			Open(source, connectionString, (int)lockType, -1);
		}

		public void Open(string source, Connection activeConnection, LockType lockType)
		{
			Open(source, activeConnection.ConnectionString, (int)lockType, -1);
		}

		public void Open(string source, string connectionString)
		{
			Open(source, connectionString, -1, -1);
		}

		public void Open(string source, Connection activeConnection)
		{
			Open(source, activeConnection.ConnectionString, -1, -1);
		}

		/// <summary>
		/// Opens with an empty connection string, so the source alone has to be enough for the
		/// native open.
		/// </summary>
		public void Open(string source)
		{
			Open(source, "", -1, -1);
		}
		
		/// <summary>
		/// ActiveConnection and Source are read before Close because they are read from the open
		/// native object. The reopen goes through Open(source, connectionString), so lock type and
		/// options fall back to -1 rather than their earlier values. Reset then tells bound
		/// controls to reload every row.
		/// </summary>
		public void Requery()
		{
			string connectionString = ActiveConnection;
			string source = Source;
			Close();
			Open(source, connectionString);
			if(ListChanged != null)
			{
				ListChanged(
					this, 
					new ListChangedEventArgs(ListChangedType.Reset, 0, 0));
			}
		}
		
		/// <summary>
		/// Any nonzero native result counts as supported.
		/// </summary>
		public bool Supports(CursorOptions CursorOptions)
		{
			short result = 0;
			AdoceNet.CheckHRESULT(do_Supports(m_pRecordset, (int)CursorOptions, ref result));
			if(result != 0) return true;
			return false;
		}
		
		/// <summary>
		/// The event index is zero-based. For example, after AddNew leaves the cursor at position
		/// 5, ItemAdded is raised for index 4. The change type then returns to ItemChanged for the
		/// next edit.
		/// </summary>
		public void Update()
		{
			AdoceNet.CheckHRESULT(do_Update(m_pRecordset));
			if(ListChanged != null)
			{
				ListChanged(this, new ListChangedEventArgs(changetype, this.AbsolutePosition - 1, 0));
			}
			changetype = ListChangedType.ItemChanged;  //back to the default
		}

		/// <summary>
		/// One-based cursor position. The list indexer and RemoveAt write index + 1 here to select
		/// a row.
		/// </summary>
		public int AbsolutePosition
		{
			get
			{
				if(State == (int)ObjectStateEnum.adStateOpen)
				{
					int pVal = 0;
					AdoceNet.CheckHRESULT(do_get_AbsolutePosition(m_pRecordset, ref pVal));
					return pVal;
				}
				else
					throw new NotSupportedException("Cannot read AbsolutePosition when Recordset is Closed");
			}

			set
			{
				if(State == (int)ObjectStateEnum.adStateOpen)
				{
					AdoceNet.CheckHRESULT(do_put_AbsolutePosition(m_pRecordset, value));
				}
				else
					throw new NotSupportedException("Cannot write to AbsolutePosition when Recordset is Closed");
			}
		}


		public bool BOF
		{
			get
			{
				if(State == (int)ObjectStateEnum.adStateOpen)
				{
					int val = 0;
					AdoceNet.CheckHRESULT(do_get_BOF(m_pRecordset, ref val));
					if(val != 0) return true;
					return false;
				}
				else
					throw new NotSupportedException("Cannot read BOF when Recordset is Closed");
			}
		}

		
		/// <summary>
		/// When the cursor does not support bookmarks, the getter returns an empty string instead
		/// of throwing. The native string is freed in finally even when CheckHRESULT throws.
		/// </summary>
		public string Bookmark
		{
			get
			{
				if(State == (int)ObjectStateEnum.adStateOpen)
				{
					if(Supports(CursorOptions.Bookmark))
					{
						IntPtr pVal = new IntPtr(0);
						int hr = do_get_Bookmark(m_pRecordset, ref pVal);
						string val = null;
						try
						{
							AdoceNet.CheckHRESULT(hr);
							val = Marshal.PtrToStringUni(pVal);
						} 
						finally
						{
							AdoceNet.SysFreeString(pVal);
						}
						return val;
					}
					else
						return "";
				}
				else
					throw new NotSupportedException("Cannot read Bookmark when Recordset is Closed");
			}

			set
			{
				if(State == (int)ObjectStateEnum.adStateOpen)
				{
					AdoceNet.CheckHRESULT(do_put_Bookmark(m_pRecordset, value));
				}
				else
					throw new NotSupportedException("Cannot write Bookmark when Recordset is Closed");
			}
		}

		
		/// <summary>
		/// Unlike most properties, it has no State check and goes straight to the native call.
		/// </summary>
		public EditMode EditMode
		{
			get
			{
				int val = 0;
				AdoceNet.CheckHRESULT(do_get_EditMode(m_pRecordset, ref val));
				return (EditMode) val;
			}
		}
		
		public bool EOF
		{
			get
			{
				if(State == (int)ObjectStateEnum.adStateOpen)
				{
					int pVal = 0;
					AdoceNet.CheckHRESULT(do_get_EOF(m_pRecordset, ref pVal));
					if(pVal != 0) return true;
					return false;
				}
				else
					throw new NotSupportedException("Cannot read EOF when Recordset is Closed");
			}
		}
		
		/// <summary>
		/// The collection is fetched once and then reused for every row, so its values always
		/// reflect wherever the cursor currently is. On a failed fetch, any non-zero pointer is
		/// released before rethrowing.
		/// </summary>
		public FieldCollection Fields
		{
			get
			{
				if(State == (int)ObjectStateEnum.adStateOpen)
				{
					if(m_pFields == null)
					{
						IntPtr pObjects = new IntPtr(0);
						int hr = do_get_Fields(m_pRecordset, ref pObjects);
						try
						{
							AdoceNet.CheckHRESULT(hr);
						} 
						catch (Exception)
						{
							if(pObjects != IntPtr.Zero)
								AdoceNet.ReleaseCOMPtr(pObjects);
							throw;
						}

						m_pFields = new FieldCollection(pObjects, this);

						return m_pFields;
					} 
					else
						return m_pFields;
				}
				else
					throw new NotSupportedException("Cannot read Fields when Recordset is Closed");
			}
		}
		
		/// <summary>
		/// The getter has no State check. The setter works only while the recordset is closed, so a
		/// new lock type takes effect at the next Open.
		/// </summary>
		public LockType LockType
		{
			get
			{
				{
					int pVal = 0;
					AdoceNet.CheckHRESULT(do_get_LockType(m_pRecordset, ref pVal));
					return (LockType) pVal;
				}
			}

			set
			{
				if(State == (int)ObjectStateEnum.adStateClosed)
				{
					AdoceNet.CheckHRESULT(do_put_LockType(m_pRecordset, (int)value));
				}
				else
					throw new NotSupportedException("Cannot write to LockType when Recordset is Open");
			}
		}
		
		public int AbsolutePage
		{
			get
			{
				if(State == (int)ObjectStateEnum.adStateOpen)
				{
					int pVal = 0;
					AdoceNet.CheckHRESULT(do_get_AbsolutePage(m_pRecordset, ref pVal));
					return pVal;
				}
				else
					throw new NotSupportedException("Cannot read AbsolutePage when Recordset is Closed");
			}

			// Values outside 1..PageCount are rejected before reaching native code. For example,
			// with PageCount 4, both 0 and 5 throw ArgumentOutOfRangeException.
			set
			{
				if(State == (int)ObjectStateEnum.adStateOpen)
				{
					if((value < 1) || (value > PageCount))
						throw new ArgumentOutOfRangeException("AbsolutePage must be between 1 and the PageCount value");
					AdoceNet.CheckHRESULT(do_put_AbsolutePage(m_pRecordset, value));
				}
				else
					throw new NotSupportedException("Cannot write to AbsolutePage when Recordset is Closed");
			}
		}
		
		public int PageCount
		{
			get
			{
				if(State == (int)ObjectStateEnum.adStateOpen)
				{
					int pVal=0;
					AdoceNet.CheckHRESULT(do_get_PageCount(m_pRecordset, ref pVal));
					return pVal;
				}
				else
					throw new NotSupportedException("Cannot read PageCount when Recordset is Closed");
			}
		}
		
		public int PageSize
		{
			get
			{
				if(State == (int)ObjectStateEnum.adStateOpen)
				{
					int pVal=0;
					AdoceNet.CheckHRESULT(do_get_PageSize(m_pRecordset, ref pVal));
					return pVal;
				}
				else
					throw new NotSupportedException("Cannot read PageSize when Recordset is Closed");
			}

			set
			{
				if(State == (int)ObjectStateEnum.adStateOpen)
				{
					AdoceNet.CheckHRESULT(do_put_PageSize(m_pRecordset, value));
				}
				else
					throw new NotSupportedException("Cannot write PageSize when Recordset is Closed");
			}
		}
		
		/// <summary>
		/// The native RecordCount, which serves as the list and collection size for binding and for
		/// the Fill loop.
		/// </summary>
		public int Count
		{
			get
			{
				if(State == (int)ObjectStateEnum.adStateOpen)
				{
					int pVal=0;
					AdoceNet.CheckHRESULT(do_get_RecordCount(m_pRecordset, ref pVal));
					return pVal;
				}
				else
					throw new NotSupportedException("Cannot read Count when Recordset is Closed");
			}
		}

		/// <summary>
		/// The getter has no State check and frees the native string in finally. The setter is
		/// allowed only while the recordset is closed.
		/// </summary>
		public string Source
		{
			get
			{
				IntPtr pVal = new IntPtr(0);
				int hr = do_get_Source(m_pRecordset, ref pVal);
				string val = null;
				try
				{
					AdoceNet.CheckHRESULT(hr);
					val = Marshal.PtrToStringUni(pVal);
				} 
				finally
				{
					AdoceNet.SysFreeString(pVal);
				}
				return val;
			}

			set
			{
				if(State == (int)ObjectStateEnum.adStateClosed)
				{
					AdoceNet.CheckHRESULT(do_put_Source(m_pRecordset, value));
				}
				else
					throw new NotSupportedException("Cannot write Source when Recordset is Open");
			}
		}

		/// <summary>
		/// The native string is freed on both the failure path and the success path.
		/// </summary>
		public string ActiveConnection
		{
			get
			{
				IntPtr pVal = new IntPtr(0);
				int hr = do_get_ActiveConnection(m_pRecordset, ref pVal);
				string val = null;
				try
				{
					AdoceNet.CheckHRESULT(hr);
					val = Marshal.PtrToStringUni(pVal);
				} 
				catch (Exception)
				{
					AdoceNet.SysFreeString(pVal);
					throw;
				}
				AdoceNet.SysFreeString(pVal);
				return val;
			}
		}

		/// <summary>
		/// Raw ObjectStateEnum value. Most accessors read it first, so each guarded access makes an
		/// extra native call.
		/// </summary>
		public int State
		{
			get
			{
				int val = 0;
				AdoceNet.CheckHRESULT(do_get_State(m_pRecordset, ref val));
				return val;
			}
		}

		/// <summary>
		/// Reads Source, so this makes a native call.
		/// </summary>
		public override string ToString()
		{
			return this.GetType().ToString() + ": " + Source;
		}

		/// <summary>
		/// Columns come from GetItemProperties, so names and types match the fields and the
		/// recordset must be open. Rows are copied from MoveFirst onward, with one MoveNext per
		/// record. LoadDataRow with true marks each row unchanged. For example, Count 3 loads three
		/// rows and returns 3.
		/// </summary>
		[Obsolete("Use the AdoceDataAdapter class instead to fill a DataSet")]
		public int Fill(DataSet dataSet, string tableName)
		{
			DataTable table = dataSet.Tables.Add(tableName);
			foreach(PropertyDescriptor pd in ((ITypedList)this).GetItemProperties(null))
			{
				DataColumn column = table.Columns.Add();
				column.Caption = pd.DisplayName;
				column.DataType = pd.PropertyType;
				column.ColumnName = pd.Name;
			}
			table.BeginLoadData();
			MoveFirst();
			// Count is re-read from native code on every pass of the loop.
			for(int i = 1; i <= Count; i++)
			{
				object[] row = new object[Fields.Count];
				for(int j=0; j < row.Length; j++)
				{
					row[j] = Fields[j].Value;
				}
				table.LoadDataRow(row, true);
				MoveNext();
			}
			table.EndLoadData();
			dataSet.AcceptChanges();
			return Count;
		}

		#region IList implementation
		/// <summary>
		/// Only an Optimistic lock type makes the list editable. IsFixedSize and the IBindingList
		/// Allow properties use the same test.
		/// </summary>
		bool IList.IsReadOnly
		{
			get
			{ 
				if(LockType == InTheHand.AdoceNet.LockType.Optimistic)
					return false;  //for editable lists
				else
					return true;
			}
		}

		/// <summary>
		/// Moves the shared cursor, so index 0 selects position 1. The returned FieldCollection is
		/// the same object for every index, so an earlier result shows the row that was selected
		/// last.
		/// </summary>
		public FieldCollection this[int index]
		{
			get
			{
				AbsolutePosition = index + 1;
				return this.Fields;
			}
		}

		object IList.this[int index]
		{
			get
			{
				return this[index];
			}
			// Any assigned value is ignored.
			set
			{ //cant put an object back.
			}
		}

		/// <summary>
		/// Positions the cursor on the row, then Delete raises ItemDeleted with this same index.
		/// </summary>
		void IList.RemoveAt(int index)
		{
			AbsolutePosition = index + 1;
			Delete();
		}
		
		/// <summary>
		/// Insert, Remove and Clear have no effect; Contains returns false, and IndexOf and Add
		/// return 0.
		/// </summary>
		void IList.Insert(int index, object value)
		{
//			do nothing
		}
		
		void IList.Remove(object value)
		{
//			do nothing
		}
		
		bool IList.Contains(object value)
		{
			return false;
		}
		
		void IList.Clear()
		{
//			do nothing
		}
		
		int IList.IndexOf(object value)
		{
			return 0;
		}

		int IList.Add(object value)
		{
			return 0;
		}

		bool IList.IsFixedSize
		{
			get
			{ 
				if(LockType == InTheHand.AdoceNet.LockType.Optimistic)
					return false;
				else
					return true;
			}
		}

		#endregion

		#region ICollection implementation

		bool ICollection.IsSynchronized
		{
			get
			{ 
				return false;
			}
		}

		/// <summary>
		/// Walks from the first record to EOF, storing the Fields object in consecutive slots
		/// starting at index. Every slot receives the one cached collection, and the cursor ends at
		/// EOF.
		/// </summary>
		void ICollection.CopyTo(Array array, int index)
		{
			MoveFirst();
			int i = index;
			while(!EOF)
			{
				array.SetValue(Fields, i);
				MoveNext();
				i++;
			}
		}

		object ICollection.SyncRoot
		{
			get
			{ 
				return this;
			}
		}
		#endregion

		#region IEnumerable Implementation

		/// <summary>
		/// The enumerator drives this recordset's own cursor, so enumerating moves the position
		/// seen by every other caller.
		/// </summary>
		IEnumerator IEnumerable.GetEnumerator()
		{
			return new RecordsetEnumerator(this);
		}


		/// <summary>
		/// position 0 means before the first row. The first MoveNext calls MoveFirst and later
		/// calls step with MoveNext, and EOF ends enumeration. position only counts steps and is
		/// never used to seek.
		/// </summary>
		private sealed class RecordsetEnumerator : IEnumerator
		{
			private Recordset r;
			private int position;
			
			public RecordsetEnumerator(Recordset r)
			{
				this.r = r;
				this.position = 0;
			}

			public bool MoveNext()
			{
				if(position == 0)
				{
					position = 1;
					r.MoveFirst();
				}
				else
				{
					position++;
					r.MoveNext();
				}
				if(r.EOF) 
					return false;
				return true;
			}

			/// <summary>
			/// Only clears the counter, so the next MoveNext goes back to the first record.
			/// </summary>
			public void Reset()
			{
				position = 0;
			}

			/// <summary>
			/// Throws before the first MoveNext, or when the cursor is past either end. Otherwise
			/// it returns the shared Fields for the current row.
			/// </summary>
			public object Current
			{
				get
				{
					if(position == 0) 
						throw new InvalidOperationException("No Current Record");
					if(r.EOF || r.BOF) 
						throw new InvalidOperationException("No Further Records");
					return r.Fields;
				}
			}
		}
		#endregion

		#region IBindingList Members

		void IBindingList.AddIndex(PropertyDescriptor property)
		{
//			do nothing
		}

		bool IBindingList.AllowNew
		{
			get
			{
				if(LockType == InTheHand.AdoceNet.LockType.Optimistic)
					return true;
				return false;
			}
		}

		void IBindingList.ApplySort(PropertyDescriptor property, ListSortDirection direction)
		{
			ListChanged(this, null);
		}

		PropertyDescriptor IBindingList.SortProperty
		{
			get {return null;}
		}

		int IBindingList.Find(PropertyDescriptor property, object key)
		{
			return 0;
		}

		bool IBindingList.SupportsSorting
		{
			get { return false;}
		}

		bool IBindingList.IsSorted
		{
			get { return false;}
		}

		bool IBindingList.AllowRemove
		{
			get { 
				if(LockType == InTheHand.AdoceNet.LockType.Optimistic)
					return true;
				else
					return false;
			}
		}

		bool IBindingList.SupportsSearching
		{
			get { return false;}
		}

		ListSortDirection IBindingList.SortDirection
		{
			get { return ListSortDirection.Ascending;}
		}
		
		/// <summary>
		/// Starts as ItemChanged. AddNew sets it to ItemAdded, CancelUpdate resets it, and Update
		/// reports it and then resets it.
		/// </summary>
		private ListChangedType changetype = ListChangedType.ItemChanged;

		/// <summary>
		/// Raised by Delete, Requery and Update, and referenced in ApplySort.
		/// </summary>
		public event ListChangedEventHandler ListChanged;

		bool IBindingList.SupportsChangeNotification
		{
			get { return true;}
		}

		void IBindingList.RemoveSort()
		{
		}

		/// <summary>
		/// Returns null without adding a row. The public AddNew is the method that puts the native
		/// recordset into add mode.
		/// </summary>
		object IBindingList.AddNew()
		{
			return null;
		}

		bool IBindingList.AllowEdit
		{
			get 
			{
				if(LockType == InTheHand.AdoceNet.LockType.Optimistic)
					return true;
				else
					return false;
			}
		}

		void IBindingList.RemoveIndex(PropertyDescriptor property)
		{
//			do nothing
		}

		#endregion

		#region ITypedList Members

		/// <summary>
		/// Builds one descriptor per field, in field order, and all of them share the list's
		/// read-only flag. listAccessors is ignored. Reading Fields throws unless the recordset is
		/// open.
		/// </summary>
		PropertyDescriptorCollection ITypedList.GetItemProperties(PropertyDescriptor[] listAccessors)
		{
			bool RecordReadOnly = ((IList)this).IsReadOnly;
			RecordsetPropertyDescriptor[] pa = new RecordsetPropertyDescriptor[this.Fields.Count];
			for(int i = 0; i < pa.Length; i++)
			{
				Field field = this.Fields[i];
				pa[i] = new RecordsetPropertyDescriptor(field.Name, i, field.SystemType, RecordReadOnly);
			}
			return new PropertyDescriptorCollection(pa);
		}

		/// <summary>
		/// The list is named after the recordset's Source.
		/// </summary>
		string ITypedList.GetListName(PropertyDescriptor[] listAccessors)
		{
			return Source;
		}

		/// <summary>
		/// Reads and writes values by column index on the FieldCollection handed to it as the
		/// component, which is what the list indexer returns. The name passes to the base class and
		/// the rest is kept for PropertyType and IsReadOnly.
		/// </summary>
		private sealed class RecordsetPropertyDescriptor : PropertyDescriptor
		{
			string ColName;
			Type ColType;
			int ColIndex;
			bool ColReadOnly;
			public RecordsetPropertyDescriptor(
				string ColumnName, 
				int ColumnIndex, 
				Type ColumnType, 
				bool ColumnReadOnly) 
				: base(ColumnName, null)
			{
				ColName = ColumnName;
				ColIndex = ColumnIndex;
				ColType = ColumnType;
				ColReadOnly = ColumnReadOnly;
			}
			/// <summary>
			/// The value comes from the row the shared cursor is on when this is called, not from
			/// the row that was current when the item was fetched.
			/// </summary>
			public override object GetValue(object component)
			{
				FieldCollection fc = (FieldCollection)component;
				return fc[this.ColIndex].Value;
			}

			public override System.Type ComponentType
			{
				get{ return typeof(FieldCollection); }
			}

			public override System.Type PropertyType
			{
				get{ return ColType; }
			}

			public override void ResetValue(object component)
			{
				//not used
			}

			/// <summary>
			/// Writes into the field of the current row; Update is still needed to commit the
			/// change to native code.
			/// </summary>
			public override void SetValue(object component, object value)
			{
				FieldCollection fc = (FieldCollection)component;
				fc[this.ColIndex].Value = value;
			}

			public override bool CanResetValue(object component)
			{
				return false;
			}

			public override bool ShouldSerializeValue(object component)
			{
				return false;
			}

			public override bool IsReadOnly
			{
				get{return ColReadOnly;}
			}
		}
		#endregion
	}

	/// <summary>
	/// ADO's LockTypeEnum values that a recordset can be opened with.
	/// </summary>
	public enum LockType
	{
		ReadOnly = 1,
		Optimistic = 3
	}

	/// <summary>
	/// ADO's BookmarkEnum: where Move starts counting from.
	/// </summary>
	public enum Bookmarks
	{
		/// <summary>
		/// Move(int) passes 0 directly, which matches Current.
		/// </summary>
		Current = 0,
		First = 1,
		Last = 2
	}

	/// <summary>
	/// ADO's CursorOptionEnum values that Supports is asked about.
	/// </summary>
	public enum CursorOptions
	{
		MovePrevious = 0x200,
		Bookmark = 0x2000,
		ApproxPosition = 0x4000,
		AddNew = 0x1000400,
		Delete = 0x1000800,
		Update = 0x1008000
	}

	/// <summary>
	/// ADO's EditModeEnum: the change pending on the current row.
	/// </summary>
	public enum EditMode
	{
		None = 0,
		InProgress = 1,
		Add = 2,
		Delete = 4
	}
}
