using System;
using System.Data;
using System.Data.Common;
using System.Runtime.InteropServices;
using System.Collections;

namespace InTheHand.AdoceNet
{
	/// <summary>
	/// An object that represents a Provider-specific error
	/// </summary>
	public sealed class Error : IDisposable
	{
		private IntPtr m_pError;

		[DllImport("adocewrapper.dll")]
		static extern int Error_get_Description(IntPtr rpError, ref IntPtr bstr);

		[DllImport("adocewrapper.dll")]
		static extern int Error_get_Number(IntPtr rpError, ref int Number);

		[DllImport("adocewrapper.dll")]
		static extern int Error_get_Source(IntPtr rpError, ref IntPtr bstr);

		[DllImport("adocewrapper.dll")]
		static extern int Error_get_NativeError(IntPtr rpError, ref int NativeError);


		/// <summary>
		/// The Error takes over the pointer and releases it on Dispose or finalization.
		/// </summary>
		internal Error(IntPtr pError)
		{
			this.m_pError = pError;
		}

		private bool m_disposed = false;
		public void Dispose()
		{
			// The finalizer calls Dispose as well. This flag stops the native pointer from being
			// released a second time when Dispose has already run.
			if (!m_disposed)
			{
				AdoceNet.ReleaseCOMPtr(m_pError);
				m_disposed = true;		
			}
		}
		~Error()
		{
			Dispose();
		}

		public string Description
		{
			get
			{
				int hr = 0;
				string result = null;
				// The BSTR is copied before it is freed. SysFreeString sits in finally so the
				// native string is released even when CheckHRESULT throws.
				IntPtr temp = new IntPtr(0);
				hr = Error_get_Description(m_pError, ref temp);
				try
				{
					AdoceNet.CheckHRESULT(hr);
					result = Marshal.PtrToStringUni(temp);
				}
				finally
				{
					AdoceNet.SysFreeString(temp);
				}
				return result;
			}
		}

		public int NativeError
		{
			get 
			{
				int nativeError = 0;
				AdoceNet.CheckHRESULT(Error_get_NativeError(m_pError,ref nativeError));
				return nativeError;
			}
		}

		public int Number
		{
			get 
			{
				int number = 0;
				AdoceNet.CheckHRESULT(Error_get_Number(m_pError,ref number));
				return number;
			}
		}

		public string Source
		{
			get 
			{
				IntPtr temp = new IntPtr(0);
				int hr = Error_get_Source(m_pError,ref temp);
				string result = null;
				try
				{
					AdoceNet.CheckHRESULT(hr);
					result = Marshal.PtrToStringUni(temp);
				}
				finally
				{
					AdoceNet.SysFreeString(temp);
				}
				return result;
			}
		}

		public override string ToString()
		{
			return this.GetType().ToString() + ": " + this.Number + " " + this.Description;
		}

	}

	/// <summary>
	/// An object that represents a collection of Error objects.
	/// </summary>
	public sealed class ErrorCollection : IList, ICollection, IEnumerable, IDisposable
	{
		
		private IntPtr m_pErrors;

		[DllImport("adocewrapper.dll")]
		static extern int Errors_get_Item(IntPtr rpErrors, Int32 Index, ref IntPtr pError);

		[DllImport("adocewrapper.dll")]
		static extern int Errors_Clear(IntPtr rpErrors);

		[DllImport("adocewrapper.dll")]
		static extern int _Collection_get_Count(IntPtr self, ref Int32 Count);
		


		internal ErrorCollection(IntPtr pErrors)
		{
			this.m_pErrors = pErrors;
		}

		private bool m_disposed = false;
		public void Dispose()
		{
			if (!m_disposed)
			{
				AdoceNet.ReleaseCOMPtr(m_pErrors);
				m_disposed = true;
			}
		}
		~ErrorCollection()
		{
			Dispose();
		}

		/// <summary>
		/// Retrieves the Error object of a collection by its ordinal reference. 
		/// </summary>
		public Error this[int index]
		{
			get 
			{
				// Count is read from the native collection on every access, so indexing always
				// checks against the current number of errors.
				if (this.Count <= index || index < 0)
				{
					throw new IndexOutOfRangeException();
				}
				
				IntPtr pErr = new IntPtr(0);
				try
				{
					// A pointer returned with a failing HRESULT is released before rethrowing. On
					// success the new Error owns it.
					AdoceNet.CheckHRESULT(Errors_get_Item(m_pErrors,index,ref pErr));				
				}
				catch (Exception)
				{
					if (pErr != IntPtr.Zero)
					{
						AdoceNet.ReleaseCOMPtr(pErr);
					}
					throw;
				}
				return new Error(pErr);
			}
		}

		/// <summary>
		/// Removes all of the errors in the collection.
		/// </summary>
		public void Clear()
		{
			AdoceNet.CheckHRESULT(Errors_Clear(m_pErrors));
		}

		#region ICollection Members

		bool ICollection.IsSynchronized
		{
			get 
			{
				return false;
			}
		}

		public int Count
		{
			get 
			{
				int count = 0;
				AdoceNet.CheckHRESULT(_Collection_get_Count(m_pErrors,ref count));
				return count;
			}
		}

		public void CopyTo(Array array, int index)
		{
			for (int i = 0; i < this.Count; i++)
			{
				array.SetValue(this[i],index + i);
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

		#region IEnumerable Members

		IEnumerator IEnumerable.GetEnumerator()
		{
			return new ErrorEnumerator(this);
		}

		private class ErrorEnumerator : IEnumerator
		{	
			int position = -1;
			ErrorCollection e;

			public ErrorEnumerator(ErrorCollection e)
			{
				this.e = e;
			}
		
			public bool MoveNext()
			{
				// Count is re-read at every step, so errors added or cleared during enumeration
				// move the stopping point.
				if (position < e.Count - 1)
				{
					position++;
					return true;
				}
				else
				{
					return false;
				}
			}

			public void Reset()
			{
				position = -1;
			}

			public object Current
			{
				get
				{
					// Each read of Current builds a new Error with its own native pointer. Reading
					// it before MoveNext passes -1, which throws IndexOutOfRangeException.
					return e[position];
				}
			}
		}

		#endregion

		#region IList Members

		bool IList.IsReadOnly
		{
			get 
			{
				return true;
			}
		}

		/// <summary>
		/// Writes through IList are ignored because the list reports itself read-only and fixed
		/// size.
		/// </summary>
		object IList.this[int index]
		{
			get	{return this[index];}
			set {}
		}

		void IList.RemoveAt(int index){}
		void IList.Insert(int index, object value){}
		void IList.Remove(object value){}
		bool IList.Contains(object value){return false;}
		int IList.IndexOf(object value) {return 0;}
		int IList.Add(object value){return 0;}

		bool IList.IsFixedSize
		{
			get 
			{
				return true;
			}
		}		

		#endregion
	}

	/// <summary>
	/// An object that represents a column in a Recordset object or a field in a Record object. 
	/// </summary>
	public sealed class Field : IDisposable
	{

		private IntPtr m_pField;

		[DllImport("adocewrapper.dll")]
		static extern int Field_get_ActualSize(IntPtr self, ref Int32 pActualSize);

		[DllImport("adocewrapper.dll")]
		static extern int Field_get_Attributes(IntPtr self, ref Int32 pAttributes);	

		[DllImport("adocewrapper.dll")]
		static extern int Field_get_DefinedSize(IntPtr self, ref Int32 pDefinedSize);

		[DllImport("adocewrapper.dll")]
		static extern int Field_get_NumericScale(IntPtr self, ref Int16 pScale);

		[DllImport("adocewrapper.dll")]
		static extern int Field_get_Precision(IntPtr self, ref Int16 pPrecision);
	
		[DllImport("adocewrapper.dll")]
		static extern int Field_put_ValueVar(IntPtr self, IntPtr pVariant);

		[DllImport("adocewrapper.dll", EntryPoint = "Field_put_ValueVar")]
		static extern int Field_put_ValueVar30(IntPtr self, ref IntPtr pVariant);

		[DllImport("adocewrapper.dll")]
		static extern int Field_get_Name(IntPtr self, ref IntPtr pName);

		[DllImport("adocewrapper.dll")]
		static extern int Field_get_Type(IntPtr self, ref Int32 pType);

		[DllImport("adocewrapper.dll")]
		static extern int Field_get_ValueVar(IntPtr self, ref IntPtr sVal);


		[DllImport("oleaut32.dll")]
		static extern int VariantInit(IntPtr pvarg);

		[DllImport("oleaut32.dll")]
		static extern int VariantClear(IntPtr pvarg);

		[DllImport("coredll.dll")]
		internal static extern IntPtr LocalAlloc(uint uFlags, uint uBytes);
		
		[DllImport("coredll.dll")]
		internal static extern IntPtr LocalFree(IntPtr hMem);

		/// <summary>
		/// The Field takes over the pointer and releases it on Dispose or finalization.
		/// </summary>
		internal Field(IntPtr pField)
		{
			this.m_pField = pField;
		}

		private bool m_disposed = false;
		public void Dispose()
		{
			if (!m_disposed)
			{
				AdoceNet.ReleaseCOMPtr(m_pField);
				m_disposed = true;
			}
		}
		~Field()
		{
			Dispose();
		}

		/// <summary>
		/// Indicates the name of the Field object. 
		/// </summary>
		public string Name
		{
			get 
			{
				IntPtr temp = new IntPtr(0);
				int hr = Field_get_Name(m_pField,ref temp);
				string result = null;
				try
				{
					AdoceNet.CheckHRESULT(hr);
					result = Marshal.PtrToStringUni(temp);
				}
				finally
				{
					AdoceNet.SysFreeString(temp);
				}
				return result;
			}
		}

		/// <summary>
		/// Indicates the length of a Field's value.
		/// </summary>
		public int ActualSize
		{
			get 
			{
				int actualSize = 0;
				AdoceNet.CheckHRESULT(Field_get_ActualSize(m_pField,ref actualSize));
				return actualSize;
			}
		}

		/// <summary>
		/// Indicates one or more Field object properties.
		/// </summary>
		public Int32 Attributes
		{
			get 
			{
				Int32 attributes = 0;
				AdoceNet.CheckHRESULT(Field_get_Attributes(m_pField,ref attributes));
				return attributes;
			}
		}
		
		/// <summary>
		/// Indicates the defined length of the Field object. 
		/// </summary>
		public Int32 DefinedSize
		{
			get 
			{
				Int32 definedSize = 0;
				AdoceNet.CheckHRESULT(Field_get_DefinedSize(m_pField,ref definedSize));
				return definedSize;

			}
		}

		/// <summary>
		/// Indicates the scale of numeric Field objects. 
		/// </summary>
		public Int16 NumericScale
		{
			get 
			{
				Int16 numericScale = 0;
				AdoceNet.CheckHRESULT(Field_get_NumericScale(m_pField,ref numericScale));
				return numericScale;			
			}
		}

		/// <summary>
		/// Indicates the degree of precision for numeric Field objects.
		/// </summary>
		public Int16 Precision
		{
			get 
			{
				Int16 precision = 0;
				AdoceNet.CheckHRESULT(Field_get_Precision(m_pField,ref precision));
				return precision;			
			}
		}

		/// <summary>
		/// Indicates the data type of a Field object. 
		/// </summary>
		public DbType Type
		{
			get 
			{				
				Int32 type = 0;
				AdoceNet.CheckHRESULT(Field_get_Type(m_pField,ref type));
				// Only the listed ADO types get a specific DbType, and everything else becomes
				// DbType.Object. adVarWChar and adLongVarWChar, both of variable length, map to
				// String.
				switch (type)
				{
					// ADO constant       Type value  Visual Basic Data Type
					// adBoolean               11     Boolean
					case (int)AdoceNetAdoTypes.adBoolean:
						return DbType.Boolean;
					// adDate                  7      Date
					case (int)AdoceNetAdoTypes.adDate:
						return DbType.DateTime;
					// adDouble                5      Double
					case (int)AdoceNetAdoTypes.adDouble:
						return DbType.Double;
					// adInteger               3      Long
					case (int)AdoceNetAdoTypes.adInteger:
						return DbType.Int32;
					// adSmallInt              2      Integer
					case (int)AdoceNetAdoTypes.adSmallInt:
						return DbType.Int16;
					// adUnsignedInt           19     Long
					case (int)AdoceNetAdoTypes.adUnsignedInt:
						return DbType.UInt32;
					// adUnsignedSmallInt      18     Long
					case (int)AdoceNetAdoTypes.adUnsignedSmallInt:
						return DbType.UInt16;
					case (int)AdoceNetAdoTypes.adVarWChar:
					case (int)AdoceNetAdoTypes.adLongVarWChar:
						return DbType.String;
					default:
						return DbType.Object;
				}
			}
		}

		internal Type SystemType
		{
			get
			{
				// This is derived from Type, so each call makes one native query. Both string
				// DbTypes map to System.String.
				switch(this.Type)
				{
					case DbType.Boolean:
						return System.Type.GetType("System.Boolean");
					case DbType.DateTime:
						return System.Type.GetType("System.DateTime");					
					case DbType.Double:
						return System.Type.GetType("System.Double");										
					case DbType.Int16:
						return System.Type.GetType("System.Int16");																
					case DbType.Int32:
						return System.Type.GetType("System.Int32");																
					case DbType.UInt16:
						return System.Type.GetType("System.UInt16");																
					case DbType.UInt32:
						return System.Type.GetType("System.UInt32");																
					case DbType.String:
					case DbType.StringFixedLength:
						return System.Type.GetType("System.String");
					default:
						return System.Type.GetType("System.Object");
				}
			}
		}
		/// <summary>
		/// Indicates the value assigned to a Field object. 
		/// </summary>
		public object Value
		{
			get 
			{
				object result;
				int hr = 0;
	
				ushort type = 0;
				IntPtr var = IntPtr.Zero;
				// A VARIANT is 16 bytes: a 16-bit type tag at offset 0, three reserved words, then
				// the value union from offset 8. LocalAlloc with flag 0 returns fixed memory that
				// is not zeroed, so VariantInit has to run before the tag can be read.
				var = LocalAlloc(0,16); // ADO VARIANT (aka OleAutomation.VARIANT) is a 16 byte struct
				VariantInit(var);
				IntPtr pVar;
				hr = Field_get_ValueVar(m_pField,ref var);
				
				// The cast through int assumes 32-bit pointers. With wider addresses the data
				// pointer would be cut short.
				pVar = (IntPtr)((int)var + 8);
				type = (ushort)Marshal.ReadInt16(var);
				
				switch(type)
				{
					case (ushort)AdoceNetOleTypes.VT_EMPTY:
					case (ushort)AdoceNetOleTypes.VT_NULL:
						result = System.DBNull.Value;
						break;
					case (ushort)AdoceNetOleTypes.VT_I2:
						result = Marshal.ReadInt16(pVar);
						break;
					case (ushort)AdoceNetOleTypes.VT_I4:
						result = Marshal.ReadInt32(pVar);
						break;
					case (ushort)AdoceNetOleTypes.VT_R8:
						result = Marshal.PtrToStructure(pVar,System.Type.GetType("System.Double"));
						break;
					case (ushort)AdoceNetOleTypes.VT_DATE:
						// The slot holds an OLE Automation date. This is days since 30 December
						// 1899 as a double, with the fraction giving the time of day. For example,
						// 1.5 is 31 December 1899 at noon.
						double automationTime = (double)Marshal.PtrToStructure(pVar,System.Type.GetType("System.Double"));
						result = AdoceNet.DoubleToDateTime(automationTime);
						break;
					case (ushort)AdoceNetOleTypes.VT_BSTR:
						// The string is copied into managed memory here, before VariantClear in
						// the finally block frees the native one.
						result = Marshal.PtrToStringUni((IntPtr)Marshal.ReadInt32(pVar));
						break;
					case (ushort)AdoceNetOleTypes.VT_BOOL:
						// Any nonzero VARIANT_BOOL reads as true.
						Int16 ole_bool = Marshal.ReadInt16(pVar);
						if (ole_bool==0)
						{
							result = false;
						}
						else
						{
							result = true;
						}
						break;
					case (ushort)AdoceNetOleTypes.VT_UI2:
						result = Marshal.PtrToStructure(pVar,System.Type.GetType("System.UInt16"));
						break;
					case (ushort)AdoceNetOleTypes.VT_UI4:
						result = Marshal.PtrToStructure(pVar,System.Type.GetType("System.UInt32"));
						break;
					// The tag is VT_ARRAY combined with VT_UI1. This is the only array type
					// recognised, and it comes back as the bytes held by SafeArray.
					case (ushort)AdoceNetOleTypes.VT_ARRAY | (ushort)AdoceNetOleTypes.VT_UI1:
						IntPtr psaIn = (IntPtr)Marshal.ReadInt32(pVar);
						result = ((SafeArray)Marshal.PtrToStructure(psaIn,System.Type.GetType("InTheHand.AdoceNet.SafeArray"))).Data;
						break;
					// Any tag not listed, including other array types, is returned as DBNull. It
					// cannot be told apart from an empty or null value.
					default:
						result = Convert.DBNull;
						break;
				}
				
				// The HRESULT is checked only after the variant has been decoded. The finally
				// block clears and frees the buffer whether or not the check throws.
				try 
				{
					AdoceNet.CheckHRESULT(hr);
				}
				finally
				{
					VariantClear(var);
					LocalFree(var);
				}
				return result;
			}
			set
			{
				// The type table is built on the first write and then shared through SharedTable
				// for every later write. Keys are full type names from GetType().ToString(), such
				// as "System.Byte[]".
				if (SharedTable.Entries==null) 
				{
					Hashtable _typeMapping=new Hashtable(24, 0.5f);
					_typeMapping.Add("System.DBNull",0);
					_typeMapping.Add("System.Byte[]",1);			
					_typeMapping.Add("System.Byte",2);
					_typeMapping.Add("System.Int16",3);			
					_typeMapping.Add("System.Int32",4);
					_typeMapping.Add("System.Single",5);			
					_typeMapping.Add("System.Double",6);
					_typeMapping.Add("System.DateTime",7);			
					_typeMapping.Add("System.Boolean",8);
					_typeMapping.Add("System.UInt16",9);			
					_typeMapping.Add("System.UInt32",10);
					SharedTable.Entries = _typeMapping;
				}
				// This uses the same 16-byte layout and unzeroed LocalAlloc memory as the getter.
				// Each branch below overwrites the tag that VariantInit set.
				IntPtr var = LocalAlloc(0,16);
				VariantInit(var);
				IntPtr pVar = (IntPtr)((int)var + 8);
				// The finally block clears and frees the buffer whether or not a branch throws.
				try
				{
					// value.GetType() throws on null, so a null has to be written as DBNull.Value. A
					// type missing from the table maps to -1 and falls through to the string branch.
					object mapped = SharedTable.Entries[value.GetType().ToString()];
					switch(mapped == null ? -1 : (int)mapped) 
					{
						case 0:
							Marshal.WriteInt16(var,(short)AdoceNetOleTypes.VT_NULL);
							AdoceNet.CheckHRESULT(Field_put_ValueVar(this.m_pField,var));
							break;	
						case 1:
							Marshal.WriteInt16(var,(short)(AdoceNetOleTypes.VT_ARRAY | AdoceNetOleTypes.VT_UI1));
							// The descriptor is filled from the managed array by SafeArray
							// marshalling. It and its data are freed right after the put.
							IntPtr psaOut = LocalAlloc(0,24); // SAFEARRAY is a 24 byte struct
							SafeArray sa = new SafeArray();
							sa.Data = (byte[])value;
							Marshal.StructureToPtr(sa,psaOut,false);
							Marshal.WriteInt32(pVar,(int)psaOut);
							try
							{
								AdoceNet.CheckHRESULT(Field_put_ValueVar(this.m_pField,var));
							}
							finally
							{
								// The data pointer lies at offset 12 of the descriptor. LocalFree
								// returns zero on success, so the last write also empties the
								// pointer slot before VariantClear runs.
								LocalFree((IntPtr)Marshal.ReadInt32(psaOut,12));
								Marshal.WriteInt32(pVar,(int)LocalFree(psaOut));
							}
							break;
						// A Byte widens into a 16-bit VT_I2, so 200 is stored as 200.
						case 2:					
						case 3:
							Marshal.WriteInt16(var,(short)AdoceNetOleTypes.VT_I2);
							Marshal.WriteInt16(pVar,Convert.ToInt16(value));
							AdoceNet.CheckHRESULT(Field_put_ValueVar(this.m_pField,var));
							break;
						case 4:
							Marshal.WriteInt16(var,(short)AdoceNetOleTypes.VT_I4);
							Marshal.WriteInt32(pVar,(Int32)value);
							AdoceNet.CheckHRESULT(Field_put_ValueVar(this.m_pField,var));
							break;
						// A Single widens to VT_R8, so 1.5f is stored as 1.5.
						case 6:
						case 5:
							Marshal.WriteInt16(var,(short)AdoceNetOleTypes.VT_R8);
							Marshal.StructureToPtr(Convert.ToDouble(value),pVar,false);
							AdoceNet.CheckHRESULT(Field_put_ValueVar(this.m_pField,var));
							break;
						case 7:
							Marshal.WriteInt16(var,(short)AdoceNetOleTypes.VT_DATE);
							double automationTime = AdoceNet.DateTimeToDouble((DateTime)value);
							Marshal.StructureToPtr(automationTime,pVar,false);
							AdoceNet.CheckHRESULT(Field_put_ValueVar(this.m_pField,var));
							break;
						case 8:
							Marshal.WriteInt16(var,(short)AdoceNetOleTypes.VT_BOOL);
							if ((bool)value) 
							{
								Marshal.WriteInt16(pVar,(Int16)(-1));
							}
							else
							{
								Marshal.WriteInt16(pVar,(Int16)0);
							}
							AdoceNet.CheckHRESULT(Field_put_ValueVar(this.m_pField,var));
							break;
						case 9:
							Marshal.WriteInt16(var,(short)AdoceNetOleTypes.VT_UI2);
							Marshal.StructureToPtr((UInt16)value,pVar,false);
							AdoceNet.CheckHRESULT(Field_put_ValueVar(this.m_pField,var));
							break;
						case 10:
							Marshal.WriteInt16(var,(short)AdoceNetOleTypes.VT_UI4);
							Marshal.StructureToPtr((UInt32)value,pVar,false);
							AdoceNet.CheckHRESULT(Field_put_ValueVar(this.m_pField,var));
							break;
						// Every unmapped type lands here and is cast to string. Any non-string value
						// throws InvalidCastException before anything reaches the field.
						default:
							Marshal.WriteInt16(var,(short)AdoceNetOleTypes.VT_BSTR);
							// The buffer is a BSTR: a 4-byte byte count, two bytes per UTF-16 unit, then
							// a two-byte terminator. For "ab" that is the count 4 and 4 bytes of text
							// in a 10-byte buffer, with zeros written at offsets 8 and 9. The variant
							// points at the text, past the count.
							UInt32 byteLengthBstr = (UInt32)(2*((string)value).Length);
							IntPtr pszUnicodeBstr = LocalAlloc(0,byteLengthBstr+6);
							Marshal.WriteInt32(pszUnicodeBstr,(int)byteLengthBstr);
							for (Int32 index=0; index<byteLengthBstr/2;index++) 
							{
								Marshal.WriteInt16(pszUnicodeBstr,4+index*2,(short)((string)value)[index]);
							}
							Marshal.WriteByte(pszUnicodeBstr,(int)byteLengthBstr+4,(byte)0); //L'\0';
							Marshal.WriteByte(pszUnicodeBstr,(int)byteLengthBstr+5,(byte)0); //L'\0';
							Marshal.WriteInt32(pVar,(int)pszUnicodeBstr+4);
							try
							{
								AdoceNet.CheckHRESULT(Field_put_ValueVar(this.m_pField,var));
							}
							finally
							{
								// LocalFree returns zero on success, so this write also empties the
								// pointer slot before VariantClear runs.
								Marshal.WriteInt32(pVar,(int)LocalFree(pszUnicodeBstr));
							}
							break;
					}
				}
				finally
				{
					VariantClear(var);
					LocalFree(var);
				}
			}
		}

		public override string ToString()
		{
			return Value.ToString();
		}
	}

	/// <summary>
	///  An object that represents all of the fields for a single record in a Recordset object. 
	/// </summary>
	public sealed class FieldCollection : IList, ICollection, IEnumerable, IDisposable
	{
		private IntPtr m_pFields;
		private Recordset m_Recordset;
		/// <summary>
		/// The value -1 means Count has not been queried yet. The first read fetches the count from
		/// the native collection and caches it, so later changes to the native field count are not
		/// seen.
		/// </summary>
		private int m_Count = -1;

		[DllImport("adocewrapper.dll")]
		static extern int Fields_get_StrItem(IntPtr self, string Index, ref IntPtr pField);

		[DllImport("adocewrapper.dll")]
		static extern int Fields_get_Item(IntPtr self, Int32 Index, ref IntPtr pField);
	
		[DllImport("adocewrapper.dll")]
		static extern int _Collection_get_Count(IntPtr self, ref Int32 Count);



		internal FieldCollection(IntPtr pFields, Recordset Owner)
		{
			this.m_pFields = pFields;
			this.m_Recordset = Owner;
		}

		private bool m_disposed = false;
		public void Dispose()
		{
			if (!m_disposed)
			{
				AdoceNet.ReleaseCOMPtr(this.m_pFields);
				m_disposed = true;
			}
		}
		~FieldCollection()
		{
			Dispose();
		}

		/// <summary>
		/// Retrieves the Field object of a collection by its ordinal or character reference. 
		/// </summary>
		/// <param name="index">The Field object name or an ordinal index to extract. 
		/// Object names must be String data type, but are case-insensitive. 
		/// For character and string variables, include the $ suffix, such as newBalance as a numeric and Name$ as a character. 
		/// Refer to the ADO documentation for a list of valid Field object name suffixes.</param>
		/// <returns>The Field object reference.</returns>
		public Field this[int index]
		{
			get 
			{
				// The index is checked against Count first, so an out-of-range index throws
				// IndexOutOfRangeException without a native call.
				if (this.Count <= index || index < 0)
				{
					throw new IndexOutOfRangeException();
				}
				int hr = 0;		
				IntPtr pField = new IntPtr(0);
				hr = Fields_get_Item(m_pFields,index,ref pField);
				try
				{
					AdoceNet.CheckHRESULT(hr);
				}
				catch (Exception)
				{
					// A pointer handed back with a failing HRESULT is released here. Only a
					// pointer wrapped in the returned Field outlives this call.
					if (pField != IntPtr.Zero)
					{
						AdoceNet.ReleaseCOMPtr(pField);
					}
					throw;
				}
				return new Field(pField);
			}
		}

		/// <summary>
		/// Retrieves the Field object of a collection by its ordinal or character reference. 
		/// </summary>
		/// <param name="index">The Field object name or an ordinal index to extract.
		/// Object names must be String data type, but are case-insensitive. 
		/// For character and string variables, include the $ suffix, such as newBalance as a numeric and Name$ as a character. 
		/// Refer to the ADO documentation for a list of valid Field object name suffixes.</param>
		/// <returns>The Field object reference.</returns>
		public Field this[string fieldName]
		{
			get 
			{
				int hr = 0;		
				IntPtr pField = new IntPtr(0);
				hr = Fields_get_StrItem(m_pFields,fieldName,ref pField);
				try
				{
					AdoceNet.CheckHRESULT(hr);
				}
				catch (Exception)
				{
					if (pField != IntPtr.Zero)
					{
						AdoceNet.ReleaseCOMPtr(pField);
					}
					// Every failure of the name lookup, whatever its HRESULT, is reported as
					// ArgumentException.
					throw new ArgumentException("Invalid fieldName");
				}
				return new Field(pField);				
			}
		}

		/// <summary>
		/// The number of Field objects in the Fields collection. 
		/// </summary>
		public int Count
		{
			get 
			{
				if (this.m_Count == -1)
				{
					int count = 0;
					AdoceNet.CheckHRESULT(_Collection_get_Count(m_pFields,ref count));
					m_Count = count;
				}				
				return this.m_Count;
			}
		}

		#region IList Members

		bool IList.IsReadOnly
		{
			get 
			{
				return true;
			}
		}

		/// <summary>
		/// Writes through IList are ignored because the list reports itself read-only and fixed
		/// size.
		/// </summary>
		object IList.this[int index]
		{
			get	{return this[index];}
			set {}
		}

		void IList.RemoveAt(int index){}
		void IList.Insert(int index, object value){}
		void IList.Remove(object value){}
		bool IList.Contains(object value)
		{
			// Matching uses value.ToString() and an ordinal, case-sensitive ==, and a null value
			// throws. Each probe creates a new Field wrapper.
			string fieldName = value.ToString();
			for (int index=0; index<this.Count; index++)
			{
				if (fieldName == this[index].Name)
				{
					return true;
				}				
			}
			return false;
		}
		void IList.Clear(){}
		int IList.IndexOf(object value) 
		{
			string fieldName = value.ToString();
			// Returns the first position whose name matches, or -1. The matching rules are the
			// same as Contains.
			for (int index=0; index<this.Count; index++)
			{
				if (fieldName == this[index].Name)
				{
					return index;
				}				
			}
			return -1;
		}
		int IList.Add(object value){return 0;}

		bool IList.IsFixedSize
		{
			get 
			{
				return true;
			}
		}		

		#endregion

		#region ICollection Members

		bool ICollection.IsSynchronized
		{
			get 
			{
				return false;
			}
		}

		void ICollection.CopyTo(Array array, int index)
		{
			for (int i = 0; i < this.Count; i++)
			{
				array.SetValue(this[i],index + i);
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

		#region IEnumerable Members

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return new FieldEnumerator(this);
		}

		private class FieldEnumerator : System.Collections.IEnumerator
		{	
			int position = -1;
			FieldCollection f;

			public FieldEnumerator(FieldCollection f)
			{
				this.f = f;
			}
		
			public bool MoveNext()
			{
				if (position < f.Count - 1)
				{
					position++;
					return true;
				}
				else
				{
					return false;
				}
			}

			public void Reset()
			{
				position = -1;
			}

			public object Current
			{
				get
				{
					// Each read creates a new Field. Reading before MoveNext passes -1 and throws
					// IndexOutOfRangeException.
					return f[position];
				}
			}
		}

		#endregion

	}

	/// <summary>
	/// Helpers that every class of the library calls: HRESULT checks, releasing native objects and
	/// strings, and OLE Automation dates.
	/// </summary>
	public sealed class AdoceNet
	{
		/// <summary>
		/// DB_E_DELETEDROW: the current row has been deleted.
		/// </summary>
		private const int DB_E_DELETEDROW = unchecked((int)0x80040E23);

		[DllImport("adocewrapper.dll", EntryPoint = "ReleaseCOMPtr")]
		private static extern int do_ReleaseCOMPtr(IntPtr pUnk);

		[DllImport("oleaut32.dll", EntryPoint = "SysFreeString")]
		private static extern void do_SysFreeString(IntPtr bstr);

		private AdoceNet()
		{
		}

		/// <summary>
		/// Throws an ExternalException carrying the HRESULT when it reports a failure (below 0).
		/// DB_E_DELETEDROW gets the message "DeletedRow"; every other failure is named in hex.
		/// </summary>
		public static void CheckHRESULT(int hr)
		{
			if (hr < 0)
			{
				if (hr == DB_E_DELETEDROW)
				{
					throw new ExternalException("DeletedRow", hr);
				}
				throw new ExternalException("HRESULT 0x" + hr.ToString("X8"), hr);
			}
		}

		/// <summary>
		/// Gives back one reference of a native object. A zero pointer is passed on as it is, and
		/// the native side does nothing with it.
		/// </summary>
		public static void ReleaseCOMPtr(IntPtr pUnk)
		{
			CheckHRESULT(do_ReleaseCOMPtr(pUnk));
		}

		/// <summary>
		/// Frees a BSTR handed back by the native side.
		/// </summary>
		public static void SysFreeString(IntPtr bstr)
		{
			do_SysFreeString(bstr);
		}

		/// <summary>
		/// Turns an OLE Automation date (days since 30 December 1899) into a DateTime.
		/// </summary>
		public static DateTime DoubleToDateTime(double automationTime)
		{
			return DateTime.FromOADate(automationTime);
		}

		/// <summary>
		/// Turns a DateTime into an OLE Automation date (days since 30 December 1899).
		/// </summary>
		public static double DateTimeToDouble(DateTime dateTime)
		{
			return dateTime.ToOADate();
		}
	}

	/// <summary>
	/// ADO's DataTypeEnum values of the column types that Field.Type maps.
	/// </summary>
	internal enum AdoceNetAdoTypes
	{
		adSmallInt = 2,
		adInteger = 3,
		adDouble = 5,
		adDate = 7,
		adBoolean = 11,
		adUnsignedSmallInt = 18,
		adUnsignedInt = 19,
		adVarWChar = 202,
		adLongVarWChar = 203
	}

	/// <summary>
	/// The VARENUM values of the VARIANT types that Field.Value reads and writes.
	/// </summary>
	internal enum AdoceNetOleTypes
	{
		VT_EMPTY = 0,
		VT_NULL = 1,
		VT_I2 = 2,
		VT_I4 = 3,
		VT_R8 = 5,
		VT_DATE = 7,
		VT_BSTR = 8,
		VT_BOOL = 11,
		VT_UI1 = 17,
		VT_UI2 = 18,
		VT_UI4 = 19,
		VT_ARRAY = 0x2000
	}

	/// <summary>
	/// ADO's ObjectStateEnum: whether a native object is open.
	/// </summary>
	internal enum ObjectStateEnum
	{
		adStateClosed = 0,
		adStateOpen = 1
	}

	/// <summary>
	/// Holds the type table that Field.Value's setter builds on its first write.
	/// </summary>
	internal sealed class SharedTable
	{
		internal static Hashtable Entries;
	}

	/// <summary>
	/// The 24-byte descriptor of a one-dimension SAFEARRAY on a 32-bit device. Its data pointer is
	/// held as an Int32, as Field.Value holds its pointers.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct SafeArray
	{
		private ushort m_cDims;
		private ushort m_fFeatures;
		private uint m_cbElements;
		private uint m_cLocks;
		private int m_pvData;
		private uint m_cElements;
		private int m_lLbound;

		/// <summary>
		/// Get copies the elements at the data pointer as bytes. Set copies the bytes into memory
		/// from LocalAlloc and describes them as a one-dimension byte array.
		/// </summary>
		internal byte[] Data
		{
			get
			{
				byte[] data = new byte[m_cElements];
				Marshal.Copy((IntPtr)m_pvData, data, 0, data.Length);
				return data;
			}
			set
			{
				IntPtr pvData = Field.LocalAlloc(0, (uint)value.Length);
				Marshal.Copy(value, 0, pvData, value.Length);
				m_cDims = 1;
				m_fFeatures = 0;
				m_cbElements = 1;
				m_cLocks = 0;
				m_pvData = (int)pvData;
				m_cElements = (uint)value.Length;
				m_lLbound = 0;
			}
		}
	}
}
