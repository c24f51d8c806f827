/*
 * Wraps values on the interpreter's evaluation stack in typed holders: a 64-bit unsigned number, a
 * reference object, a boxed unmanaged pointer, a boxed value-type instance and an array. Each
 * holder overrides the StackItem and AccessorBase conversion and access methods, so callers can
 * read one stack slot as different primitive types. The pointer holder keeps the reflection
 * Pointer box next to an integer wrapper of its address, and forwards numeric conversions to that
 * wrapper. Its static add, subtract and compare helpers choose 32- or 64-bit arithmetic from the
 * process pointer size. The compare helpers return an Int32Value code of 64, 16 or 2.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection.Emit;
using System.Reflection;
public partial class BytecodeInterpreter {
    private sealed partial class UInt64Value : StackItem {
        public override int ToInt32() {
            // The narrowing cast keeps only the low 32 bits in an unchecked context, so
            // 0x1_0000_0005 becomes 5 and 0xFFFF_FFFF becomes -1.
            return (int)ulongValue;
        }
        /// <summary>
        /// The same 64 bits are handed on as a signed Int64Value through ToInt64, so values above
        /// long.MaxValue come out negative.
        /// </summary>
        public override AccessorBase ToNonNumeric() {
            return new Int64Value(ToInt64());
        }
        public override ulong ToUInt64() {
            return ulongValue;
        }
        public override ushort ToUInt16() {
            // Keeps only the low 16 bits: 70000 becomes 4464.
            return (ushort)ulongValue;
        }
        public override object GetValue() {
            return ulongValue;
        }
        public override Type ToType() {
            return typeof(ulong);
        }
        public override byte ToByte() {
            // Keeps only the low 8 bits: 300 becomes 44.
            return (byte)ulongValue;
        }
    }
    private sealed partial class ObjectValue : AccessorBase {
        /// <summary>
        /// Holds any reference or null, and ToBoolean reports true for any non-null value.
        /// </summary>
        private object value;
        public override bool ToBoolean() {
            return value != null;
        }
        public override object GetValue() {
            return value;
        }
        public override StackItem Clone() {
            // The clone wraps the same object reference, so a mutable object stays shared between
            // the two stack items.
            return new ObjectValue(value);
        }
        public override void SetValue(object newValue) {
            value = newValue;
        }
        public override TypeCode GetTypeCode() {
            return TypeCode.Object;
        }
        /// <summary>
        /// Compares with object ==, which tests reference identity, so two separately boxed equal
        /// numbers count as unequal. Two nulls or the same instance give 64. Otherwise the code is
        /// 16 when the right value is non-null and 2 when only the left is non-null; the order of
        /// the values is never examined.
        /// </summary>
        public static StackItem CompareObjects(StackItem left, StackItem right) {
            object leftValue = left.GetValue();
            object rightValue = right.GetValue();
            int result;
            if (leftValue == rightValue) {
                result = 64;
            }
            else if (rightValue != null) {
                result = 16;
            }
            else {
                result = 2;
            }
            return new Int32Value(result);
        }
    }
    private unsafe sealed partial class CompareValue : AccessorBase {
        /// <summary>
        /// Integer wrapper of the address, rebuilt by WrapPointer on each SetValue. It backs all
        /// numeric conversions.
        /// </summary>
        private StackItem inner;
        /// <summary>
        /// Pointer type that the arithmetic helpers pass to Pointer.Box when they create a result.
        /// </summary>
        private Type valueType;
        /// <summary>
        /// Reflection Pointer box returned by GetValue and unboxed by ToPointer.
        /// </summary>
        private object boxed;
        public override StackItem Clone() {
            // The clone is built from the same box and type, so it refers to the same address.
            return new CompareValue(boxed, valueType);
        }
        public override long ToInt64() {
            return inner.ToInt64();
        }
        public override object GetValue() {
            return boxed;
        }
        public override float ToSingle() {
            return inner.ToSingle();
        }
        public override IntPtr ToIntPtr() {
            return inner.ToIntPtr();
        }
        /// <summary>
        /// The pointer operand may be on either side; if the left is not a CompareValue, the right
        /// is cast and must be one. The width comes from GetTypeCode, and isUnsigned chooses how
        /// the operands are read. For example, on a 4-byte platform unsigned 5 - 8 wraps to
        /// 0xFFFFFFFD, which becomes -3, while with checkOverflow the same subtraction throws
        /// OverflowException.
        /// </summary>
        public static unsafe StackItem SubtractPointers(StackItem left, StackItem right, bool checkOverflow, bool isUnsigned) {
            CompareValue pointer = left is CompareValue ? (CompareValue)left : (CompareValue)right;
            IntPtr result;
            if (pointer.GetTypeCode() == TypeCode.UInt32) {
                int difference;
                if (isUnsigned) {
                    uint leftValue = left.ToUInt32();
                    uint rightValue = right.ToUInt32();
                    uint unsignedDifference;
                    if (!checkOverflow) {
                        unsignedDifference = leftValue - rightValue;
                    }
                    else {
                        unsignedDifference = checked(leftValue - rightValue);
                    }
                    difference = (int)unsignedDifference;
                }
                else {
                    int leftValue = left.ToInt32();
                    int rightValue = right.ToInt32();
                    if (!checkOverflow) {
                        difference = leftValue - rightValue;
                    }
                    else {
                        difference = checked(leftValue - rightValue);
                    }
                }
                result = new IntPtr(difference);
            }
            else {
                long difference;
                if (isUnsigned) {
                    ulong leftValue = left.ToUInt64();
                    ulong rightValue = right.ToUInt64();
                    ulong unsignedDifference;
                    if (!checkOverflow) {
                        unsignedDifference = leftValue - rightValue;
                    }
                    else {
                        unsignedDifference = checked(leftValue - rightValue);
                    }
                    difference = (long)unsignedDifference;
                }
                else {
                    long leftValue = left.ToInt64();
                    long rightValue = right.ToInt64();
                    if (!checkOverflow) {
                        difference = leftValue - rightValue;
                    }
                    else {
                        difference = checked(leftValue - rightValue);
                    }
                }
                result = new IntPtr(difference);
            }
            // The result takes the pointer operand's type, so an integer combined with a pointer
            // yields a pointer of that pointer's type.
            object boxedResult = Pointer.Box(result.ToPointer(), pointer.ToType());
            return new CompareValue(boxedResult, pointer.ToType());
        }
        public override double ToDouble() {
            return inner.ToDouble();
        }
        public override uint ToUInt32() {
            return inner.ToUInt32();
        }
        public override byte ToByte() {
            return inner.ToByte();
        }
        /// <summary>
        /// Follows the same operand, width and overflow rules as SubtractPointers. For example, in
        /// the 64-bit signed case long.MaxValue + 1 throws OverflowException when checkOverflow is
        /// set and wraps to long.MinValue when it is not.
        /// </summary>
        public static unsafe StackItem AddPointers(StackItem left, StackItem right, bool checkOverflow, bool isUnsigned) {
            CompareValue pointer = left is CompareValue ? (CompareValue)left : (CompareValue)right;
            IntPtr result;
            if (pointer.GetTypeCode() == TypeCode.UInt32) {
                int sum;
                if (isUnsigned) {
                    uint leftValue = left.ToUInt32();
                    uint rightValue = right.ToUInt32();
                    uint unsignedSum;
                    if (!checkOverflow) {
                        unsignedSum = leftValue + rightValue;
                    }
                    else {
                        unsignedSum = checked(leftValue + rightValue);
                    }
                    sum = (int)unsignedSum;
                }
                else {
                    int leftValue = left.ToInt32();
                    int rightValue = right.ToInt32();
                    if (!checkOverflow) {
                        sum = leftValue + rightValue;
                    }
                    else {
                        sum = checked(leftValue + rightValue);
                    }
                }
                result = new IntPtr(sum);
            }
            else {
                long sum;
                if (isUnsigned) {
                    ulong leftValue = left.ToUInt64();
                    ulong rightValue = right.ToUInt64();
                    ulong unsignedSum;
                    if (!checkOverflow) {
                        unsignedSum = leftValue + rightValue;
                    }
                    else {
                        unsignedSum = checked(leftValue + rightValue);
                    }
                    sum = (long)unsignedSum;
                }
                else {
                    long leftValue = left.ToInt64();
                    long rightValue = right.ToInt64();
                    if (!checkOverflow) {
                        sum = leftValue + rightValue;
                    }
                    else {
                        sum = checked(leftValue + rightValue);
                    }
                }
                result = new IntPtr(sum);
            }
            object boxedResult = Pointer.Box(result.ToPointer(), pointer.ToType());
            return new CompareValue(boxedResult, pointer.ToType());
        }
        public override Type ToType() {
            return valueType;
        }
        public override ushort ToUInt16() {
            return inner.ToUInt16();
        }
        public override TypeCode GetTypeCode() {
            // This reports the pointer width rather than the stored value: UInt32 in a process
            // with 4-byte pointers, UInt64 otherwise. The arithmetic and compare helpers branch on
            // it.
            if (IntPtr.Size != 4) {
                return TypeCode.UInt64;
            }
            return TypeCode.UInt32;
        }
        public override void SetValue(object value) {
            // Both fields are updated together, so GetValue and ToPointer, which read the box,
            // stay consistent with the numeric conversions, which read inner.
            boxed = value;
            inner = WrapPointer(value);
        }
        public override sbyte ToSByte() {
            return inner.ToSByte();
        }
        public override short ToInt16() {
            return inner.ToInt16();
        }
        public override object ChangeType(Type type, bool isUnsigned) {
            return inner.ChangeType(type, isUnsigned);
        }
        public override ulong ToUInt64() {
            return inner.ToUInt64();
        }
        public override unsafe void* ToPointer() {
            // Reads the address straight from the box rather than from the integer wrapper.
            return Pointer.Unbox(boxed);
        }
        public override int ToInt32() {
            return inner.ToInt32();
        }
        public override bool ToBoolean() {
            return boxed != null;
        }
        /// <summary>
        /// Picks the pointer operand the same way as the arithmetic helpers, then returns 64 for
        /// equal, 16 when left is below right and 2 when left is above. For example, with 4-byte
        /// pointers the bits 0xFFFFFFFF against 1 give 16 when compared signed (-1 &lt; 1) but 2
        /// when compared unsigned.
        /// </summary>
        public static StackItem CompareNumbers(StackItem left, StackItem right, bool isUnsigned) {
            CompareValue pointer = left as CompareValue;
            if (pointer == null) {
                pointer = (CompareValue)right;
            }
            int result;
            if (pointer.GetTypeCode() == TypeCode.UInt32) {
                if (isUnsigned) {
                    uint leftValue = left.ToUInt32();
                    uint rightValue = right.ToUInt32();
                    if (leftValue == rightValue) {
                        result = 64;
                    }
                    else if (leftValue <= rightValue) {
                        result = 16;
                    }
                    else {
                        result = 2;
                    }
                }
                else {
                    int leftValue = left.ToInt32();
                    int rightValue = right.ToInt32();
                    if (leftValue == rightValue) {
                        result = 64;
                    }
                    else if (leftValue <= rightValue) {
                        result = 16;
                    }
                    else {
                        result = 2;
                    }
                }
            }
            else {
                if (isUnsigned) {
                    ulong leftValue = left.ToUInt64();
                    ulong rightValue = right.ToUInt64();
                    if (leftValue == rightValue) {
                        result = 64;
                    }
                    else if (leftValue <= rightValue) {
                        result = 16;
                    }
                    else {
                        result = 2;
                    }
                }
                else {
                    long leftValue = left.ToInt64();
                    long rightValue = right.ToInt64();
                    if (leftValue == rightValue) {
                        result = 64;
                    }
                    else if (leftValue <= rightValue) {
                        result = 16;
                    }
                    else {
                        result = 2;
                    }
                }
            }
            return new Int32Value(result);
        }
        /// <summary>
        /// A null value stands for address zero. The wrapper's width matches IntPtr.Size, so the
        /// conversions on inner agree with what GetTypeCode reports.
        /// </summary>
        private static unsafe StackItem WrapPointer(object value) {
            IntPtr address;
            if (value == null) {
                address = IntPtr.Zero;
            }
            else {
                address = new IntPtr(Pointer.Unbox(value));
            }
            if (IntPtr.Size == 4) {
                return new Int32Value(address.ToInt32());
            }
            return new Int64Value(address.ToInt64());
        }
        public override nuint ToUIntPtr() {
            return inner.ToUIntPtr();
        }
    }
    private sealed partial class HandleValue : AccessorBase {
        private object value;
        /// <summary>
        /// Makes a field-by-field copy of the boxed struct: it creates a fresh instance of the
        /// runtime type with its parameterless constructor and copies every public and non-public
        /// instance field. Reference-typed fields are copied as references, so objects they point
        /// to stay shared. A null value clones to null.
        /// </summary>
        public override StackItem Clone() {
            object copy = null;
            if (value != null) {
                Type type = value.GetType();
                FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                copy = Activator.CreateInstance(type);
                for (int i = 0; i < fields.Length; i++) {
                    FieldInfo field = fields[i];
                    field.SetValue(copy, field.GetValue(value));
                }
            }
            return new HandleValue(copy);
        }
        public override Type ToType() {
            // Reports ValueType whatever struct is actually held, so the concrete type is known
            // only through GetValue().GetType().
            return typeof(ValueType);
        }
        public override object GetValue() {
            return value;
        }
        public override void SetValue(object newValue) {
            // Only null or a boxed value type is accepted, and anything else throws
            // ArgumentException. This keeps Clone's reflection copy working on structs.
            if (newValue != null && !(newValue is ValueType)) {
                throw new ArgumentException();
            }
            value = newValue;
        }
    }
    private sealed partial class ArrayValue : AccessorBase {
        private System.Array array;
        public override Type ToType() {
            return typeof(System.Array);
        }
        public override object GetValue() {
            return array;
        }
        public override void SetValue(object value) {
            // The cast accepts null and throws InvalidCastException for any non-array value.
            array = (System.Array)value;
        }
    }
}
