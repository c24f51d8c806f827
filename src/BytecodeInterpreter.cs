/*
 * Nested helpers for a bytecode interpreter. ReadSignature decodes a signature byte array into a
 * convention code, an optional count and a list of types. PinnedHandles pins objects and frees all
 * their handles together. StackItem is the base of the evaluation-stack values: its numeric
 * conversions default to Convert over GetValue, and its type-specific members throw until a
 * subclass overrides them. Int32Value and Int64Value hold primitives and override those
 * conversions with raw casts. The static arithmetic helpers on Int32Value read both operands
 * through ToInt32 or ToUInt32, so any StackItem can be an operand, and each returns a new
 * Int32Value.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

public partial class BytecodeInterpreter
{
    private sealed partial class ResolvedType
    {
        /// <summary>
        /// Reads the first byte as the convention code and uses its low four bits to choose the
        /// layout of the rest. It fills conventionCode, argumentCount, resolvedType and
        /// parameterTypes from what ByteReader returns.
        /// </summary>
        public void ReadSignature(byte[] signature, Module module)
        {
            ByteReader reader = new ByteReader(signature);
            conventionCode = (ConventionCode)reader.ReadByte();
            // Bit 0x10 means an extra count comes before the body. For example, 0x30 has this bit
            // set, so the count is read first, and its low nibble is 0.
            if (((uint)conventionCode & 0x10u) != 0)
            {
                argumentCount = reader.ReadUInt();
            }
            switch ((uint)conventionCode & 0x0Fu)
            {
                // These codes share one layout: a count, one type stored in resolvedType, then
                // that many types stored in parameterTypes.
                case 0u:
                case 1u:
                case 2u:
                case 3u:
                case 4u:
                case 5u:
                case 8u:
                case 9u:
                case 11u:
                    {
                        uint count = reader.ReadUInt();
                        resolvedType = reader.ReadType(module);
                        parameterTypes = new Type[count];
                        for (int i = 0; i < count; i++)
                        {
                            parameterTypes[i] = reader.ReadType(module);
                        }
                        return;
                    }
                // Code 6 carries a single type, so parameterTypes is not assigned here and keeps
                // whatever it held before.
                case 6u:
                    resolvedType = reader.ReadType(module);
                    return;
                // Codes 7 and 10 carry only a counted type list, so resolvedType is left as it
                // was.
                case 7u:
                case 10u:
                    {
                        uint count = reader.ReadUInt();
                        parameterTypes = new Type[count];
                        for (int i = 0; i < count; i++)
                        {
                            parameterTypes[i] = reader.ReadType(module);
                        }
                        return;
                    }
                // Low nibbles 12 to 15 end here. conventionCode, and argumentCount if it was read,
                // stay assigned even though the method throws.
                default:
                    throw new COMException(null, unchecked((int)0x80131239));
            }
        }

        public Type ResolvedType2
        {
            get
            {
                return resolvedType;
            }
        }

        /// <summary>
        /// Returns the stored array itself rather than a copy, so a caller that writes into it
        /// changes this object's state.
        /// </summary>
        public Type[] GetTypeArguments()
        {
            return parameterTypes;
        }
    }

    /// <summary>
    /// Groups pinned GC handles so that one Dispose releases them all; pointers from PinObject are
    /// only usable until then.
    /// </summary>
    private sealed class PinnedHandles : IDisposable
    {
        private List<GCHandle> handles = new List<GCHandle>();

        public void Dispose()
        {
            // Each handle is freed and the list is then cleared, so a second Dispose finds nothing
            // and frees nothing twice.
            foreach (GCHandle handle in handles)
            {
                handle.Free();
            }
            handles.Clear();
        }

        public nint PinObject(object value)
        {
            // A pinned handle throws ArgumentException for objects that hold references or other
            // non-blittable data.
            GCHandle gCHandle = GCHandle.Alloc(value, GCHandleType.Pinned);
            handles.Add(gCHandle);
            // Pinning the same object twice adds two handles, and both are released by Dispose.
            return gCHandle.AddrOfPinnedObject();
        }
    }

    private abstract partial class StackItem
    {
        /// <summary>
        /// Subclasses supply storage through GetValue and SetValue, and Clone must return an
        /// independent item.
        /// </summary>
        public abstract void SetValue(object value);
        public abstract object GetValue();
        public abstract StackItem Clone();

        /// <summary>
        /// Type-specific members throw InvalidOperationException unless overridden, so asking the
        /// wrong kind of item fails at once.
        /// </summary>
        public virtual Type ToType()
        {
            throw new InvalidOperationException();
        }

        public virtual unsafe void* ToPointer()
        {
            throw new InvalidOperationException();
        }

        public virtual object ChangeType(Type type, bool flag)
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// The default conversions go through Convert on the boxed value. These round and
        /// range-check, so 3.7 gives 4 and out-of-range values throw OverflowException, unlike the
        /// raw casts in Int32Value.
        /// </summary>
        public virtual float ToSingle()
        {
            return Convert.ToSingle(GetValue());
        }

        public virtual ulong ToUInt64()
        {
            return Convert.ToUInt64(GetValue());
        }

        public virtual char ToChar()
        {
            return Convert.ToChar(GetValue());
        }

        public virtual TypeCode GetTypeCode()
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// By default the same instance comes back; only overriding types produce a distinct
        /// unsigned item.
        /// </summary>
        public virtual StackItem ToUnsigned()
        {
            return this;
        }

        protected StackItem()
        {
        }

        public virtual short ToInt16()
        {
            return Convert.ToInt16(GetValue());
        }

        public virtual long ToInt64()
        {
            return Convert.ToInt64(GetValue());
        }

        public virtual bool ToBoolean()
        {
            bool result = Convert.ToBoolean(GetValue());
            return result;
        }

        public virtual byte ToByte()
        {
            return Convert.ToByte(GetValue());
        }

        public virtual double ToDouble()
        {
            return Convert.ToDouble(GetValue());
        }

        public virtual int ToInt32()
        {
            return Convert.ToInt32(GetValue());
        }

        /// <summary>
        /// The write targets the object GetValue returns. If that is a fresh box of a struct, the
        /// change lands in the box and is not seen afterwards.
        /// </summary>
        public virtual void SetFieldValue(FieldInfo fieldInfo, object value)
        {
            fieldInfo.SetValue(GetValue(), value);
        }

        public override string ToString()
        {
            // A null value yields null instead of an empty string.
            object obj = GetValue();
            if (obj == null)
            {
                return null;
            }
            return Convert.ToString(obj);
        }

        public virtual bool IsEmpty()
        {
            return false;
        }

        public virtual uint ToUInt32()
        {
            return Convert.ToUInt32(GetValue());
        }

        public virtual sbyte ToSByte()
        {
            return Convert.ToSByte(GetValue());
        }

        public virtual ushort ToUInt16()
        {
            return Convert.ToUInt16(GetValue());
        }

        /// <summary>
        /// Only AccessorBase and its subclasses return an item here; every other item throws.
        /// </summary>
        public virtual AccessorBase ToNonNumeric()
        {
            throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Reports TypeCode.Empty unless a subclass overrides it, as Int32Value does, and returns
    /// itself from ToNonNumeric.
    /// </summary>
    private abstract class AccessorBase : StackItem
    {
        public override TypeCode GetTypeCode()
        {
            return TypeCode.Empty;
        }

        protected AccessorBase()
        {
        }

        public override AccessorBase ToNonNumeric()
        {
            return this;
        }
    }

    private sealed class Int32Value : AccessorBase
    {
        /// <summary>
        /// Arithmetic never mutates this field and always creates new items; only SetValue changes
        /// it in place.
        /// </summary>
        private int intValue;

        /// <summary>
        /// Produces an Int32Value of 64 for equal, 16 for less and 2 for greater. For example, -1
        /// against 1 gives 2 when unsigned (4294967295 &gt; 1) but 16 when signed.
        /// </summary>
        public static StackItem Compare(StackItem value, StackItem other, bool isUnsigned)
        {
            int result;
            if (isUnsigned)
            {
                uint valueUInt = value.ToUInt32();
                uint otherUInt = other.ToUInt32();
                if (valueUInt == otherUInt)
                {
                    result = 64;
                }
                else if (valueUInt < otherUInt)
                {
                    result = 16;
                }
                else
                {
                    result = 2;
                }
            }
            else
            {
                int valueInt = value.ToInt32();
                int otherInt = other.ToInt32();
                if (valueInt == otherInt)
                {
                    result = 64;
                }
                else if (valueInt < otherInt)
                {
                    result = 16;
                }
                else
                {
                    result = 2;
                }
            }
            return new Int32Value(result);
        }

        /// <summary>
        /// Zero-extends: -1 becomes 4294967295, where the base Convert path would throw.
        /// </summary>
        public override ulong ToUInt64()
        {
            return (uint)intValue;
        }

        public static StackItem ShiftLeft(StackItem value, StackItem other)
        {
            int number = value.ToInt32();
            int shift = other.ToInt32();
            // Only the low five bits of the count are used, so a shift of 33 acts as 1 and 1 << 33
            // gives 2.
            return new Int32Value(number << (shift & 31));
        }

        public static StackItem And(StackItem value, StackItem other)
        {
            int number = value.ToInt32();
            int otherNumber = other.ToInt32();
            return new Int32Value(number & otherNumber);
        }

        public override TypeCode GetTypeCode()
        {
            return TypeCode.Int32;
        }

        /// <summary>
        /// This and the other narrowing overrides truncate bits: 300 becomes 44 as sbyte or byte.
        /// </summary>
        public override sbyte ToSByte()
        {
            return (sbyte)intValue;
        }

        public static StackItem Negate(StackItem value)
        {
            int number = value.ToInt32();
            return new Int32Value(-number);
        }

        public override ushort ToUInt16()
        {
            return (ushort)intValue;
        }

        /// <summary>
        /// A zero divisor throws DivideByZeroException. Unsigned mode reinterprets the bits first,
        /// so -1 % 10 is computed as 4294967295 % 10 = 5.
        /// </summary>
        public static StackItem Remainder(StackItem value, StackItem other, bool isUnsigned)
        {
            if (isUnsigned)
            {
                uint valueUInt = value.ToUInt32();
                uint otherUInt = other.ToUInt32();
                return new Int32Value((int)(valueUInt % otherUInt));
            }
            int valueInt = value.ToInt32();
            int otherInt = other.ToInt32();
            return new Int32Value(valueInt % otherInt);
        }

        public override uint ToUInt32()
        {
            return (uint)intValue;
        }

        /// <summary>
        /// A zero divisor throws DivideByZeroException, and signed int.MinValue / -1 throws
        /// OverflowException. Unsigned -2 / 2 is 4294967294 / 2 = 2147483647.
        /// </summary>
        public static StackItem Divide(StackItem value, StackItem other, bool isUnsigned)
        {
            int result;
            if (isUnsigned)
            {
                uint valueUInt = value.ToUInt32();
                uint otherUInt = other.ToUInt32();
                result = (int)(valueUInt / otherUInt);
            }
            else
            {
                int valueInt = value.ToInt32();
                int otherInt = other.ToInt32();
                result = valueInt / otherInt;
            }
            return new Int32Value(result);
        }

        public override char ToChar()
        {
            return (char)intValue;
        }

        public static StackItem Or(StackItem value, StackItem other)
        {
            int number = value.ToInt32();
            int otherNumber = other.ToInt32();
            return new Int32Value(number | otherNumber);
        }

        public override int ToInt32()
        {
            return intValue;
        }

        public override float ToSingle()
        {
            return intValue;
        }

        /// <summary>
        /// With checkOverflow set, the product is computed in a checked context and an overflow
        /// throws OverflowException. Otherwise the low 32 bits are kept, and in unsigned mode they
        /// are stored back as an int.
        /// </summary>
        public static StackItem Multiply(StackItem value, StackItem other, bool checkOverflow, bool isUnsigned)
        {
            int result;
            if (isUnsigned)
            {
                uint valueUInt = value.ToUInt32();
                uint otherUInt = other.ToUInt32();
                uint product;
                if (!checkOverflow)
                {
                    product = valueUInt * otherUInt;
                }
                else
                {
                    product = checked(valueUInt * otherUInt);
                }
                result = (int)product;
            }
            else
            {
                int valueInt = value.ToInt32();
                int otherInt = other.ToInt32();
                if (!checkOverflow)
                {
                    result = valueInt * otherInt;
                }
                else
                {
                    result = checked(valueInt * otherInt);
                }
            }
            return new Int32Value(result);
        }

        /// <summary>
        /// Uses Convert, so null gives 0, 3.7 gives 4 and values beyond the int range throw
        /// OverflowException.
        /// </summary>
        public override void SetValue(object value)
        {
            intValue = Convert.ToInt32(value);
        }

        /// <summary>
        /// Unsigned mode shifts in zeros: -8 gives 2147483644, while the signed path keeps the sign
        /// and gives -4.
        /// </summary>
        public static StackItem ShiftRight(StackItem value, StackItem other, bool isUnsigned)
        {
            if (isUnsigned)
            {
                uint number = value.ToUInt32();
                int shift = other.ToInt32();
                return new Int32Value((int)(number >> (shift & 31)));
            }
            int signedNumber = value.ToInt32();
            int signedShift = other.ToInt32();
            return new Int32Value(signedNumber >> (signedShift & 31));
        }

        public override byte ToByte()
        {
            return (byte)intValue;
        }

        /// <summary>
        /// Cloning copies the value, so a later SetValue on either item leaves the other unchanged.
        /// </summary>
        public override StackItem Clone()
        {
            return new Int32Value(intValue);
        }

        /// <summary>
        /// Sign-extends the value, whereas ToUIntPtr reinterprets it as unsigned before widening.
        /// </summary>
        public override nint ToIntPtr()
        {
            return new IntPtr(intValue);
        }

        /// <summary>
        /// In unsigned checked mode, 1 - 2 throws because the result would be below zero.
        /// Unchecked, it wraps to 4294967295 and is stored as -1.
        /// </summary>
        public static StackItem Subtract(StackItem value, StackItem other, bool checkOverflow, bool isUnsigned)
        {
            int result;
            if (isUnsigned)
            {
                uint valueUInt = value.ToUInt32();
                uint otherUInt = other.ToUInt32();
                uint difference;
                if (!checkOverflow)
                {
                    difference = valueUInt - otherUInt;
                }
                else
                {
                    difference = checked(valueUInt - otherUInt);
                }
                result = (int)difference;
            }
            else
            {
                int valueInt = value.ToInt32();
                int otherInt = other.ToInt32();
                if (!checkOverflow)
                {
                    result = valueInt - otherInt;
                }
                else
                {
                    result = checked(valueInt - otherInt);
                }
            }
            return new Int32Value(result);
        }

        public override double ToDouble()
        {
            return intValue;
        }

        public static StackItem Not(StackItem value)
        {
            return new Int32Value(~value.ToInt32());
        }

        public override long ToInt64()
        {
            return intValue;
        }

        public override short ToInt16()
        {
            return (short)intValue;
        }

        /// <summary>
        /// Checked mode throws for unsigned 4294967295 + 1 and for signed int.MaxValue + 1.
        /// Unchecked, both wrap.
        /// </summary>
        public static StackItem Add(StackItem value, StackItem other, bool checkOverflow, bool isUnsigned)
        {
            int result;
            if (isUnsigned)
            {
                uint valueUInt = value.ToUInt32();
                uint otherUInt = other.ToUInt32();
                uint sum;
                if (!checkOverflow)
                {
                    sum = valueUInt + otherUInt;
                }
                else
                {
                    sum = checked(valueUInt + otherUInt);
                }
                result = (int)sum;
            }
            else
            {
                int valueInt = value.ToInt32();
                int otherInt = other.ToInt32();
                if (!checkOverflow)
                {
                    result = valueInt + otherInt;
                }
                else
                {
                    result = checked(valueInt + otherInt);
                }
            }
            return new Int32Value(result);
        }

        public static StackItem Xor(StackItem value, StackItem other)
        {
            int number = value.ToInt32();
            int otherNumber = other.ToInt32();
            return new Int32Value(number ^ otherNumber);
        }

        /// <summary>
        /// Each call returns a new boxed copy, so changing the returned object does not change
        /// intValue.
        /// </summary>
        public override object GetValue()
        {
            return intValue;
        }

        public override bool ToBoolean()
        {
            return intValue != 0;
        }

        /// <summary>
        /// Reinterprets the bits instead of converting: -1 becomes a UInt32Value of 4294967295.
        /// </summary>
        public override StackItem ToUnsigned()
        {
            return new UInt32Value((uint)intValue);
        }

        public override nuint ToUIntPtr()
        {
            return new UIntPtr((uint)intValue);
        }

        public Int32Value(int value)
        {
            intValue = value;
        }
    }

    private sealed partial class Int64Value : AccessorBase
    {
        private long longValue;

        public override TypeCode GetTypeCode()
        {
            return TypeCode.Int64;
        }

        /// <summary>
        /// Reinterprets the bits: -1 becomes 18446744073709551615.
        /// </summary>
        public override StackItem ToUnsigned()
        {
            return new UInt64Value((ulong)longValue);
        }

        /// <summary>
        /// Like the Int32Value version, this goes through Convert: null gives 0, fractions round
        /// and values out of range throw.
        /// </summary>
        public override void SetValue(object value)
        {
            longValue = Convert.ToInt64(value);
        }
    }
}
