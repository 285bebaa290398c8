/*
 * Collects static helpers for argument checks, clamping, joining text, parsing enums, copying
 * streams, serializing fields by reflection, deep cloning and raw memory copying. The static
 * constructor builds a memcpy delegate from emitted IL, and CopyMemory calls it. Clone and
 * CloneMembers form one path: Clone round-trips a value through BinaryFormatter with a
 * CloneSurrogate that copies the fields of non-serializable types. CloneMembers then moves that
 * copy's fields into an existing target through SerializeBaseType and DeserializeBaseType, which
 * key each field by declaring type name plus field name. CloseStream and DurableInvoke log their
 * failures through Logger instead of rethrowing them.
 */
using System;
using System.Text;
using System.Security;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Collections;
using System.Reflection;
using System.IO;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Data.SqlClient;
using System.Reflection.Emit;
using System.Runtime;
using System.Collections.Generic;

namespace Melretro.SQLsafe.Shared
{
	public static class ArgumentHelper
	{
		/// <summary>
		/// The runtime runs this before any static member is touched, so CPBLK_memcpy is set before
		/// CopyMemory can use it. Passing ArgumentHelper as the owner type attaches the dynamic
		/// method to this class.
		/// </summary>
		static unsafe ArgumentHelper ()
		{
			DynamicMethod dynMemcpy = new DynamicMethod (String.Empty, typeof (void), new Type[] { typeof (void *), typeof (void *), typeof (uint) }, typeof (ArgumentHelper));
			ILGenerator gen = dynMemcpy.GetILGenerator ();
			// Pushes dest, src and byte count in the order cpblk expects them.
			gen.Emit (OpCodes.Ldarg_0);
			gen.Emit (OpCodes.Ldarg_1);
			gen.Emit (OpCodes.Ldarg_2);
			// On 64-bit processes the unaligned prefix with alignment 1 tells cpblk to assume no
			// alignment for either address.
			if (IntPtr.Size == 8)
				gen.Emit (OpCodes.Unaligned, (byte) 1);
			gen.Emit (OpCodes.Cpblk);
			gen.Emit (OpCodes.Ret);
			CPBLK_memcpy = (MemcpyDelegate) dynMemcpy.CreateDelegate (typeof (MemcpyDelegate));
		}

		public static void Dump (object obj, string objName, TextWriter writer)
		{
			Dump (obj, objName, writer, 0);
		}

		/// <summary>
		/// Each level indents by 2*level spaces, because spaces doubles its count. Properties come
		/// from TypeDescriptor. A property whose value is a non-string enumerable recurses with its
		/// property name; any other property prints as name=value. After the properties, an
		/// enumerable object dumps each item under "[i]".
		/// </summary>
		private static void Dump (object obj, string objName, TextWriter writer, int level)
		{
			Predicate<object> isList = delegate (object o) { return o is System.Collections.IEnumerable && !(o is string); };
			Converter<object, string> getValueText = delegate (object o) { return o != null ? (o is string ? "\"" + ((string) o) + "\"" : o.ToString ()) : "null"; };
			Converter<int, string> spaces = delegate (int i) { return new string (' ', i) + new string (' ', i); };

			// A string is also IEnumerable, so it is printed whole in quotes here instead of being
			// walked as characters.
			if (obj is string)
			{
				writer.WriteLine (spaces (level) + "{0}={1}", objName, getValueText (obj));
				return;
			}

			writer.WriteLine (spaces (level) + "{0}{1}", objName, (isList (obj) ? "[#]={" : "={"));
			foreach (PropertyDescriptor prop in TypeDescriptor.GetProperties (obj))
			{
				string name = prop.Name;
				object val = prop.GetValue (obj);

				if (isList (val))
				{
					Dump (val, name, writer, level + 1);
				}
				else
				{
					writer.WriteLine (spaces (level + 1) + "{0}={1}", name, getValueText (val));
				}
			}

			if (obj is System.Collections.IEnumerable && !(obj is string))
			{
				int index = 0;
				foreach (object item in (System.Collections.IEnumerable) obj)
				{
					Dump (item, "[" + index.ToString () + "]", writer, level + 1);
					index++;
				}
			}
			writer.WriteLine (spaces (level) + (isList (obj) ? "}" : "}"));
		}

		/// <summary>
		/// Clamps by raising to min and then lowering to max, e.g. value 15, min 0, max 10 gives
		/// Max(15,0)=15 and then Min(15,10)=10. If min exceeds max the result is always max: value
		/// 4, min 5, max 3 gives 3.
		/// </summary>
		public static int GetWithinRange (int value, int min, int max)
		{
			return Math.Min (Math.Max (value, min), max);
		}

		public static long GetWithinRange (long value, long min, long max)
		{
			return Math.Min (Math.Max (value, min), max);
		}

		public static decimal GetWithinRange (decimal value, decimal min, decimal max)
		{
			return Math.Min (Math.Max (value, min), max);
		}

		/// <summary>
		/// Walks the InnerException chain recursively and puts a blank line after each message, so
		/// the text always ends with "\r\n\r\n". A null exception gives an empty string.
		/// </summary>
		public static string GetAllExceptionMessages (Exception e)
		{
			if (e == null)
				return String.Empty;
			StringBuilder sb = new StringBuilder ();
			sb.Append (e.Message);
			sb.Append ("\r\n\r\n");
			if (e.InnerException != null)
				sb.Append (GetAllExceptionMessages (e.InnerException));
			return sb.ToString ();
		}

		public static void AssertNotNull<T> (T arg, string argName) where T : class
		{
			if (arg == null)
				throw new ArgumentNullException (argName);
		}

		public static void AssertNotNullOrEmpty (string arg, string argName)
		{
			if (String.IsNullOrEmpty (arg))
				throw new ArgumentException ("Cannot be null or empty.", argName);
		}

		public static void AssertNotOutOfRange (int value, int min, int max, string name)
		{
			if (value < min)
				throw new ArgumentOutOfRangeException (name, value, String.Format ("{0} ({1}) cannot be less than {2}.", name, value, min));
			if (value > max)
				throw new ArgumentOutOfRangeException (name, value, String.Format ("{0} ({1}) cannot be greater than {2}.", name, value, max));
		}

		/// <summary>
		/// For an empty collection any index fails. Index 0 reports "cannot be greater than -1"
		/// because the bound shown is Count - 1.
		/// </summary>
		public static void AssertNotOutOfRange (ICollection collection, int index, string name)
		{
			if (collection == null)
				throw new ArgumentNullException ("collection");
			if (index < 0)
				throw new ArgumentOutOfRangeException (name, index, String.Format ("{0} ({1}) cannot be less than 0.", name, index));
			if (index >= collection.Count)
				throw new ArgumentOutOfRangeException (name, index, String.Format ("{0} ({1}) cannot be greater than {2}.", name, index, collection.Count - 1));
		}

		/// <summary>
		/// Enum.IsDefined only accepts values that equal a declared member, so a combination of
		/// flags that has no named member of its own is rejected.
		/// </summary>
		public static void AssertEnumMember<T> (T enumValue) where T : struct
		{
			if (!Enum.IsDefined (enumValue.GetType (), enumValue))
				throw new ArgumentException (String.Format ("Enum value {0} is not defined for enumeration {1}.", enumValue, enumValue.GetType ().FullName));
		}

		/// <summary>
		/// A null x is equal only to a null y. Otherwise the default comparer decides, which uses
		/// IEquatable&lt;T&gt; when T implements it and Equals otherwise.
		/// </summary>
		public static bool AreEqual<T> (T x, T y) where T : class
		{
			if (x == null)
				return (y == null);
			IEqualityComparer<T> comparer = EqualityComparer<T>.Default;
			return comparer.Equals (x, y);
		}

		/// <summary>
		/// Extension form that compares case-insensitively.
		/// </summary>
		public static bool AnyMatch (this string match, params string[] tests)
		{
			return AnyMatch (match, false, tests);
		}

		public static bool AnyMatch (string match, bool caseSensitive, params string[] tests)
		{
			// A null match or an empty tests array gives false. A null entry in tests never equals
			// the non-null match.
			if (match != null && tests.Length > 0)
			{
				foreach (string test in tests)
				{
					if (String.Compare (test, match, !caseSensitive) == 0)
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Every pair of match and test is compared case-insensitively, and the method returns at
		/// the first equal pair.
		/// </summary>
		public static bool AnyMatch (IEnumerable<string> matches, params string[] tests)
		{
			if (matches != null && tests.Length > 0)
			{
				foreach (string match in matches)
				{
					foreach (string test in tests)
					{
						if (String.Compare (test, match, true) == 0)
							return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// The separator goes only between items, e.g. 1,2,3 with ", " gives "1, 2, 3". A null item
		/// throws when ToString is called on it.
		/// </summary>
		public static string GetStringList<T> (IEnumerable<T> items, string seperator)
		{
			ArgumentHelper.AssertNotNullOrEmpty (seperator, "seperator");

			StringBuilder sb = new StringBuilder ();
			int i = 0;
			foreach (T item in items)
			{
				if (i > 0)
					sb.Append (seperator);
				sb.Append (item.ToString ());
				i++;
			}
			return sb.ToString ();
		}

		public static bool TryParseEnum<T> (string enumName, out T value)
		{
			//convert - to _
			enumName = enumName.Replace ('-', '_');

			//will cover case insensitive and preserved name
			if (Enum.IsDefined (typeof (T), enumName))
			{
				value = (T) Enum.Parse (typeof (T), enumName, true);
				return true;
			}

			//no quick match, check for special cases
			foreach (string enumValue in Enum.GetNames (typeof (T)))
			{
				if (enumValue.Equals (enumName, StringComparison.OrdinalIgnoreCase))
				{
					value = (T) Enum.Parse (typeof (T), enumValue);
					return true;
				}
			}

			//no match found
			value = default (T);
			return false;
		}

		/// <summary>
		/// Deep-copies by serializing to memory and reading back, so every object in the graph must
		/// be serializable.
		/// </summary>
		public static T CloneSerializableObject<T> (T original)
		{
			using (MemoryStream ms = new MemoryStream ())
			{
				BinaryFormatter formatter = new BinaryFormatter ();
				formatter.Serialize (ms, original);
				ms.Seek (0, SeekOrigin.Begin);
				return (T) formatter.Deserialize (ms);
			}
		}

		/// <summary>
		/// Each field shifts the running hash left by 5, multiplies by 37 and XORs in the field's
		/// hash, with 0 for null. For one field: (23&lt;&lt;5)*37 = 736*37 = 27232, XOR the field
		/// hash. The arithmetic wraps silently on overflow.
		/// </summary>
		public static int GetHashCode (params object[] fields)
		{
			const int prime1 = 23;
			const int prime2 = 37;
			int hash = prime1;
			for (int i = 0; i < fields.Length; i++)
				hash = (hash << 5) * prime2 ^ (fields[i] != null ? fields[i].GetHashCode () : 0);
			return hash;
		}

		public static void CopyStream (Stream inStream, Stream outStream)
		{
			byte[] buffer = new byte[65536];
			int length = inStream.Read (buffer, 0, buffer.Length);
			while (length > 0)
			{
				outStream.Write (buffer, 0, length);
				length = inStream.Read (buffer, 0, buffer.Length);
			}
		}

		/// <summary>
		/// Each read asks for no more than the bytes still owed. For length 100000, the first read
		/// asks for 65536 and the next for at most 34464. The method returns true once exactly
		/// length bytes have been written, and false if the input ends first. A length of 0 reads
		/// nothing and returns true.
		/// </summary>
		public static bool CopyStream (Stream inStream, Stream outStream, int length)
		{
			byte[] buffer = new byte[65536];
			int count = 0;
			int read = 0;

			read += inStream.Read (buffer, 0, Math.Min (buffer.Length, length));
			count += read;

			while (read > 0 && count <= length)
			{
				outStream.Write (buffer, 0, read);
				if (count == length)
					return true;

				read = inStream.Read (buffer, 0, Math.Min (buffer.Length, length - count));
				count += read;
			}
			return (count == length);
		}

		/// <summary>
		/// Starts at the base type, so fields declared by obj's own type are left out. It then
		/// walks up to System.Object.
		/// </summary>
		public static void SerializeBaseType (object obj, SerializationInfo info, StreamingContext context)
		{
			Type type = obj.GetType ().BaseType;
			SerializeBaseType (obj, type, info, context, true);
		}

		public static void SerializeBaseType (object obj, bool serializeSelf, SerializationInfo info, StreamingContext context)
		{
			Type type = (serializeSelf ? obj.GetType () : obj.GetType ().BaseType);
			SerializeBaseType (obj, type, info, context, true);
		}

		/// <summary>
		/// Keys use the short type Name, not FullName. Two classes in the chain with the same short
		/// name and field name would produce the same key.
		/// </summary>
		private static void SerializeBaseType (object obj, Type type, SerializationInfo info, StreamingContext context, bool recursive)
		{
			if (type == typeof (object))
				return;

			BindingFlags bf = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
			FieldInfo[] fields = type.GetFields (bf);
			foreach (FieldInfo field in fields)
			{
				//must check IsNotSerialized to work around the Assembly "Monkey Patching"
				//problem and classes disabling serialization, but still leaving data members
				//that really don't need to be serialized -- ex: DataSet ExtendedProperties
				if (!field.IsNotSerialized)
				{
					//have to insert the declared class name as a namespace in the serialized
					//data in order to avoid overriding the parent class' members that often
					//are simply using the same member names instead of supplying alternate name
					//for private family fields -- ex: System.Exception::_message
					string name = type.Name + "+" + field.Name;
					info.AddValue (name, field.GetValue (obj));
				}
			}
			if (recursive)
				SerializeBaseType (obj, type.BaseType, info, context, true);
		}

		public static void DeserializeBaseType (object obj, SerializationInfo info, StreamingContext context)
		{
			Type type = obj.GetType ().BaseType;
			DeserializeBaseType (obj, type, info, context, true);
		}

		public static void DeserializeBaseType (object obj, bool deserializeSelf, SerializationInfo info, StreamingContext context)
		{
			Type type = (deserializeSelf ? obj.GetType () : obj.GetType ().BaseType);
			DeserializeBaseType (obj, type, info, context, true);
		}

		/// <summary>
		/// Only fields whose keys exist in info are set. Fields absent from the data keep their
		/// current values.
		/// </summary>
		private static void DeserializeBaseType (object obj, Type type, SerializationInfo info, StreamingContext context, bool recursive)
		{
			if (type == typeof (object))
				return;

			// Collects the names present in info first, because SerializationInfo.GetValue throws
			// on a missing name.
			Dictionary<string, Nil> serializedMembers = new Dictionary<string, Nil> (info.MemberCount, StringComparer.Ordinal);
			SerializationInfoEnumerator enumerator = info.GetEnumerator ();
			while (enumerator.MoveNext ())
			{
				serializedMembers[enumerator.Name] = Nil.Value;
			}

			BindingFlags bf = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
			FieldInfo[] fields = type.GetFields (bf);
			foreach (FieldInfo field in fields)
			{
				//must check IsNotSerialized to work around any disabled serialization
				//while still leaving serialized data members -- ex: DataSet.ExtendedProperties
				if (!field.IsNotSerialized)
				{
					//name is munged with declaring class due to "Monkey Patching"
					string name = type.Name + "+" + field.Name;
					if (serializedMembers.ContainsKey (name))
					{
						object value = info.GetValue (name, field.FieldType);
						field.SetValue (obj, value);
					}
				}
			}
			if (recursive)
				DeserializeBaseType (obj, type.BaseType, info, context, true);
		}

		/// <summary>
		/// A null stream does nothing. If Close throws on a FileStream, the private _handle field
		/// is read by reflection, cleared and its SafeHandle closed directly, and finalization is
		/// suppressed. Any error in that recovery, or in closing another stream type, is only
		/// logged.
		/// </summary>
		public static void CloseStream<T> (T stream) where T : Stream
		{
			try
			{
				if (stream != null)
					stream.Close ();
			}
			catch (Exception e)
			{
				if (stream is FileStream)
				{
					try
					{
						SafeHandle handle = (SafeHandle) typeof (FileStream).InvokeMember ("_handle", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField, null, stream, null);
						typeof (FileStream).InvokeMember ("_handle", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.SetField, null, stream, new object[] { null });
						if (handle != null)
							handle.Close ();
						GC.SuppressFinalize (stream);
						Logger.DebugFormat ("SQL Safe forcefully closed the file.");
					}
					catch (Exception e2)
					{
						Logger.DebugFormat ("Error during closure of FileStream handle.  {0}", e2.Message);
					}
				}
				else
				{
					Logger.DebugFormat ("Error during closure of {0}.  {1}", typeof (T).Name, e.Message);
				}
			}
		}

		/// <summary>
		/// Carries no data. It serves only as the value type of the dictionary used as a name set
		/// in DeserializeBaseType.
		/// </summary>
		private struct Nil
		{
			public static readonly Nil Value = new Nil ();
		}

		private sealed class CloneSurrogate : ISerializationSurrogate, ISurrogateSelector
		{
			/// <summary>
			/// True when FormatterServices exposes GetSurrogateForCyclicalReference taking an
			/// ISerializationSurrogate.
			/// </summary>
			private static readonly bool KB927495;

			static CloneSurrogate ()
			{
				//important for CLR 2.0, as this hotfix will be necessary for everything to work with FormatterServices
				KB927495 = (typeof (FormatterServices).GetMethod ("GetSurrogateForCyclicalReference", new Type[] { typeof (ISerializationSurrogate) }) != null);
			}

			/// <summary>
			/// When available, the wrapped surrogate is handed out so the formatter can handle
			/// cycles in graphs of surrogated objects. Otherwise this instance itself is used.
			/// </summary>
			public CloneSurrogate ()
			{
				this.instance = ArgumentHelper.CloneSurrogate.KB927495 ? FormatterServices.GetSurrogateForCyclicalReference (this) : this;
			}

			/// <summary>
			/// Builds "FieldType:DeclaringType+Name" from full names, e.g. an int _count declared
			/// in A.B gives "System.Int32:A.B+_count", so same-named fields at different levels
			/// stay distinct.
			/// </summary>
			private string GetNormalizedFieldName (FieldInfo field)
			{
				StringBuilder sb = new StringBuilder ();
				sb.Append (field.FieldType.FullName);
				sb.Append (":");
				sb.Append (field.DeclaringType.FullName);
				sb.Append ("+");
				sb.Append (field.Name);
				return sb.ToString ();
			}

			/// <summary>
			/// Walks from the runtime type up to, but not including, System.Object, whose BaseType
			/// is null. Unlike SerializeBaseType, fields marked NonSerialized are copied too.
			/// </summary>
			public void GetObjectData (object obj, SerializationInfo info, StreamingContext context)
			{
				for (Type t = obj.GetType (); t.BaseType != null; t = t.BaseType)
				{
					FieldInfo[] fields = t.GetFields (BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
					foreach (FieldInfo field in fields)
					{
						string name = GetNormalizedFieldName (field);
						info.AddValue (name, field.GetValue (obj));
					}
				}
			}

			/// <summary>
			/// Reads back the same keys GetObjectData wrote and assigns them in place, returning
			/// the same obj.
			/// </summary>
			public object SetObjectData (object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
			{
				for (Type t = obj.GetType (); t.BaseType != null; t = t.BaseType)
				{
					FieldInfo[] fields = t.GetFields (BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
					foreach (FieldInfo field in fields)
					{
						string name = GetNormalizedFieldName (field);
						object value = info.GetValue (name, field.FieldType);
						field.SetValue (obj, value);
					}
				}
				return obj;
			}

			public void ChainSelector (ISurrogateSelector selector)
			{
				this.next = selector;
			}

			public ISurrogateSelector GetNextSelector ()
			{
				return this.next;
			}

			/// <summary>
			/// Serializable and pointer types are passed to the chained selector, or get no
			/// surrogate if none is chained. Every other type is handled by this surrogate, and
			/// this selector is reported back.
			/// </summary>
			public ISerializationSurrogate GetSurrogate (Type type, StreamingContext context, out ISurrogateSelector selector)
			{
				if (type.IsSerializable || type.IsPointer)
				{
					if (this.next == null)
					{
						selector = null;
						return null;
					}
					return this.next.GetSurrogate (type, context, out selector);
				}
				selector = this;
				return this.instance;
			}

			private ISurrogateSelector next;
			private ISerializationSurrogate instance;
		}

		/// <summary>
		/// Unlike CloneSerializableObject, this can copy graphs that contain types without
		/// [Serializable], because the surrogate copies their fields directly.
		/// </summary>
		public static T Clone<T> (T value)
		{
			using (MemoryStream ms = new MemoryStream ())
			{
				BinaryFormatter fmt = new BinaryFormatter ();
				fmt.SurrogateSelector = new CloneSurrogate ();
				fmt.Serialize (ms, value);
				ms.Seek (0, SeekOrigin.Begin);
				return (T) fmt.Deserialize (ms);
			}
		}

		/// <summary>
		/// With recursive false only fields declared on T itself are copied. With true the walk
		/// continues through every base type below System.Object. Target fields are set from a
		/// clone of source, so reference-typed fields are not shared with source.
		/// </summary>
		public static void CloneMembers<T> (T target, T source, bool recursive)
		{
			SerializationInfo info = new SerializationInfo (typeof (T), new FormatterConverter ());
			StreamingContext context = new StreamingContext (StreamingContextStates.All);
			ArgumentHelper.SerializeBaseType (ArgumentHelper.Clone (source), typeof (T), info, context, recursive);
			ArgumentHelper.DeserializeBaseType (target, typeof (T), info, context, recursive);
		}

		/// <summary>
		/// DynamicInvoke wraps exceptions thrown by the target in TargetInvocationException, so the
		/// inner exception is logged. Any other failure, such as mismatched arguments, is logged as
		/// it is. Nothing is rethrown, and a null delegate is skipped.
		/// </summary>
		public static void DurableInvoke (Delegate d, params object[] p)
		{
			if (d != null)
			{
				try
				{
					d.DynamicInvoke (p);
				}
				catch (TargetInvocationException tie)
				{
					Logger.DebugFormat ("DurableCall:  Error executing {0}. [{1}] {2}\n{3}",
						d.Method.Name, tie.InnerException.GetType ().Name, tie.InnerException.Message, tie.InnerException.StackTrace);
				}
				catch (Exception e)
				{
					Logger.DebugFormat ("DurableCall:  Error executing {0}. [{1}] {2}\n{3}",
						d.Method.Name, e.GetType ().Name, e.Message, e.StackTrace);
				}
			}
		}

		/// <summary>
		/// Create a delegate to the setter of a private member of an objedt instance.
		/// </summary>
		/// <typeparam name="TMember">The type of the private member</typeparam>
		/// <typeparam name="TObject">The type of the object</typeparam>
		/// <param name="o">An instance of the object</param>
		/// <param name="memberName">The name of the private member for which to create a delegate.</param>
		/// <returns>A delegate to the setter of the private member</returns>
		public static Action<TMember> CreateDelegateToSetInstancePrivateMember<TMember, TObject> (TObject o, string memberName)
		{
			Type objectType = typeof (TObject);
			Type memberType = typeof (TMember);

			Type[] arguments = new Type[2] { objectType, memberType };

			DynamicMethod setter = new DynamicMethod ("", null, arguments, objectType);
			ILGenerator generator = setter.GetILGenerator ();

			// Looks only at fields declared on TObject, not private fields of its base classes.
			FieldInfo field = typeof (TObject).GetField (memberName, BindingFlags.NonPublic | BindingFlags.Instance);

			generator.Emit (OpCodes.Ldarg_0);
			generator.Emit (OpCodes.Ldarg_1);
			generator.Emit (OpCodes.Stfld, field);
			generator.Emit (OpCodes.Ret);

			// Binding o as the target fills the first parameter, so the delegate takes only the
			// new value and stores it into o's field.
			return (Action<TMember>) setter.CreateDelegate (typeof (Action<TMember>), o);
		}

		public static void ConsoleWriteLine (string message, params object[] args)
		{
			// Prefixes the formatted message with the local time on a 12-hour clock, down to
			// hundredths of a second.
			Console.WriteLine ("{0:hh:mm:ss.ff}: {1}", DateTime.Now, String.Format (message, args));
		}

		/// <summary>
		/// Copies count bytes through the cpblk delegate. count must not be negative, since the
		/// cast to uint would turn it into a very large byte count.
		/// </summary>
		public unsafe static void CopyMemory (IntPtr dest, IntPtr src, int count)
		{
			CPBLK_memcpy ((void *) dest, (void *) src, (uint) count);
		}

		/// <summary>
		/// Set once by the static constructor and read only by CopyMemory.
		/// </summary>
		private static MemcpyDelegate CPBLK_memcpy;

		[DllImport ("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "memcpy")]
		[SuppressUnmanagedCodeSecurity]
		private unsafe extern static void* MSVCRT_memcpy (void* dest, void* src, ulong bytes);

		private unsafe delegate void MemcpyDelegate (void* dest, void* src, uint bytes);
	}


}
