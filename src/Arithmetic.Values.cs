/*
 * Wraps single CLR values as operands for Arithmetic. Each wrapper holds one typed field, reports
 * a CLR type and type code, clones itself, gets or sets its value as an object, and converts to
 * other numeric widths. The small integer, char and bool wrappers widen to IntValue through
 * AsNumeric, and UInt64Value widens to Int64Value. Their narrowing To methods are unchecked casts
 * that keep the low bits, while DoubleValue.ConvertTo uses checked casts that throw
 * OverflowException. PointerValue keeps a boxed pointer and a numeric copy of its address side by
 * side, and HandleRef forwards every call to the operand it refers to.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;


public partial class Arithmetic
{
	private sealed partial class DoubleValue : ConvertibleValue
	{
		/// <summary>
		/// Unlike ConvertTo, these casts are unchecked, so an out-of-range double does not throw
		/// here. The fraction is cut toward zero, so 5.9 becomes 5.
		/// </summary>
		public override UIntPtr ToUIntPtr()
        {
            ulong value;
            // A size of 4 means a 32-bit process, where narrowing to uint first keeps the value
            // within 32 bits before the UIntPtr(ulong) constructor sees it.
            if (IntPtr.Size == 4)
            {
                value = (uint)this.doubleValue;
            }
            else
            {
                value = (ulong)this.doubleValue;
            }
            return new UIntPtr(value);
		}
		/// <summary>
		/// IntPtr and UIntPtr are tested before the switch because Type.GetTypeCode reports Object
		/// for them. Every cast below is checked and truncates toward zero, so 2.7 to Int32 gives
		/// 2, while 300.0 to Byte or NaN to any integer throws OverflowException. The unsigned flag
		/// matters only for SByte and Int16.
		/// </summary>
		public override object ConvertTo(Type type, bool unsigned)
        {
            if (type == typeof(IntPtr))
            {
                // In a 32-bit process the IntPtr(long) constructor also throws when the value
                // falls outside the int range.
                return new IntPtr(checked((long)this.doubleValue));
            }
            if (type == typeof(UIntPtr))
            {
                return new UIntPtr(checked((ulong)this.doubleValue));
            }
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.SByte:
                    {
                        // With unsigned set, the value passes through uint first and both casts are
                        // checked, so only 0 to 127 succeed. For example, -1.0 throws here, but
                        // returns -1 when unsigned is false.
                        return unsigned ? checked((sbyte)(uint)this.doubleValue) : checked((sbyte)this.doubleValue);
                    }
                // Byte ignores the unsigned flag. The checked cast already rejects anything below
                // 0 or above 255.
                case TypeCode.Byte:
                    {
                        return checked((byte)this.doubleValue);
                    }
                case TypeCode.Int16:
                    {
                        // The rule matches SByte: with unsigned set, only 0 to 32767 convert and
                        // negative values throw.
                        return unsigned ? checked((short)(uint)this.doubleValue) : checked((short)this.doubleValue);
                    }
                case TypeCode.UInt16:
                    {
                        return checked((ushort)this.doubleValue);
                    }
                case TypeCode.Int32:
                    {
                        return checked((int)this.doubleValue);
                    }
                case TypeCode.UInt32:
                    {
                        return checked((uint)this.doubleValue);
                    }
                case TypeCode.Int64:
                    {
                        return checked((long)this.doubleValue);
                    }
                case TypeCode.UInt64:
                    {
                        return checked((ulong)this.doubleValue);
                    }
                // Double needs no conversion, so the stored value comes back boxed as it is.
                case TypeCode.Double:
                    {
                        return this.doubleValue;
                    }
                default:
                    {
                        // Single, Decimal, Boolean, Char, String and any other type code end here
                        // with an ArgumentException.
                        throw new ArgumentException();
                    }
            }
		}
	}

	private sealed partial class StringValue : ConvertibleValue
	{
		public override Type GetClrType()
        {
            return typeof(string);
        }
		/// <summary>
		/// The type code is Object rather than String, the same code that ObjectValue reports.
		/// </summary>
		public override TypeCode GetTypeCode()
        {
            return TypeCode.Object;
        }
		public override Operand Clone()
        {
            return new StringValue(this.text);
        }
		public override object GetObjectValue()
        {
            return this.text;
        }
		public override void SetObjectValue(object value)
        {
            // Null stays null, and any other value is turned into text, so the integer 42 is
            // stored as "42".
            this.text = ((value == null) ? null : Convert.ToString(value));
        }
		public override bool ToBoolean()
        {
            // Only null counts as false, and any non-null text counts as true whatever its
            // content.
            return this.text != null;
        }
		public override string ToString()
        {
            // This returns the raw field, so the result is null when no text is held.
            return this.text;
        }
		private string text;
    }
	private sealed partial class Int16Value : Operand
	{
		public override Type GetClrType()
        {
            return typeof(short);
        }
		public override Operand Clone()
        {
            return new Int16Value(this.shortValue);
        }
		public override object GetObjectValue()
        {
            return this.shortValue;
        }
		public override void SetObjectValue(object value)
        {
            // Convert.ToInt16 is checked, so 40000 throws OverflowException, unlike the unchecked
            // To methods below.
            this.shortValue = Convert.ToInt16(value);
        }
		/// <summary>
		/// Arithmetic works on a 32-bit IntValue, and the widening keeps the sign, so -5 stays -5.
		/// </summary>
		public override ConvertibleValue AsNumeric()
        {
            return new IntValue(this.ToInt32());
        }
		/// <summary>
		/// The narrowing casts keep only the low bits, so 300 becomes 44 as an sbyte or byte.
		/// </summary>
		public override sbyte ToSByte()
        {
            return (sbyte)this.shortValue;
        }
		public override byte ToByte()
        {
            return (byte)this.shortValue;
        }
		public override short ToInt16()
        {
            return this.shortValue;
        }
		/// <summary>
		/// The reinterpretation keeps the bits, so -1 becomes 65535.
		/// </summary>
		public override ushort ToUInt16()
        {
            return (ushort)this.shortValue;
        }
		public override int ToInt32()
        {
            return (int)this.shortValue;
        }
		/// <summary>
		/// The sign is extended before reinterpretation, so -1 becomes 4294967295.
		/// </summary>
		public override uint ToUInt32()
        {
            return (uint)this.shortValue;
        }
		private short shortValue;
    }
	private sealed class UInt16Value : Operand
	{
		public override Type GetClrType()
        {
            return typeof(ushort);
        }
		public override Operand Clone()
        {
            return new UInt16Value(this.ushortValue);
        }
		public override object GetObjectValue()
        {
            return this.ushortValue;
        }
		public override void SetObjectValue(object value)
        {
            this.ushortValue = Convert.ToUInt16(value);
        }
		/// <summary>
		/// The value is zero-extended, so 65535 stays 65535 and does not turn negative.
		/// </summary>
		public override ConvertibleValue AsNumeric()
        {
            return new IntValue(this.ToInt32());
        }
		/// <summary>
		/// Only the low byte is kept, so 65535 gives -1 here and 255 from ToByte.
		/// </summary>
		public override sbyte ToSByte()
        {
            return (sbyte)this.ushortValue;
        }
		public override byte ToByte()
        {
            return (byte)this.ushortValue;
        }
		/// <summary>
		/// The bits are reinterpreted, so values above 32767 turn negative: 65535 becomes -1.
		/// </summary>
		public override short ToInt16()
        {
            return (short)this.ushortValue;
        }
		public override ushort ToUInt16()
        {
            return this.ushortValue;
        }
		public override int ToInt32()
        {
            return (int)this.ushortValue;
        }
		public override uint ToUInt32()
        {
            return (uint)this.ushortValue;
        }
		public UInt16Value(ushort value)
        {
            this.ushortValue = value;
        }
		private ushort ushortValue;
    }
	private sealed class BooleanValue : Operand
	{
		public override Type GetClrType()
        {
            return typeof(bool);
        }
		public override Operand Clone()
        {
            return new BooleanValue(this.boolValue);
        }
		public override object GetObjectValue()
        {
            return this.boolValue;
        }
		public override void SetObjectValue(object value)
        {
            // Convert.ToBoolean treats any nonzero number as true and parses "True" or "False"
            // text. Other strings throw FormatException.
            this.boolValue = Convert.ToBoolean(value);
        }
		public override ConvertibleValue AsNumeric()
        {
            return new IntValue(ToInt32());
        }
		/// <summary>
		/// True maps to 1 and false to 0, which is the value AsNumeric hands to arithmetic.
		/// </summary>
		public override int ToInt32()
        {
            return (!this.boolValue) ? 0 : 1;
        }
		public BooleanValue(bool value)
        {
            this.boolValue = value;
        }
		private bool boolValue;
    }
	private sealed partial class CharValue : Operand
	{
		public override Type GetClrType()
        {
            return typeof(char);
        }
		public override Operand Clone()
        {
            return new CharValue(this.charValue);
        }
		public override object GetObjectValue()
        {
            return this.charValue;
        }
		public override void SetObjectValue(object value)
        {
            // Convert.ToChar accepts a one-character string or an integer in the 0 to 65535 range,
            // and throws on anything else.
            this.charValue = Convert.ToChar(value);
        }
		/// <summary>
		/// Arithmetic sees the character's code, so 'A' becomes 65.
		/// </summary>
		public override ConvertibleValue AsNumeric()
        {
            return new IntValue(ToInt32());
        }
		/// <summary>
		/// Only the low 8 bits survive, so code 0x0141 becomes 0x41.
		/// </summary>
		public override sbyte ToSByte()
        {
            return (sbyte)this.charValue;
        }
		public override byte ToByte()
        {
            return (byte)this.charValue;
        }
		public override short ToInt16()
        {
            return (short)this.charValue;
        }
		/// <summary>
		/// char converts to ushort without loss, so no cast is needed here or in ToUInt32.
		/// </summary>
		public override ushort ToUInt16()
        {
            return this.charValue;
        }
		public override int ToInt32()
        {
            return (int)this.charValue;
        }
		public override uint ToUInt32()
        {
            return this.charValue;
        }
		private char charValue;
    }
	private sealed class ByteValue : Operand
	{
		public override Type GetClrType()
        {
            return typeof(byte);
        }
		public override Operand Clone()
        {
            return new ByteValue(this.byteValue);
        }
		public override object GetObjectValue()
        {
            return this.byteValue;
        }
		public override void SetObjectValue(object value)
        {
            // Convert.ToByte is checked, so 256 or -1 throws OverflowException.
            this.byteValue = Convert.ToByte(value);
        }
		public override ConvertibleValue AsNumeric()
        {
            return new IntValue(ToInt32());
        }
		/// <summary>
		/// Values above 127 wrap negative, so 200 becomes -56.
		/// </summary>
		public override sbyte ToSByte()
        {
            return (sbyte)this.byteValue;
        }
		public override byte ToByte()
        {
            return this.byteValue;
        }
		public override short ToInt16()
        {
            return (short)this.byteValue;
        }
		public override ushort ToUInt16()
        {
            return (ushort)this.byteValue;
        }
		public override int ToInt32()
        {
            return (int)this.byteValue;
        }
		public override uint ToUInt32()
        {
            return (uint)this.byteValue;
        }
		public ByteValue(byte value)
        {
            this.byteValue = value;
        }
		private byte byteValue;
    }
	private sealed partial class SByteValue : Operand
	{
		public override Type GetClrType()
        {
            return typeof(sbyte);
        }
		public override Operand Clone()
        {
            return new SByteValue(this.sbyteValue);
        }
		public override object GetObjectValue()
        {
            return this.sbyteValue;
        }
		public override void SetObjectValue(object value)
        {
            // Convert.ToSByte is checked and accepts only -128 to 127.
            this.sbyteValue = Convert.ToSByte(value);
        }
		public override ConvertibleValue AsNumeric()
        {
            return new IntValue(ToInt32());
        }
		public override sbyte ToSByte()
        {
            return this.sbyteValue;
        }
		/// <summary>
		/// The bits are reinterpreted, so -1 becomes 255.
		/// </summary>
		public override byte ToByte()
        {
            return (byte)this.sbyteValue;
        }
		public override short ToInt16()
        {
            return (short)this.sbyteValue;
        }
		/// <summary>
		/// The sign is extended before reinterpretation, so -1 becomes 65535 here and 4294967295
		/// from ToUInt32.
		/// </summary>
		public override ushort ToUInt16()
        {
            return (ushort)this.sbyteValue;
        }
		public override int ToInt32()
        {
            return (int)this.sbyteValue;
        }
		public override uint ToUInt32()
        {
            return (uint)this.sbyteValue;
        }
		private sbyte sbyteValue;
    }
	private sealed partial class UInt32Value : Operand
	{
		public override Type GetClrType()
        {
            return typeof(uint);
        }
		public override Operand Clone()
        {
            return new UInt32Value(this.uintValue);
        }
		public override object GetObjectValue()
        {
            return this.uintValue;
        }
		public override void SetObjectValue(object value)
        {
            // Convert.ToUInt32 is checked, so any negative input throws OverflowException.
            this.uintValue = Convert.ToUInt32(value);
        }
		/// <summary>
		/// The unchecked cast in ToInt32 turns values above int.MaxValue negative, so 4294967295
		/// becomes -1.
		/// </summary>
		public override ConvertibleValue AsNumeric()
        {
            return new IntValue(ToInt32());
        }
		/// <summary>
		/// Only the low 8 bits survive, so 257 becomes 1.
		/// </summary>
		public override sbyte ToSByte()
        {
            return (sbyte)this.uintValue;
        }
		public override byte ToByte()
        {
            return (byte)this.uintValue;
        }
		public override short ToInt16()
        {
            return (short)this.uintValue;
        }
		public override ushort ToUInt16()
        {
            return (ushort)this.uintValue;
        }
		public override int ToInt32()
        {
            return (int)this.uintValue;
        }
		public override uint ToUInt32()
        {
            return this.uintValue;
        }
		private uint uintValue;
    }
	private sealed class UInt64Value : Operand
	{
		public override Type GetClrType()
        {
            return typeof(ulong);
        }
		public override Operand Clone()
        {
            return new UInt64Value(this.ulongValue);
        }
		public override object GetObjectValue()
        {
            return this.ulongValue;
        }
		public override void SetObjectValue(object value)
        {
            this.ulongValue = Convert.ToUInt64(value);
        }
		/// <summary>
		/// Widening goes through the unchecked ToInt64, so values above long.MaxValue turn negative
		/// and 18446744073709551615 becomes -1.
		/// </summary>
		public override ConvertibleValue AsNumeric()
        {
            return new Int64Value(this.ToInt64());
        }
		public override sbyte ToSByte()
        {
            return (sbyte)this.ulongValue;
        }
		public override byte ToByte()
        {
            return (byte)this.ulongValue;
        }
		public override short ToInt16()
        {
            return (short)this.ulongValue;
        }
		public override ushort ToUInt16()
        {
            return (ushort)this.ulongValue;
        }
		/// <summary>
		/// Only the low 32 bits are kept, so 4294967296 becomes 0.
		/// </summary>
		public override int ToInt32()
        {
            return (int)this.ulongValue;
        }
		public override uint ToUInt32()
        {
            return (uint)this.ulongValue;
        }
		public override long ToInt64()
        {
            return (long)this.ulongValue;
        }
		public override ulong ToUInt64()
        {
            return this.ulongValue;
        }
		public UInt64Value(ulong value)
        {
            this.ulongValue = value;
        }
		private ulong ulongValue;
    }
	private sealed class ObjectValue : ConvertibleValue
	{
		/// <summary>
		/// The reported type is object whatever runtime type the field holds.
		/// </summary>
		public override Type GetClrType()
        {
            return typeof(object);
        }
		public override TypeCode GetTypeCode()
        {
            return TypeCode.Object;
        }
		/// <summary>
		/// The clone shares the same reference, so changes made through a mutable object show
		/// through both operands.
		/// </summary>
		public override Operand Clone()
        {
            return new ObjectValue(this.objectValue);
        }
		public override object GetObjectValue()
        {
            return this.objectValue;
        }
		public override void SetObjectValue(object value)
        {
            this.objectValue = value;
        }
		/// <summary>
		/// Only null counts as false, and any non-null object counts as true.
		/// </summary>
		public override bool ToBoolean()
        {
            return this.objectValue != null;
        }
		public ObjectValue(object value)
        {
            this.objectValue = value;
        }
		private object objectValue;
    }
	private sealed partial class PointerValue : ConvertibleValue
	{

        /// <summary>
        /// Pointer.Unbox reads the address out of a boxed Pointer, and a null value maps to address
        /// zero. A 32-bit process gets an IntValue and a 64-bit process an Int64Value, so the
        /// numeric copy always has pointer width. A non-null value that is not a boxed Pointer
        /// makes Pointer.Unbox throw.
        /// </summary>
        private static unsafe Operand WrapPointer(object value)
        {
            IntPtr pointer = (value == null) ? IntPtr.Zero : new IntPtr(Pointer.Unbox(value));
            if (IntPtr.Size == 4)
            {
                return new IntValue(pointer.ToInt32());
            }
            return new Int64Value(pointer.ToInt64());
        }
        /// <summary>
        /// This returns the pointer type saved with the value, such as int*, not a fixed type.
        /// </summary>
        public override Type GetClrType()
        {
            return this.storedType;
        }
		/// <summary>
		/// The code is unsigned and sized to the process, while the numeric copy built by
		/// WrapPointer is signed.
		/// </summary>
		public override TypeCode GetTypeCode()
        {
            if (IntPtr.Size == 4)
            {
                return TypeCode.UInt32;
            }
            return TypeCode.UInt64;
        }
		/// <summary>
		/// The clone receives the same boxed pointer and type, so both operands point at the same
		/// address.
		/// </summary>
		public override Operand Clone()
        {
            return new PointerValue(this.stored, this.storedType);
        }
		public override object GetObjectValue()
        {
            return this.stored;
        }
		/// <summary>
		/// stored and wrapped must change together. The numeric conversions and ConvertTo read
		/// wrapped, while ToBoolean and ToPointer read stored.
		/// </summary>
		public unsafe override void SetObjectValue(object value)
        {
            this.stored = value;
            this.wrapped = WrapPointer(value);
        }
		/// <summary>
		/// This tests the boxed object, not the address. A boxed pointer at address zero still
		/// gives true here, while ToInt32 gives 0.
		/// </summary>
		public override bool ToBoolean()
        {
            return this.stored != null;
        }
		public override sbyte ToSByte()
        {
            return this.wrapped.ToSByte();
        }
		public override short ToInt16()
        {
            return this.wrapped.ToInt16();
        }
		public override int ToInt32()
        {
            return this.wrapped.ToInt32();
        }
		public override long ToInt64()
        {
            return this.wrapped.ToInt64();
        }
		public override byte ToByte()
        {
            return this.wrapped.ToByte();
        }
		public override ushort ToUInt16()
        {
            return this.wrapped.ToUInt16();
        }
		public override uint ToUInt32()
        {
            return this.wrapped.ToUInt32();
        }
		public override ulong ToUInt64()
        {
            return this.wrapped.ToUInt64();
        }
		public override float ToSingle()
        {
            return this.wrapped.ToSingle();
        }
		public override double ToDouble()
        {
            return this.wrapped.ToDouble();
        }
		public override IntPtr ToIntPtr()
        {
            return this.wrapped.ToIntPtr();
        }
		public override UIntPtr ToUIntPtr()
        {
            return this.wrapped.ToUIntPtr();
        }
		/// <summary>
		/// The raw pointer comes from the boxed value and not from the numeric copy.
		/// </summary>
		public unsafe override void* ToPointer()
        {
            return Pointer.Unbox(this.stored);
        }
		/// <summary>
		/// The unsigned flag is passed through to the numeric copy unchanged.
		/// </summary>
		public override object ConvertTo(Type type, bool unsigned)
        {
            return this.wrapped.ConvertTo(type, unsigned);
        }
		/// <summary>
		/// The boxed Pointer, or null, that GetObjectValue returns.
		/// </summary>
		private object stored;
		/// <summary>
		/// The pointer type that GetClrType reports.
		/// </summary>
		private Type storedType;
		/// <summary>
		/// The address as an IntValue or Int64Value, which all numeric conversions read.
		/// </summary>
		private Operand wrapped;
    }
	private sealed partial class StructValue : ConvertibleValue
	{
		/// <summary>
		/// The reported type is ValueType, not the actual struct type held in the box.
		/// </summary>
		public override Type GetClrType()
        {
            return typeof(ValueType);
        }
		/// <summary>
		/// A copy of a struct is a new box, so a change to the copy leaves the original as it is.
		/// </summary>
		public override Operand Clone()
        {
            return new StructValue(RuntimeHelpers.GetObjectValue(this.boxedValue));
        }
		public override object GetObjectValue()
        {
            return this.boxedValue;
        }
		public override void SetObjectValue(object value)
        {
            // Null is accepted, but a reference type such as a string throws ArgumentException
            // before the field changes.
            if (value != null && !(value is ValueType))
            {
                throw new ArgumentException();
            }
            this.boxedValue = value;
        }

		private object boxedValue;
    }

	private sealed partial class ArrayValue : ConvertibleValue
	{
		public override Type GetClrType()
        {
            return typeof(Array);
        }
		/// <summary>
		/// The clone shares the same array, so writing an element through either operand is seen by
		/// both.
		/// </summary>
		public override Operand Clone()
        {
            return new ArrayValue(this.array);
        }
		public override object GetObjectValue()
        {
            return this.array;
        }
		public override void SetObjectValue(object value)
        {
            // Null passes the cast, but any non-array object throws InvalidCastException.
            this.array = (Array)value;
        }
		public override bool ToBoolean()
        {
            return this.array != null;
        }

		private Array array;
    }

	/// <summary>
	/// Every subclass reports itself as a reference through IsReference.
	/// </summary>
	private abstract class ReferenceBase : ConvertibleValue
	{
		public override bool IsReference()
        {
            return true;
        }
    }
	private sealed partial class HandleRef : ReferenceBase
	{
		/// <summary>
		/// Type, value reads and value writes all go to the inner operand, so the reference has no
		/// value of its own.
		/// </summary>
		public override Type GetClrType()
        {
            return this.inner.GetClrType();
        }
		/// <summary>
		/// The clone wraps the same inner operand, so a write through the clone reaches the same
		/// target.
		/// </summary>
		public override Operand Clone()
        {
            return new HandleRef(this.inner);
        }
		public override object GetObjectValue()
        {
            return this.inner.GetObjectValue();
        }
		public override void SetObjectValue(object value)
        {
            this.inner.SetObjectValue(value);
        }

		/// <summary>
		/// The operand that all calls are forwarded to.
		/// </summary>
		private Operand inner;
    }
}
