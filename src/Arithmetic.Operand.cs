/*
 * Defines the values the Arithmetic interpreter works on. An abstract Operand gives a boxed get
 * and set, a copy, and typed conversions, and its subclasses hold numbers, strings, structs and
 * arrays or name a place to read and write. Store writes a plain argument or local in place
 * through SetObjectValue. ldarg and ldloc push a Clone, so a later write to the slot does not
 * reach the pushed value. Reference kinds such as HandleRef, ArrayElement and PointerAccessor name
 * a place rather than hold a value. The base class throws for what a subclass does not support,
 * and its To* members fall back to Convert on the boxed value.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

public partial class Arithmetic
{
    /// <summary>
    /// A value of the interpreter: an argument, a local, or an item of the evaluation stack. The
    /// base members throw or fall back to Convert, so each value class overrides only what it
    /// supports.
    /// </summary>
    private abstract class Operand
    {
        /// <summary>
        /// Each operand gives its value boxed and takes a new one in place. Clone gives a separate
        /// copy, which ldarg, ldloc and dup push so that later writes to the slot leave the stack
        /// item alone.
        /// </summary>
        public abstract object GetObjectValue();
        public abstract void SetObjectValue(object value);
        public abstract Operand Clone();

        /// <summary>
        /// Only classes that override this know their CLR type. StoreAt asks a reference for it to
        /// shape the stored value.
        /// </summary>
        public virtual Type GetClrType()
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Owner, Holds and IsNaN call this on operands they pop, so a class that keeps the base
        /// version makes those calls throw InvalidOperationException.
        /// </summary>
        public virtual TypeCode GetTypeCode()
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// The form this value takes on the evaluation stack. Values that sit on the stack as they
        /// are derive from ConvertibleValue, which returns itself.
        /// </summary>
        public virtual Operand AsNumeric()
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Returns the same object, not a copy. IntValue overrides it so that conv.r.un reads its
        /// bits as unsigned.
        /// </summary>
        public virtual Operand ToUnsigned()
        {
            return this;
        }

        /// <summary>
        /// Target and Call test this to tell a place to read or write through from a plain value.
        /// Target then takes a plain value as a pointer.
        /// </summary>
        public virtual bool IsReference()
        {
            return false;
        }

        public virtual object ConvertTo(Type type, bool unsigned)
        {
            throw new InvalidOperationException();
        }

        public virtual unsafe void* ToPointer()
        {
            throw new InvalidOperationException();
        }

        public virtual IntPtr ToIntPtr()
        {
            throw new InvalidOperationException();
        }

        public virtual UIntPtr ToUIntPtr()
        {
            throw new InvalidOperationException();
        }

        public virtual bool ToBoolean()
        {
            // The fallback converts the boxed value, so a null object gives false and a string
            // must parse as a boolean.
            return Convert.ToBoolean(GetObjectValue());
        }

        public virtual char ToChar()
        {
            return Convert.ToChar(GetObjectValue());
        }

        public virtual sbyte ToSByte()
        {
            return Convert.ToSByte(GetObjectValue());
        }

        public virtual byte ToByte()
        {
            return Convert.ToByte(GetObjectValue());
        }

        public virtual short ToInt16()
        {
            return Convert.ToInt16(GetObjectValue());
        }

        public virtual ushort ToUInt16()
        {
            return Convert.ToUInt16(GetObjectValue());
        }

        public virtual int ToInt32()
        {
            return Convert.ToInt32(GetObjectValue());
        }

        public virtual uint ToUInt32()
        {
            return Convert.ToUInt32(GetObjectValue());
        }

        public virtual long ToInt64()
        {
            return Convert.ToInt64(GetObjectValue());
        }

        public virtual ulong ToUInt64()
        {
            return Convert.ToUInt64(GetObjectValue());
        }

        public virtual float ToSingle()
        {
            return Convert.ToSingle(GetObjectValue());
        }

        public virtual double ToDouble()
        {
            return Convert.ToDouble(GetObjectValue());
        }

        public override string ToString()
        {
            object value = GetObjectValue();
            return value == null ? null : Convert.ToString(value);
        }
    }

    /// <summary>
    /// A value that sits on the evaluation stack as it is.
    /// </summary>
    private abstract class ConvertibleValue : Operand
    {
        public override TypeCode GetTypeCode()
        {
            // Empty makes Owner use the value as it is instead of reading a pointer from it.
            // Numeric classes override this.
            return TypeCode.Empty;
        }

        public override Operand AsNumeric()
        {
            return this;
        }
    }

    private sealed partial class IntValue : ConvertibleValue
    {
        /// <summary>
        /// This field is mutable, so SetObjectValue changes this very object, which a slot and the
        /// references to it share.
        /// </summary>
        private int intValue;

        public IntValue(int value)
        {
            this.intValue = value;
        }

        public override Type GetClrType()
        {
            return typeof(int);
        }

        public override TypeCode GetTypeCode()
        {
            return TypeCode.Int32;
        }

        public override Operand Clone()
        {
            return new IntValue(this.intValue);
        }

        public override object GetObjectValue()
        {
            return this.intValue;
        }

        public override void SetObjectValue(object value)
        {
            // Convert checks the range: a long above int.MaxValue throws OverflowException, and a
            // double is rounded, so 2.5 becomes 2.
            this.intValue = Convert.ToInt32(value);
        }

        /// <summary>
        /// Reinterprets the bits, so -1 becomes 4294967295.
        /// </summary>
        public override Operand ToUnsigned()
        {
            return new UInt32Value((uint)this.intValue);
        }

        public override bool ToBoolean()
        {
            return this.intValue != 0;
        }

        /// <summary>
        /// These narrowing casts keep only the low bits, so 300 gives 44 as a byte and -1 gives
        /// 65535 as a ushort.
        /// </summary>
        public override char ToChar()
        {
            return (char)this.intValue;
        }

        public override sbyte ToSByte()
        {
            return (sbyte)this.intValue;
        }

        public override byte ToByte()
        {
            return (byte)this.intValue;
        }

        public override short ToInt16()
        {
            return (short)this.intValue;
        }

        public override ushort ToUInt16()
        {
            return (ushort)this.intValue;
        }

        public override int ToInt32()
        {
            return this.intValue;
        }

        public override uint ToUInt32()
        {
            return (uint)this.intValue;
        }

        public override long ToInt64()
        {
            return this.intValue;
        }

        /// <summary>
        /// This zero-extends through uint, unlike ToInt64, so -1 gives 4294967295, not
        /// 18446744073709551615.
        /// </summary>
        public override ulong ToUInt64()
        {
            return (uint)this.intValue;
        }

        /// <summary>
        /// A float keeps 24 bits of precision, so 16777217 becomes 16777216.
        /// </summary>
        public override float ToSingle()
        {
            return this.intValue;
        }

        public override double ToDouble()
        {
            return this.intValue;
        }

        public override IntPtr ToIntPtr()
        {
            return new IntPtr(this.intValue);
        }

        public override UIntPtr ToUIntPtr()
        {
            return new UIntPtr((uint)this.intValue);
        }
    }

    private sealed partial class Int64Value
    {
        public Int64Value(long value)
        {
            this.longValue = value;
        }
    }

    private sealed partial class FloatValue
    {
        public FloatValue(float value)
        {
            this.floatValue = value;
        }
    }

    private sealed partial class StringValue
    {
        public StringValue(string value)
        {
            this.text = value;
        }
    }

    private sealed partial class Int16Value
    {
        public Int16Value(short value)
        {
            this.shortValue = value;
        }
    }

    private sealed partial class CharValue
    {
        public CharValue(char value)
        {
            this.charValue = value;
        }
    }

    private sealed partial class SByteValue
    {
        public SByteValue(sbyte value)
        {
            this.sbyteValue = value;
        }
    }

    private sealed partial class UInt32Value
    {
        public UInt32Value(uint value)
        {
            this.uintValue = value;
        }
    }

    private sealed partial class StructValue
    {
        public StructValue(object value)
        {
            this.boxedValue = value;
        }
    }

    private sealed partial class ArrayValue
    {
        public ArrayValue(Array value)
        {
            this.array = value;
        }
    }

    private sealed partial class PointerValue
    {
        public PointerValue(object value, Type type)
        {
            // storedType is set before SetObjectValue runs, and the value goes in through that
            // method rather than a direct field write.
            this.storedType = type;
            SetObjectValue(value);
        }
    }

    private sealed partial class HandleRef
    {
        public HandleRef(Operand inner)
        {
            // Keeps the operand itself, not a clone. ldarga and ldloca pass the slot's own object,
            // which Store then writes in place.
            this.inner = inner;
        }
    }

    private sealed partial class BinaryItem
    {
        public BinaryItem(Operand first, Operand second)
        {
            this.first = first;
            this.second = second;
        }
    }

    private sealed partial class ArrayElement
    {
        public ArrayElement(Array array, int index)
        {
            // Holds the array and index rather than the element, so ldelema yields a place in the
            // array.
            this.array = array;
            this.index = index;
        }
    }

    private sealed partial class IntPtrAccessor
    {
        public IntPtrAccessor(IntPtr value)
        {
            SetObjectValue(value);
        }
    }

    private sealed partial class NativeUIntValue
    {
        public NativeUIntValue(UIntPtr value)
        {
            SetObjectValue(value);
        }
    }

    private sealed partial class EnumAccessor
    {
        public EnumAccessor(Enum value)
        {
            SetObjectValue(value);
        }
    }

    private sealed partial class PointerAccessor
    {
        public PointerAccessor(IntPtr handle, Type type)
        {
            // handle is the raw address that Target takes from a popped pointer, and type tells
            // how to read and write what lies there.
            this.handle = handle;
            this.type = type;
        }

        /// <summary>
        /// Copies the value into the unmanaged memory at handle, as GetObjectValue copies it out.
        /// </summary>
        public override void SetObjectValue(object value)
        {
            // With fDeleteOld false, whatever the memory held before is overwritten without first
            // being freed.
            Marshal.StructureToPtr(value, handle, false);
        }
    }
}
