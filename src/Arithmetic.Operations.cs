/*
 * Does binary arithmetic (subtract, multiply, divide, remainder) on Operand values: each method
 * picks a branch by a type code and returns a new wrapped value of matching width. Integer
 * branches read both operands as signed, or as unsigned when isUnsigned is set, and keep the
 * result in signed storage. Subtract and Multiply either wrap silently or throw OverflowException,
 * depending on checkOverflow. Only Subtract accepts the UInt32 and UInt64 codes, which carry a
 * PointerValue operand, and builds a new PointerValue from them; the other methods throw
 * InvalidOperationException for those codes. The methods share no state and depend only on their
 * arguments.
 */
using System;
using System.Reflection;

public partial class Arithmetic
{
    /// <summary>
    /// Subtracts right from left, with the result width and kind chosen by the type code that
    /// ResolveTypeCode derives from both operands.
    /// </summary>
    private unsafe Operand Subtract(Operand left, Operand right, bool checkOverflow, bool isUnsigned)
    {
        TypeCode typeCode = ResolveTypeCode(left, right);
        switch (typeCode)
        {
            case TypeCode.Int32:
                {
                    int result;
                    // In unsigned mode, a checked subtraction with right above left throws
                    // OverflowException; for example, 3 - 5 throws. Unchecked, the same values
                    // wrap to 4294967294, and the cast stores that as -2.
                    if (isUnsigned)
                    {
                        uint leftValue = left.ToUInt32();
                        uint rightValue = right.ToUInt32();
                        result = (int)(checkOverflow ? checked(leftValue - rightValue) : leftValue - rightValue);
                    }
                    else
                    {
                        int leftValue = left.ToInt32();
                        int rightValue = right.ToInt32();
                        // In signed mode, checked only trips past the int range, for example
                        // int.MinValue - 1; unchecked, that wraps to int.MaxValue.
                        result = checkOverflow ? checked(leftValue - rightValue) : leftValue - rightValue;
                    }
                    return new Int32Value(result);
                }
            // The arithmetic is the same as the Int32 branch; what differs is that the result is
            // treated as an address rather than a number.
            case TypeCode.UInt32:
                {
                    int result;
                    if (isUnsigned)
                    {
                        uint leftValue = left.ToUInt32();
                        uint rightValue = right.ToUInt32();
                        result = (int)(checkOverflow ? checked(leftValue - rightValue) : leftValue - rightValue);
                    }
                    else
                    {
                        int leftValue = left.ToInt32();
                        int rightValue = right.ToInt32();
                        result = checkOverflow ? checked(leftValue - rightValue) : leftValue - rightValue;
                    }
                    // The pointer operand is the side whose own type code equals the resolved
                    // code; if left does not match, right is taken, so either operand order works
                    // for pointer minus integer.
                    PointerValue pointer = (PointerValue)(left.GetTypeCode() != typeCode ? right : left);
                    // The integer difference becomes the new address. For example, a pointer at
                    // 4096 minus 16 gives 4080, with no scaling by element size.
                    void* address = new IntPtr(result).ToPointer();
                    // Boxing with the source pointer's value type keeps the pointed-to type on the
                    // result.
                    object boxed = Pointer.Box(address, pointer.GetValueType());
                    return new PointerValue(boxed, pointer.GetValueType());
                }
            case TypeCode.Int64:
                {
                    long result;
                    if (isUnsigned)
                    {
                        ulong leftValue = left.ToUInt64();
                        ulong rightValue = right.ToUInt64();
                        result = (long)(checkOverflow ? checked(leftValue - rightValue) : leftValue - rightValue);
                    }
                    else
                    {
                        long leftValue = left.ToInt64();
                        long rightValue = right.ToInt64();
                        result = checkOverflow ? checked(leftValue - rightValue) : leftValue - rightValue;
                    }
                    return new Int64Value(result);
                }
            // This is the 64-bit counterpart of the UInt32 pointer branch, computing in long or
            // ulong before building the address.
            case TypeCode.UInt64:
                {
                    long result;
                    if (isUnsigned)
                    {
                        ulong leftValue = left.ToUInt64();
                        ulong rightValue = right.ToUInt64();
                        result = (long)(checkOverflow ? checked(leftValue - rightValue) : leftValue - rightValue);
                    }
                    else
                    {
                        long leftValue = left.ToInt64();
                        long rightValue = right.ToInt64();
                        result = checkOverflow ? checked(leftValue - rightValue) : leftValue - rightValue;
                    }
                    PointerValue pointer = (PointerValue)(left.GetTypeCode() != typeCode ? right : left);
                    void* address = new IntPtr(result).ToPointer();
                    object boxed = Pointer.Box(address, pointer.GetValueType());
                    return new PointerValue(boxed, pointer.GetValueType());
                }
            case TypeCode.Single:
                {
                    // Floating-point branches ignore checkOverflow, so overflow gives infinity
                    // rather than an exception. When isUnsigned is set, each operand goes through
                    // AsStackValue before conversion.
                    float leftValue = (isUnsigned ? left.AsStackValue() : left).ToSingle();
                    float rightValue = (isUnsigned ? right.AsStackValue() : right).ToSingle();
                    return new SingleValue(leftValue - rightValue);
                }
            case TypeCode.Double:
                {
                    double leftValue = (isUnsigned ? left.AsStackValue() : left).ToDouble();
                    double rightValue = (isUnsigned ? right.AsStackValue() : right).ToDouble();
                    return new DoubleValue(leftValue - rightValue);
                }
            // Any type code without a branch here, such as Boolean or Decimal, is rejected.
            default:
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Multiplies both operands, selected by ResolveTypeCode. There are no UInt32 or UInt64
    /// branches, so pointer operands fall to the default and throw.
    /// </summary>
    private Operand Multiply(Operand left, Operand right, bool checkOverflow, bool isUnsigned)
    {
        TypeCode typeCode = ResolveTypeCode(left, right);
        switch (typeCode)
        {
            case TypeCode.Int32:
                {
                    int result;
                    if (isUnsigned)
                    {
                        uint leftValue = left.ToUInt32();
                        uint rightValue = right.ToUInt32();
                        // Unsigned overflow example: 65536 * 65536 does not fit in uint. Checked,
                        // it throws OverflowException; unchecked, it wraps to 0.
                        result = (int)(checkOverflow ? checked(leftValue * rightValue) : leftValue * rightValue);
                    }
                    else
                    {
                        int leftValue = left.ToInt32();
                        int rightValue = right.ToInt32();
                        // Signed example: 46341 * 46341 exceeds int.MaxValue, so the checked form
                        // throws and the unchecked form wraps to a negative int.
                        result = checkOverflow ? checked(leftValue * rightValue) : leftValue * rightValue;
                    }
                    return new Int32Value(result);
                }
            // The 64-bit path follows the same signed and unsigned split, with the result kept as
            // long.
            case TypeCode.Int64:
                {
                    long result;
                    if (isUnsigned)
                    {
                        ulong leftValue = left.ToUInt64();
                        ulong rightValue = right.ToUInt64();
                        result = (long)(checkOverflow ? checked(leftValue * rightValue) : leftValue * rightValue);
                    }
                    else
                    {
                        long leftValue = left.ToInt64();
                        long rightValue = right.ToInt64();
                        result = checkOverflow ? checked(leftValue * rightValue) : leftValue * rightValue;
                    }
                    return new Int64Value(result);
                }
            case TypeCode.Single:
                {
                    float leftValue = (isUnsigned ? left.AsStackValue() : left).ToSingle();
                    float rightValue = (isUnsigned ? right.AsStackValue() : right).ToSingle();
                    return new SingleValue(leftValue * rightValue);
                }
            case TypeCode.Double:
                {
                    double leftValue = (isUnsigned ? left.AsStackValue() : left).ToDouble();
                    double rightValue = (isUnsigned ? right.AsStackValue() : right).ToDouble();
                    return new DoubleValue(leftValue * rightValue);
                }
            default:
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Divides left by right without a checkOverflow flag. Integer division by zero throws
    /// DivideByZeroException, while float and double division by zero yields infinity or NaN.
    /// </summary>
    private Operand Divide(Operand left, Operand right, bool isUnsigned)
    {
        TypeCode typeCode = ResolveTypeCode(left, right);
        switch (typeCode)
        {
            case TypeCode.Int32:
                {
                    int result;
                    if (isUnsigned)
                    {
                        uint leftValue = left.ToUInt32();
                        uint rightValue = right.ToUInt32();
                        // Unsigned reading changes the answer for negative-looking bits. For
                        // example, -2 read as uint is 4294967294, and dividing it by 2 gives
                        // 2147483647 instead of -1.
                        result = (int)(leftValue / rightValue);
                    }
                    else
                    {
                        int leftValue = left.ToInt32();
                        int rightValue = right.ToInt32();
                        // Signed division truncates toward zero, so -7 / 2 is -3. int.MinValue /
                        // -1 throws OverflowException at runtime even without checked.
                        result = leftValue / rightValue;
                    }
                    return new Int32Value(result);
                }
            case TypeCode.Int64:
                {
                    long result;
                    if (isUnsigned)
                    {
                        ulong leftValue = left.ToUInt64();
                        ulong rightValue = right.ToUInt64();
                        result = (long)(leftValue / rightValue);
                    }
                    else
                    {
                        long leftValue = left.ToInt64();
                        long rightValue = right.ToInt64();
                        result = leftValue / rightValue;
                    }
                    return new Int64Value(result);
                }
            // Float division uses the same AsStackValue conversion as the other methods when
            // isUnsigned is set.
            case TypeCode.Single:
                {
                    float leftValue = (isUnsigned ? left.AsStackValue() : left).ToSingle();
                    float rightValue = (isUnsigned ? right.AsStackValue() : right).ToSingle();
                    return new SingleValue(leftValue / rightValue);
                }
            case TypeCode.Double:
                {
                    double leftValue = (isUnsigned ? left.AsStackValue() : left).ToDouble();
                    double rightValue = (isUnsigned ? right.AsStackValue() : right).ToDouble();
                    return new DoubleValue(leftValue / rightValue);
                }
            default:
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Computes left modulo right. Integer remainder by zero throws DivideByZeroException.
    /// </summary>
    private Operand Remainder(Operand left, Operand right, bool isUnsigned)
    {
        // Unlike the other three methods, the branch comes from left's type code alone, so right
        // is converted to left's width whatever its own code is.
        TypeCode typeCode = left.GetTypeCode();
        switch (typeCode)
        {
            case TypeCode.Int32:
                if (isUnsigned)
                {
                    uint leftValue = left.ToUInt32();
                    uint rightValue = right.ToUInt32();
                    // Unsigned example: -1 read as uint is 4294967295, and 4294967295 % 10 gives
                    // 5, whereas the signed path gives -1.
                    return new Int32Value((int)(leftValue % rightValue));
                }
                else
                {
                    int leftValue = left.ToInt32();
                    int rightValue = right.ToInt32();
                    // The signed remainder takes the dividend's sign, so -7 % 3 is -1.
                    // int.MinValue % -1 throws OverflowException.
                    return new Int32Value(leftValue % rightValue);
                }
            case TypeCode.Int64:
                if (isUnsigned)
                {
                    ulong leftValue = left.ToUInt64();
                    ulong rightValue = right.ToUInt64();
                    return new Int64Value((long)(leftValue % rightValue));
                }
                else
                {
                    long leftValue = left.ToInt64();
                    long rightValue = right.ToInt64();
                    return new Int64Value(leftValue % rightValue);
                }
            // The floating-point remainder truncates like the integer one, so -7.5 % 2 gives -1.5,
            // and a zero divisor gives NaN instead of throwing.
            case TypeCode.Single:
                {
                    float leftValue = (isUnsigned ? left.AsStackValue() : left).ToSingle();
                    float rightValue = (isUnsigned ? right.AsStackValue() : right).ToSingle();
                    return new SingleValue(leftValue % rightValue);
                }
            case TypeCode.Double:
                {
                    double leftValue = (isUnsigned ? left.AsStackValue() : left).ToDouble();
                    double rightValue = (isUnsigned ? right.AsStackValue() : right).ToDouble();
                    return new DoubleValue(leftValue % rightValue);
                }
            // Pointer type codes land here, so a pointer remainder is rejected.
            default:
                throw new InvalidOperationException();
        }
    }
}
