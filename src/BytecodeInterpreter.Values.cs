using System;

public partial class BytecodeInterpreter {
	private sealed partial class DoubleValue : AccessorBase {
		/// <summary>
		/// Each operand is passed through ToUnsigned only when unsigned is set, then read as a
		/// double. The sum follows IEEE rules, so a result too large to represent becomes infinity
		/// instead of throwing.
		/// </summary>
		public static StackItem Add(StackItem left, StackItem right, bool overflowCheck, bool unsigned) {
			double leftValue = (unsigned ? left.ToUnsigned() : left).ToDouble();
			double rightValue = (unsigned ? right.ToUnsigned() : right).ToDouble();
			return new DoubleValue(leftValue + rightValue);
		}

		/// <summary>
		/// Truncates toward zero, so 3.9 gives 3 and -3.9 gives -3. In a 32-bit process the value
		/// is cut to int first so it fits the pointer width. The casts are unchecked, so results
		/// for out-of-range values or NaN are unspecified.
		/// </summary>
		public override IntPtr ToIntPtr() {
			long value;
			if (IntPtr.Size != 4) {
				value = (long)doubleValue;
			} else {
				value = (int)doubleValue;
			}
			return new IntPtr(value);
		}

		public override double ToDouble() {
			return doubleValue;
		}

		/// <summary>
		/// Goes through ushort, so 65.7 becomes 65 and then the char with that code.
		/// </summary>
		public override char ToChar() {
			return (char)(ushort)doubleValue;
		}

		/// <summary>
		/// Every integer cast here is checked, so NaN or an out-of-range value throws
		/// OverflowException instead of wrapping. Fractions are truncated, so 3.7 to Int32 gives 3.
		/// </summary>
		public override object ChangeType(Type type, bool unsigned) {
			if (type == typeof(IntPtr)) {
				return new IntPtr(checked((long)doubleValue));
			}
			if (type == typeof(UIntPtr)) {
				return new UIntPtr(checked((ulong)doubleValue));
			}
			switch (Type.GetTypeCode(type)) {
				case TypeCode.SByte:
					if (!unsigned) {
						return checked((sbyte)doubleValue);
					}
					// The checked context covers the inner uint cast as well. 5.0 gives 5u and
					// then 5, while -1.0 throws at the uint step and 200.0 throws at the sbyte
					// step.
					return checked((sbyte)(uint)doubleValue);
				case TypeCode.Byte:
					return checked((byte)doubleValue);
				case TypeCode.Int16:
					if (!unsigned) {
						return checked((short)doubleValue);
					}
					return checked((short)(uint)doubleValue);
				case TypeCode.UInt16:
					return checked((ushort)doubleValue);
				case TypeCode.Int32:
					return checked((int)doubleValue);
				case TypeCode.UInt32:
					return checked((uint)doubleValue);
				case TypeCode.Int64:
					return checked((long)doubleValue);
				case TypeCode.UInt64:
					return checked((ulong)doubleValue);
				case TypeCode.Double:
					return doubleValue;
			}
			// Reached for every type not listed above, including Single, Decimal and Boolean.
			throw new ArgumentException();
		}

		public override Type ToType() {
			return typeof(double);
		}

		public override sbyte ToSByte() {
			return (sbyte)doubleValue;
		}

		/// <summary>
		/// True for any nonzero value, and also for NaN because NaN is not equal to zero.
		/// </summary>
		public override bool ToBoolean() {
			return Convert.ToBoolean(doubleValue);
		}

		public override uint ToUInt32() {
			return (uint)doubleValue;
		}

		public override ulong ToUInt64() {
			return (ulong)doubleValue;
		}

		/// <summary>
		/// Returns 64 for equal, 2 when left is greater and 16 otherwise. With 1.0 and 2.0 the
		/// result is 16. A NaN operand fails both tests, so it also yields 16.
		/// </summary>
		public static StackItem Compare(StackItem left, StackItem right, bool unsigned) {
			double leftValue = (unsigned ? left.ToUnsigned() : left).ToDouble();
			double rightValue = (unsigned ? right.ToUnsigned() : right).ToDouble();
			int flags;
			if (leftValue == rightValue) {
				flags = 64;
			} else if (leftValue > rightValue) {
				flags = 2;
			} else {
				flags = 16;
			}
			return new Int32Value(flags);
		}

		/// <summary>
		/// Same operand handling as Add. Overflow gives infinity rather than an exception.
		/// </summary>
		public static StackItem Multiply(StackItem left, StackItem right, bool overflowCheck, bool unsigned) {
			double leftValue = (unsigned ? left.ToUnsigned() : left).ToDouble();
			double rightValue = (unsigned ? right.ToUnsigned() : right).ToDouble();
			return new DoubleValue(leftValue * rightValue);
		}

		public override float ToSingle() {
			return (float)doubleValue;
		}

		public override TypeCode GetTypeCode() {
			return TypeCode.Double;
		}

		public override int ToInt32() {
			return (int)doubleValue;
		}

		/// <summary>
		/// Same operand handling as Add.
		/// </summary>
		public static StackItem Subtract(StackItem left, StackItem right, bool overflowCheck, bool unsigned) {
			double leftValue = (unsigned ? left.ToUnsigned() : left).ToDouble();
			double rightValue = (unsigned ? right.ToUnsigned() : right).ToDouble();
			return new DoubleValue(leftValue - rightValue);
		}

		public override byte ToByte() {
			return (byte)doubleValue;
		}

		public override UIntPtr ToUIntPtr() {
			ulong value;
			if (IntPtr.Size == 4) {
				value = (uint)doubleValue;
			} else {
				value = (ulong)doubleValue;
			}
			return new UIntPtr(value);
		}

		public override ushort ToUInt16() {
			return (ushort)doubleValue;
		}

		public override short ToInt16() {
			return (short)doubleValue;
		}

		/// <summary>
		/// Division by zero does not throw. 1.0 / 0.0 gives positive infinity and 0.0 / 0.0 gives
		/// NaN.
		/// </summary>
		public static StackItem Divide(StackItem left, StackItem right, bool unsigned) {
			double leftValue = (unsigned ? left.ToUnsigned() : left).ToDouble();
			double rightValue = (unsigned ? right.ToUnsigned() : right).ToDouble();
			return new DoubleValue(leftValue / rightValue);
		}

		/// <summary>
		/// Applies no unsigned handling. Negating 0.0 gives -0.0.
		/// </summary>
		public static StackItem Negate(StackItem value) {
			return new DoubleValue(-value.ToDouble());
		}

		public override object GetValue() {
			return doubleValue;
		}

		public override long ToInt64() {
			return (long)doubleValue;
		}

		/// <summary>
		/// Stores the value in doubleValue, which the conversion members above read.
		/// </summary>
		public DoubleValue(double value) {
			doubleValue = value;
		}
	}

	private sealed partial class StringNumber : AccessorBase {
		/// <summary>
		/// May be null. Both SetValue and the constructor call can leave it null.
		/// </summary>
		private string text;

		public override object GetValue() {
			return text;
		}

		public override TypeCode GetTypeCode() {
			return TypeCode.Object;
		}

		/// <summary>
		/// Null is kept as null rather than turned into text. Any other value is stored as its
		/// Convert.ToString form.
		/// </summary>
		public override void SetValue(object value) {
			if (value == null) {
				text = null;
			} else {
				text = Convert.ToString(value);
			}
		}

		public override StackItem Clone() {
			return new StringNumber(text);
		}

		/// <summary>
		/// Tests only for null, so any non-null text is true whatever its content.
		/// </summary>
		public override bool ToBoolean() {
			return text != null;
		}

		public override string ToString() {
			return text;
		}
	}

	private sealed class Int16Value : StackItem {
		private short shortValue;

		/// <summary>
		/// Sign-extends, so -1 becomes 4294967295.
		/// </summary>
		public override uint ToUInt32() {
			return (uint)shortValue;
		}

		public override byte ToByte() {
			return (byte)shortValue;
		}

		public override int ToInt32() {
			return shortValue;
		}

		public override StackItem Clone() {
			return new Int16Value(shortValue);
		}

		public override sbyte ToSByte() {
			return (sbyte)shortValue;
		}

		public override Type ToType() {
			return typeof(short);
		}

		public override short ToInt16() {
			return shortValue;
		}

		/// <summary>
		/// Keeps the bit pattern, so -1 becomes 65535.
		/// </summary>
		public override ushort ToUInt16() {
			return (ushort)shortValue;
		}

		/// <summary>
		/// Widens to Int32Value and keeps the sign, so -5 stays -5.
		/// </summary>
		public override AccessorBase ToNonNumeric() {
			return new Int32Value(ToInt32());
		}

		public override object GetValue() {
			return shortValue;
		}

		/// <summary>
		/// Convert.ToInt16 throws OverflowException when out of range and rounds fractions to the
		/// nearest even number, so 2.5 gives 2.
		/// </summary>
		public override void SetValue(object value) {
			shortValue = Convert.ToInt16(value);
		}

		public Int16Value(short value) {
			shortValue = value;
		}
	}

	private sealed class UInt16Value : StackItem {
		private ushort ushortValue;

		public override byte ToByte() {
			return (byte)ushortValue;
		}

		/// <summary>
		/// Values above 32767 wrap, so 65535 becomes -1.
		/// </summary>
		public override short ToInt16() {
			return (short)ushortValue;
		}

		public override object GetValue() {
			return ushortValue;
		}

		/// <summary>
		/// Zero-extends, so ToNonNumeric always yields a value from 0 to 65535.
		/// </summary>
		public override int ToInt32() {
			return ushortValue;
		}

		public override sbyte ToSByte() {
			return (sbyte)ushortValue;
		}

		public override Type ToType() {
			return typeof(ushort);
		}

		public override StackItem Clone() {
			return new UInt16Value(ushortValue);
		}

		public override AccessorBase ToNonNumeric() {
			return new Int32Value(ToInt32());
		}

		public override uint ToUInt32() {
			return ushortValue;
		}

		public override void SetValue(object value) {
			ushortValue = Convert.ToUInt16(value);
		}

		public override ushort ToUInt16() {
			return ushortValue;
		}

		public UInt16Value(ushort value) {
			ushortValue = value;
		}
	}

	private sealed class BoolNumber : StackItem {
		private bool boolValue;

		public override StackItem Clone() {
			return new BoolNumber(boolValue);
		}

		public override object GetValue() {
			return boolValue;
		}

		public override AccessorBase ToNonNumeric() {
			return new Int32Value(ToInt32());
		}

		public override void SetValue(object value) {
			boolValue = Convert.ToBoolean(value);
		}

		/// <summary>
		/// Maps false to 0 and true to 1, which ToNonNumeric carries into Int32Value.
		/// </summary>
		public override int ToInt32() {
			if (!boolValue) {
				return 0;
			}
			return 1;
		}

		public BoolNumber(bool value) {
			boolValue = value;
		}
	}

	private sealed partial class CharNumber : StackItem {
		private char charValue;

		public override ushort ToUInt16() {
			return charValue;
		}

		public override uint ToUInt32() {
			return charValue;
		}

		public override byte ToByte() {
			return (byte)charValue;
		}

		public override AccessorBase ToNonNumeric() {
			return new Int32Value(ToInt32());
		}

		public override object GetValue() {
			return charValue;
		}

		public override short ToInt16() {
			// Char codes above 32767 wrap negative.
			return (short)charValue;
		}

		public override int ToInt32() {
			return charValue;
		}

		public override void SetValue(object value) {
			// Convert.ToChar throws for types it cannot turn into a char, such as double.
			charValue = Convert.ToChar(value);
		}

		public override sbyte ToSByte() {
			return (sbyte)charValue;
		}

		public override StackItem Clone() {
			return new CharNumber(charValue);
		}
	}

	private sealed class ByteNumber : StackItem {
		private byte byteValue;

		public override uint ToUInt32() {
			return byteValue;
		}

		public override int ToInt32() {
			return byteValue;
		}

		public override void SetValue(object value) {
			byteValue = Convert.ToByte(value);
		}

		public override Type ToType() {
			return typeof(byte);
		}

		public override AccessorBase ToNonNumeric() {
			return new Int32Value(ToInt32());
		}

		public override byte ToByte() {
			return byteValue;
		}

		public override sbyte ToSByte() {
			// Values above 127 wrap, so 200 becomes -56.
			return (sbyte)byteValue;
		}

		public override StackItem Clone() {
			return new ByteNumber(byteValue);
		}

		public override short ToInt16() {
			return byteValue;
		}

		public override object GetValue() {
			return byteValue;
		}

		public override ushort ToUInt16() {
			return byteValue;
		}

		public ByteNumber(byte value) {
			byteValue = value;
		}
	}

	private sealed partial class SByteNumber : StackItem {
		private sbyte sbyteValue;

		public override StackItem Clone() {
			return new SByteNumber(sbyteValue);
		}

		public override void SetValue(object value) {
			sbyteValue = Convert.ToSByte(value);
		}

		/// <summary>
		/// Sign-extends, so -1 becomes 4294967295.
		/// </summary>
		public override uint ToUInt32() {
			return (uint)sbyteValue;
		}

		public override object GetValue() {
			return sbyteValue;
		}

		public override AccessorBase ToNonNumeric() {
			return new Int32Value(ToInt32());
		}

		public override ushort ToUInt16() {
			return (ushort)sbyteValue;
		}

		/// <summary>
		/// Keeps the low 8 bits, so -1 becomes 255.
		/// </summary>
		public override byte ToByte() {
			return (byte)sbyteValue;
		}

		public override sbyte ToSByte() {
			return sbyteValue;
		}

		public override int ToInt32() {
			return sbyteValue;
		}

		public override short ToInt16() {
			return sbyteValue;
		}

		public override Type ToType() {
			return typeof(sbyte);
		}
	}

	private sealed partial class UInt32Value : StackItem {
		private uint uintValue;

		public override short ToInt16() {
			return (short)uintValue;
		}

		public override ushort ToUInt16() {
			return (ushort)uintValue;
		}

		public override object GetValue() {
			return uintValue;
		}

		public override uint ToUInt32() {
			return uintValue;
		}

		public override AccessorBase ToNonNumeric() {
			return new Int32Value(ToInt32());
		}

		/// <summary>
		/// Reinterprets the bits, so 4294967295 becomes -1. ToNonNumeric therefore gives a negative
		/// Int32Value for values above int.MaxValue.
		/// </summary>
		public override int ToInt32() {
			return (int)uintValue;
		}

		public override StackItem Clone() {
			return new UInt32Value(uintValue);
		}

		public override void SetValue(object value) {
			uintValue = Convert.ToUInt32(value);
		}

		public override byte ToByte() {
			return (byte)uintValue;
		}

		public override Type ToType() {
			return typeof(uint);
		}

		public override sbyte ToSByte() {
			return (sbyte)uintValue;
		}
	}

	private sealed partial class UInt64Value : StackItem {
		private ulong ulongValue;

		public override StackItem Clone() {
			return new UInt64Value(ulongValue);
		}

		public override void SetValue(object value) {
			ulongValue = Convert.ToUInt64(value);
		}

		public override uint ToUInt32() {
			// Keeps only the low 32 bits, so 4294967296 becomes 0.
			return (uint)ulongValue;
		}

		public override short ToInt16() {
			return (short)ulongValue;
		}

		public override sbyte ToSByte() {
			return (sbyte)ulongValue;
		}

		/// <summary>
		/// Values above long.MaxValue wrap to negative numbers.
		/// </summary>
		public override long ToInt64() {
			return (long)ulongValue;
		}
	}
}
