/*
 * Defines the int, long, float and double operand wrappers nested in Arithmetic. Each stores its
 * number in one private field and exposes it through ConvertibleValue overrides. The To* methods
 * use plain casts without a checked block, so they follow the project's overflow setting.
 * ConvertTo instead picks a target by Type and mostly uses checked casts that throw
 * OverflowException when the value does not fit; for most targets the unsigned flag first
 * reinterprets the stored value as unsigned. Pointer-sized results branch on the pointer size, and
 * target types without a case throw ArgumentException.
 */
using System;

public partial class Arithmetic
{
    private sealed partial class IntValue : ConvertibleValue
    {
        /// <summary>
        /// Inside a checked expression the inner (uint) cast is checked too, so checked unsigned
        /// paths throw for any negative intValue. The unsigned paths outside checked reinterpret it
        /// instead: under the default unchecked context, -1 becomes 4294967295 for UInt32, Int64,
        /// UInt64, Double, UIntPtr and 64-bit IntPtr.
        /// </summary>
        public override object ConvertTo(Type type, bool unsigned)
        {
            if (type == typeof (IntPtr))
            {
                // A 32-bit process gets an int-sized pointer, so an unsigned value must fit int.
                // The 64-bit branch below widens to long and cannot overflow.
                if (IntPtr.Size == 4)
                    return unsigned ? new IntPtr(checked ((int) (uint) intValue)) : new IntPtr(intValue);
                return new IntPtr(unsigned ? (long) (uint) intValue : (long) intValue);
            }

            // Signed input goes through a checked cast, so -5 throws here, while the unsigned path
            // keeps the bit pattern.
            if (type == typeof (UIntPtr))
                return new UIntPtr(unsigned ? (uint) intValue : checked ((uint) intValue));

            switch (Type.GetTypeCode(type))
            {
                case TypeCode.SByte:
                    return unsigned ? checked ((sbyte) (uint) intValue) : checked ((sbyte) intValue);
                case TypeCode.Byte:
                    return unsigned ? checked ((byte) (uint) intValue) : checked ((byte) intValue);
                case TypeCode.Int16:
                    return unsigned ? checked ((short) (uint) intValue) : checked ((short) intValue);
                case TypeCode.UInt16:
                    return unsigned ? checked ((ushort) (uint) intValue) : checked ((ushort) intValue);
                case TypeCode.Int32:
                    // A signed Int32 target returns the stored value unchanged; an unsigned one
                    // throws for negatives at the checked uint step.
                    return unsigned ? checked ((int) (uint) intValue) : intValue;
                case TypeCode.UInt32:
                    return unsigned ? (uint) intValue : checked ((uint) intValue);
                case TypeCode.Int64:
                    return unsigned ? (long) (uint) intValue : (long) intValue;
                case TypeCode.UInt64:
                    return unsigned ? (ulong) (uint) intValue : checked ((ulong) intValue);
                case TypeCode.Double:
                    return unsigned ? (double) (uint) intValue : (double) intValue;
                // Targets with no case, including Boolean, Char, Single and Decimal, throw an
                // ArgumentException without a message.
                default:
                    throw new ArgumentException();
            }
        }
    }

    private sealed partial class Int64Value : ConvertibleValue
    {
        /// <summary>
        /// Mutable backing value: SetObjectValue overwrites it, and Clone builds a new instance
        /// holding the same number.
        /// </summary>
        private long longValue;

        public override Type GetClrType()
        {
            return typeof (long);
        }

        public override TypeCode GetTypeCode()
        {
            return TypeCode.Int64;
        }

        public override Operand ToUnsigned()
        {
            // Reinterprets the bits rather than range-checking, so -1 becomes
            // 18446744073709551615.
            return new UInt64Value((ulong) this.longValue);
        }

        public override Operand Clone()
        {
            return new Int64Value(this.longValue);
        }

        public override object GetObjectValue()
        {
            return this.longValue;
        }

        public override void SetObjectValue(object value)
        {
            this.longValue = Convert.ToInt64(value);
        }

        public override bool ToBoolean()
        {
            // Casting to ulong before comparing with zero makes every nonzero value true,
            // negatives included.
            return (ulong) this.longValue > 0UL;
        }

        public override char ToChar()
        {
            // These narrowing casts are not in a checked block; under the default unchecked
            // context they keep the low bits, e.g. 300 gives byte 44 and 65 gives 'A'.
            return (char) this.longValue;
        }

        public override byte ToByte()
        {
            return (byte) this.longValue;
        }

        public override sbyte ToSByte()
        {
            return (sbyte) this.longValue;
        }

        public override short ToInt16()
        {
            return (short) this.longValue;
        }

        public override int ToInt32()
        {
            return (int) this.longValue;
        }

        public override long ToInt64()
        {
            return this.longValue;
        }

        public override ushort ToUInt16()
        {
            return (ushort) this.longValue;
        }

        public override uint ToUInt32()
        {
            return (uint) this.longValue;
        }

        public override ulong ToUInt64()
        {
            return (ulong) this.longValue;
        }

        public override float ToSingle()
        {
            return (float) this.longValue;
        }

        public override double ToDouble()
        {
            return (double) this.longValue;
        }

        public override IntPtr ToIntPtr()
        {
            long value;
            // On 32-bit the value is first cut to its low 32 bits, because the IntPtr long
            // constructor throws there for values outside int range; 0x100000001 becomes 1.
            if (IntPtr.Size != 4)
                value = this.longValue;
            else
                value = (long) (int) this.longValue;

            return new IntPtr(value);
        }

        public override UIntPtr ToUIntPtr()
        {
            long value;
            // On 32-bit only the low 32 bits survive as unsigned, so -1 becomes 4294967295; on
            // 64-bit the full bit pattern passes through the ulong cast below.
            if (UIntPtr.Size == 4)
                value = (long) (uint) this.longValue;
            else
                value = this.longValue;

            return new UIntPtr((ulong) value);
        }

        public override object ConvertTo(Type type, bool unsigned)
        {
            // The unsigned path round-trips through ulong inside checked, so any negative value
            // throws and non-negative ones pass unchanged. The signed path can still throw in the
            // IntPtr constructor on 32-bit.
            if (type == typeof (IntPtr))
                return new IntPtr(unsigned ? checked ((long) (ulong) this.longValue) : this.longValue);

            if (type == typeof (UIntPtr))
                return new UIntPtr(unsigned ? (ulong) this.longValue : checked ((ulong) this.longValue));

            switch (Type.GetTypeCode(type))
            {
                case TypeCode.SByte:
                    return unsigned ? checked ((sbyte) (ulong) this.longValue) : checked ((sbyte) this.longValue);
                case TypeCode.Byte:
                    return unsigned ? checked ((byte) (ulong) this.longValue) : checked ((byte) this.longValue);
                case TypeCode.Int16:
                    return unsigned ? checked ((short) (ulong) this.longValue) : checked ((short) this.longValue);
                case TypeCode.UInt16:
                    // This case narrows through uint instead of ulong; inside checked both steps
                    // reject negatives and values above 65535 alike.
                    return unsigned ? checked ((ushort) (uint) this.longValue) : checked ((ushort) this.longValue);
                case TypeCode.Int32:
                    return unsigned ? checked ((int) (ulong) this.longValue) : checked ((int) this.longValue);
                case TypeCode.UInt32:
                    return unsigned ? checked ((uint) (ulong) this.longValue) : checked ((uint) this.longValue);
                case TypeCode.Int64:
                    return unsigned ? checked ((long) (ulong) this.longValue) : this.longValue;
                case TypeCode.UInt64:
                    return unsigned ? (ulong) this.longValue : checked ((ulong) this.longValue);
                case TypeCode.Double:
                    // Outside checked the unsigned path reinterprets negatives, so -1 becomes
                    // about 1.8446744073709552E19 under the default context.
                    return unsigned ? (double) (ulong) this.longValue : (double) this.longValue;
                default:
                    throw new ArgumentException();
            }
        }
    }

    private sealed partial class FloatValue : ConvertibleValue
    {
        /// <summary>
        /// Holds the single-precision value; SetObjectValue replaces it via Convert.ToSingle.
        /// </summary>
        private float floatValue;

        public override Type GetClrType()
        {
            return typeof (float);
        }

        public override TypeCode GetTypeCode()
        {
            return TypeCode.Single;
        }

        public override Operand Clone()
        {
            return new FloatValue(this.floatValue);
        }

        public override object GetObjectValue()
        {
            return this.floatValue;
        }

        public override void SetObjectValue(object value)
        {
            this.floatValue = Convert.ToSingle(value);
        }

        public override bool ToBoolean()
        {
            // Nonzero values give true and zero gives false.
            return Convert.ToBoolean(this.floatValue);
        }

        public override sbyte ToSByte()
        {
            // Float-to-integer casts round toward zero, so 2.7 gives 2 and -2.7 gives -2. Under an
            // unchecked context, results for out-of-range values or NaN are not defined by the
            // language.
            return (sbyte) this.floatValue;
        }

        public override short ToInt16()
        {
            return (short) this.floatValue;
        }

        public override int ToInt32()
        {
            return (int) this.floatValue;
        }

        public override long ToInt64()
        {
            return (long) this.floatValue;
        }

        public override char ToChar()
        {
            // Truncates to ushort, then reinterprets that as a UTF-16 code unit; 65.9 gives 'A'.
            return (char) (ushort) this.floatValue;
        }

        public override byte ToByte()
        {
            return (byte) this.floatValue;
        }

        public override ushort ToUInt16()
        {
            return (ushort) this.floatValue;
        }

        public override uint ToUInt32()
        {
            return (uint) this.floatValue;
        }

        public override ulong ToUInt64()
        {
            return (ulong) this.floatValue;
        }

        public override float ToSingle()
        {
            return this.floatValue;
        }

        public override double ToDouble()
        {
            return (double) this.floatValue;
        }

        public override IntPtr ToIntPtr()
        {
            long value;
            // The 32-bit branch truncates to int first, so the result fits a 32-bit pointer.
            if (IntPtr.Size == 4)
                value = (long) (int) this.floatValue;
            else
                value = (long) this.floatValue;

            return new IntPtr(value);
        }

        public override UIntPtr ToUIntPtr()
        {
            ulong value;
            if (IntPtr.Size == 4)
                value = (ulong) (uint) this.floatValue;
            else
                value = (ulong) this.floatValue;

            return new UIntPtr(value);
        }

        public override object ConvertTo(Type type, bool unsigned)
        {
            // Both pointer targets ignore the unsigned flag and use a checked cast, which throws
            // for NaN, infinities and values outside long or ulong range.
            if (type == typeof (IntPtr))
                return new IntPtr(checked ((long) this.floatValue));

            if (type == typeof (UIntPtr))
                return new UIntPtr(checked ((ulong) this.floatValue));

            switch (Type.GetTypeCode(type))
            {
                case TypeCode.SByte:
                    // For SByte and Int16 only, unsigned first requires the truncated value to fit
                    // uint. So -3.2 throws with unsigned set but gives -3 without it, while -0.5
                    // truncates to 0 and passes either way.
                    return unsigned ? checked ((sbyte) (uint) this.floatValue) : checked ((sbyte) this.floatValue);
                case TypeCode.Byte:
                    // From Byte onward the unsigned flag has no effect; negative values simply
                    // fail the checked cast for unsigned targets.
                    return checked ((byte) this.floatValue);
                case TypeCode.Int16:
                    return unsigned ? checked ((short) (uint) this.floatValue) : checked ((short) this.floatValue);
                case TypeCode.UInt16:
                    return checked ((ushort) this.floatValue);
                case TypeCode.Int32:
                    return checked ((int) this.floatValue);
                case TypeCode.UInt32:
                    return checked ((uint) this.floatValue);
                case TypeCode.Int64:
                    return checked ((long) this.floatValue);
                case TypeCode.UInt64:
                    return checked ((ulong) this.floatValue);
                case TypeCode.Double:
                    // Widening float to double is exact, so no checked cast is needed.
                    return (double) this.floatValue;
                default:
                    throw new ArgumentException();
            }
        }
    }

    private sealed partial class DoubleValue : ConvertibleValue
    {
        private double doubleValue;

        /// <summary>
        /// Accepts any double, including NaN and infinities, without validation.
        /// </summary>
        public DoubleValue(double value)
        {
            this.doubleValue = value;
        }

        public override Type GetClrType()
        {
            return typeof (double);
        }

        public override TypeCode GetTypeCode()
        {
            return TypeCode.Double;
        }

        public override Operand Clone()
        {
            return new DoubleValue(this.doubleValue);
        }

        public override object GetObjectValue()
        {
            return this.doubleValue;
        }

        public override void SetObjectValue(object value)
        {
            this.doubleValue = Convert.ToDouble(value);
        }

        public override bool ToBoolean()
        {
            // Zero gives false and any other value gives true.
            return Convert.ToBoolean(this.doubleValue);
        }

        public override sbyte ToSByte()
        {
            // Truncates toward zero like the float casts; with no checked block, out-of-range
            // results depend on the overflow setting.
            return (sbyte) this.doubleValue;
        }

        public override short ToInt16()
        {
            return (short) this.doubleValue;
        }

        public override int ToInt32()
        {
            return (int) this.doubleValue;
        }

        public override long ToInt64()
        {
            return (long) this.doubleValue;
        }

        public override char ToChar()
        {
            return (char) (ushort) this.doubleValue;
        }

        public override byte ToByte()
        {
            return (byte) this.doubleValue;
        }

        public override ushort ToUInt16()
        {
            return (ushort) this.doubleValue;
        }

        public override uint ToUInt32()
        {
            return (uint) this.doubleValue;
        }

        public override ulong ToUInt64()
        {
            return (ulong) this.doubleValue;
        }

        public override float ToSingle()
        {
            // Rounds to the nearest float, so magnitudes beyond float range become infinity and
            // fine fractional digits are lost.
            return (float) this.doubleValue;
        }

        public override double ToDouble()
        {
            return this.doubleValue;
        }

        public override IntPtr ToIntPtr()
        {
            long value;
            // As with the other ToIntPtr methods, the 32-bit branch narrows through int so the
            // IntPtr constructor receives a value that fits.
            if (IntPtr.Size != 4)
                value = (long) this.doubleValue;
            else
                value = (long) (int) this.doubleValue;

            return new IntPtr(value);
        }
    }
}
