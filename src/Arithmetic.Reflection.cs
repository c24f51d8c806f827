/*
 * Moves values between plain CLR objects and the interpreter's Operand wrappers while running
 * reflected calls. WrapValue chooses a wrapper from the target type and converts either a raw
 * object or an existing Operand into it. The cached resolvers turn metadata tokens into strings,
 * types, methods and fields through the shared module. PopArguments converts stacked operands to
 * parameter types, InvokeConstructor builds on it and writes by-ref results back, and
 * HandleNullableAccess answers Nullable<T> members without a real call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

public partial class Arithmetic
{
	/// <summary>
	/// An Operand input is converted through its own To* methods, and any other object through
	/// Convert. Enums are checked first because an enum's TypeCode is that of its underlying
	/// integer, so the switch would otherwise give an integer wrapper.
	/// </summary>
	private unsafe Operand WrapValue(object value, Type type)
	{
		Operand operand = value as Operand;
		if (type.IsEnum)
		{
			if (operand != null)
			{
				value = operand.GetObjectValue();
			}
			if (value != null && !(value is Enum))
			{
				// A boxed number becomes the enum member with that numeric value, for example an
				// int 2 becomes the member whose value is 2.
				value = Enum.ToObject(type, value);
			}
			// A null value gives the enum's default, the zero value.
			Enum enumValue = value != null ? (Enum)value : (Enum)Activator.CreateInstance(type);
			return new EnumAccessor(enumValue);
		}

		// Only primitives and string are handled here. Other codes, such as Decimal, DateTime and
		// Object, fall through to the type checks below.
		switch (Type.GetTypeCode(type))
		{
		case TypeCode.Boolean:
		{
			bool boolValue = operand == null ? Convert.ToBoolean(value) : operand.ToBoolean();
			return new BooleanValue(boolValue);
		}
		case TypeCode.Char:
		{
			char charValue = operand == null ? Convert.ToChar(value) : operand.ToChar();
			return new CharValue(charValue);
		}
		case TypeCode.SByte:
		{
			sbyte sbyteValue = operand == null ? Convert.ToSByte(value) : operand.ToSByte();
			return new SByteValue(sbyteValue);
		}
		case TypeCode.Byte:
		{
			byte byteValue = operand == null ? Convert.ToByte(value) : operand.ToByte();
			return new ByteValue(byteValue);
		}
		case TypeCode.Int16:
		{
			short shortValue = operand == null ? Convert.ToInt16(value) : operand.ToInt16();
			return new Int16Value(shortValue);
		}
		case TypeCode.UInt16:
		{
			ushort ushortValue = operand == null ? Convert.ToUInt16(value) : operand.ToUInt16();
			return new UInt16Value(ushortValue);
		}
		case TypeCode.Int32:
		{
			int intValue = operand == null ? Convert.ToInt32(value) : operand.ToInt32();
			return new IntValue(intValue);
		}
		case TypeCode.UInt32:
		{
			uint uintValue = operand == null ? Convert.ToUInt32(value) : operand.ToUInt32();
			return new UInt32Value(uintValue);
		}
		case TypeCode.Int64:
		{
			long longValue = operand == null ? Convert.ToInt64(value) : operand.ToInt64();
			return new Int64Value(longValue);
		}
		case TypeCode.UInt64:
		{
			ulong ulongValue = operand == null ? Convert.ToUInt64(value) : operand.ToUInt64();
			return new UInt64Value(ulongValue);
		}
		case TypeCode.Single:
		{
			float floatValue = operand == null ? Convert.ToSingle(value) : operand.ToSingle();
			return new FloatValue(floatValue);
		}
		case TypeCode.Double:
		{
			double doubleValue = operand == null ? Convert.ToDouble(value) : operand.ToDouble();
			return new DoubleValue(doubleValue);
		}
		case TypeCode.String:
		{
			// A null value stays null, and a non-string value makes the cast throw.
			string stringValue = operand == null ? (string)value : operand.ToString();
			return new StringValue(stringValue);
		}
		}

		// IntPtr and UIntPtr report TypeCode.Object and are value types, so they must be caught
		// here before the general struct branch takes them.
		if (type == typeof(IntPtr))
		{
			if (operand != null)
			{
				return new IntPtrAccessor(operand.ToIntPtr());
			}
			IntPtr pointer = value == null ? IntPtr.Zero : (IntPtr)value;
			return new IntPtrAccessor(pointer);
		}

		if (type == typeof(UIntPtr))
		{
			if (operand != null)
			{
				return new NativeUIntValue(operand.ToUIntPtr());
			}
			UIntPtr pointer = value == null ? UIntPtr.Zero : (UIntPtr)value;
			return new NativeUIntValue(pointer);
		}

		if (type.IsValueType)
		{
			if (operand != null)
			{
				return new StructValue(operand.GetObjectValue());
			}
			// A null value for a struct type becomes a default instance, so a StructValue never
			// holds null from this path.
			object structValue = value ?? Activator.CreateInstance(type);
			return new StructValue(structValue);
		}

		if (type.IsArray)
		{
			Array array = operand == null ? (Array)value : (Array)operand.GetObjectValue();
			return new ArrayValue(array);
		}

		if (type.IsPointer)
		{
			if (operand != null)
			{
				// The address is boxed as a reflection Pointer tagged with the pointer type, the
				// form reflection invocation accepts. A null value gives address zero.
				return new PointerValue(Pointer.Box(operand.ToPointer(), type), type);
			}
			void* address = value == null ? null : Pointer.Unbox(value);
			return new PointerValue(Pointer.Box(address, type), type);
		}

		// Classes, interfaces, delegates and anything else not matched above are wrapped
		// unchanged.
		object objectValue = operand == null ? value : operand.GetObjectValue();
		return new ObjectValue(objectValue);
	}

	private string GetCachedString(int token)
	{
		// Strings, types, methods and fields share one cache keyed by metadata token. The token's
		// table byte keeps the kinds apart, so each cast below sees the kind it stored.
		// The lock is held across the module lookup, so each token is resolved and added only once
		// even when threads race.
		lock (constantCache)
		{
			object cached;
			if (constantCache.TryGetValue(token, out cached))
			{
				return (string)cached;
			}
			string text = module.ResolveString(token);
			constantCache.Add(token, text);
			return text;
		}
	}

	private Type GetCachedType(int token)
	{
		lock (constantCache)
		{
			object cached;
			if (constantCache.TryGetValue(token, out cached))
			{
				return (Type)cached;
			}
			Type type = module.ResolveType(token);
			constantCache.Add(token, type);
			return type;
		}
	}

	private MethodBase GetCachedMethod(int token)
	{
		lock (constantCache)
		{
			object cached;
			if (constantCache.TryGetValue(token, out cached))
			{
				return (MethodBase)cached;
			}
			// The result can be a ConstructorInfo as well as a MethodInfo, which is why
			// InvokeConstructor takes a MethodBase and casts it.
			MethodBase method = module.ResolveMethod(token);
			constantCache.Add(token, method);
			return method;
		}
	}

	private FieldInfo GetCachedField(int token)
	{
		lock (constantCache)
		{
			object cached;
			if (constantCache.TryGetValue(token, out cached))
			{
				return (FieldInfo)cached;
			}
			FieldInfo field = module.ResolveField(token);
			constantCache.Add(token, field);
			return field;
		}
	}

	private object[] PopArguments(ParameterInfo[] parameters, Dictionary<int, Operand> byRefArguments)
	{
		object[] arguments = new object[parameters.Length];
		// The last argument is on top of the stack, so slots fill from the end. For f(a, b, c), c
		// goes to index 2, then b, then a.
		for (int index = parameters.Length - 1; index >= 0; index--)
		{
			Operand argument = PopValue();
			if (argument.IsReference())
			{
				// Reference operands are remembered by parameter index so the caller can copy ref
				// or out results back after the call.
				byRefArguments[index] = argument;
			}
			arguments[index] = WrapValue(argument, parameters[index].ParameterType).GetObjectValue();
		}
		return arguments;
	}

	private Operand InvokeConstructor(MethodBase constructor)
	{
		Dictionary<int, Operand> byRefArguments = new Dictionary<int, Operand>();
		object[] arguments = PopArguments(constructor.GetParameters(), byRefArguments);

		// Invoke writes ref and out results into this same array, so the write-back loop must run
		// after it.
		object instance = ((ConstructorInfo)constructor).Invoke(arguments);

		foreach (KeyValuePair<int, Operand> pair in byRefArguments)
		{
			pair.Value.SetObjectValue(arguments[pair.Key]);
		}

		return WrapValue(instance, constructor.DeclaringType);
	}

	/// <summary>
	/// A boxed Nullable&lt;T&gt; is either null or a boxed T, so a null instance means no value.
	/// The method returns true when it has set result, and false when the caller must make the real
	/// call.
	/// </summary>
	private bool HandleNullableAccess(MethodBase method, object instance, ref object result, object[] arguments)
	{
		Type declaringType = method.DeclaringType;
		if (declaringType == null)
		{
			return false;
		}
		if (!declaringType.IsGenericType || declaringType.GetGenericTypeDefinition() != typeof(Nullable<>))
		{
			return false;
		}

		if (string.Equals(method.Name, "get_HasValue", StringComparison.Ordinal))
		{
			result = instance != null;
		}
		else if (string.Equals(method.Name, "get_Value", StringComparison.Ordinal))
		{
			if (instance == null)
			{
				// This matches Nullable<T>.Value, which throws when there is no value.
				throw new InvalidOperationException();
			}
			result = instance;
		}
		else if (method.Name.Equals("GetValueOrDefault", StringComparison.Ordinal))
		{
			// Without a value, GetValueOrDefault(d) gives d, and GetValueOrDefault() default(T).
			if (instance == null)
			{
				instance = arguments.Length == 1 ? arguments[0] : Activator.CreateInstance(Nullable.GetUnderlyingType(declaringType));
			}
			result = instance;
		}
		else
		{
			// Other members (ToString, Equals, ...) are the real call's to make.
			return false;
		}
		return true;
	}
}
