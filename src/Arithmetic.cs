/*
 * Evaluates the IL binary arithmetic operations add, subtract, multiply, divide and remainder over
 * interpreter operands. Add, Subtract, Multiply and Divide first ask GetBinaryResultType for a
 * result type code. They then read both operands at that width, apply the operator signed or
 * unsigned, and wrap the result in IntValue, Int64Value, FloatValue, DoubleValue or PointerValue.
 * Add and Subtract also honour an overflow-check flag and rebuild a boxed pointer when exactly one
 * operand is a pointer. Remainder instead branches on the left operand's type code alone.
 */
using System;
using System.Reflection;

public partial class Arithmetic
{
    /// <summary>
    /// The result type of an IL binary numeric operation: Int32 and Int64 (a native int) give
    /// Int64, Single and Double give Double, a pointer (UInt32 or UInt64) with an integer gives the
    /// pointer, and two pointers give the signed integer of their width. Any other pair throws.
    /// </summary>
    private static TypeCode GetBinaryResultType(Operand left, Operand right)
    {
        TypeCode leftType = left.GetTypeCode();
        TypeCode rightType = right.GetTypeCode();
        // Only Int32 and Int64 count as integers here, and pointers report UInt32 or UInt64, so
        // the integer and pointer flags never both hold for one operand.
        bool leftInteger = leftType == TypeCode.Int32 || leftType == TypeCode.Int64;
        bool rightInteger = rightType == TypeCode.Int32 || rightType == TypeCode.Int64;
        bool leftPointer = IsPointerCode(leftType);
        bool rightPointer = IsPointerCode(rightType);
        if (leftInteger && rightInteger)
        {
            // Equal codes keep their width, while a mix such as Int32 with Int64 widens to Int64.
            return leftType == rightType ? leftType : TypeCode.Int64;
        }
        if ((leftType == TypeCode.Single || leftType == TypeCode.Double) && (rightType == TypeCode.Single || rightType == TypeCode.Double))
        {
            // Single with Single stays Single, and Single with Double gives Double.
            return leftType == rightType ? leftType : TypeCode.Double;
        }
        if (leftPointer && rightPointer)
        {
            // The left operand's width alone picks the result: two UInt32 pointers give Int32, and
            // a UInt64 left pointer gives Int64 whatever the right pointer is.
            return leftType == TypeCode.UInt32 ? TypeCode.Int32 : TypeCode.Int64;
        }
        if (leftPointer && rightInteger)
        {
            // Pointer with integer keeps the pointer code, so a UInt64 pointer with an Int32 gives
            // UInt64.
            return leftType;
        }
        if (leftInteger && rightPointer)
        {
            return rightType;
        }
        // Reached for mixed pairs such as Int32 with Double or a pointer with a float, and for any
        // other type code such as Boolean.
        throw new InvalidOperationException();
    }

    /// <summary>
    /// A pointer (PointerValue) reports the unsigned code of its width.
    /// </summary>
    private static bool IsPointerCode(TypeCode code)
    {
        return code == TypeCode.UInt32 || code == TypeCode.UInt64;
    }

    private unsafe Operand Add(Operand left, Operand right, bool checkOverflow, bool unsigned)
    {
        // Two pointers arrive here as Int32 or Int64 and are added as plain integers, not rebuilt
        // as a pointer.
        TypeCode resultType = GetBinaryResultType(left, right);
        switch (resultType)
        {
            case TypeCode.Int32:
            {
                int result;
                // With unsigned set, the bits are read as uint so that the checked form detects an
                // unsigned carry rather than a signed overflow.
                if (unsigned)
                {
                    uint a = left.ToUInt32();
                    uint b = right.ToUInt32();
                    // In the checked form, an unsigned carry such as 4294967295 + 1 throws
                    // OverflowException.
                    result = (int)(checkOverflow ? checked(a + b) : unchecked(a + b));
                }
                else
                {
                    int a = left.ToInt32();
                    int b = right.ToInt32();
                    // Signed checked overflow, such as 2147483647 + 1, throws OverflowException,
                    // and the unchecked form wraps it to -2147483648.
                    result = checkOverflow ? checked(a + b) : unchecked(a + b);
                }
                return new IntValue(result);
            }
            // One operand is a 32-bit pointer and the other an integer, so the offset is the sum
            // of both operands read as 32-bit values, giving a new absolute address.
            case TypeCode.UInt32:
            {
                int offset;
                if (unsigned)
                {
                    uint a = left.ToUInt32();
                    uint b = right.ToUInt32();
                    offset = (int)(checkOverflow ? checked(a + b) : unchecked(a + b));
                }
                else
                {
                    int a = left.ToInt32();
                    int b = right.ToInt32();
                    offset = checkOverflow ? checked(a + b) : unchecked(a + b);
                }
                // Picks whichever operand carries the pointer code: for Int32 plus pointer, left's
                // Int32 differs from UInt32, so right is cast to PointerValue.
                PointerValue pointer = left.GetTypeCode() != resultType ? (PointerValue)right : (PointerValue)left;
                IntPtr address = new IntPtr(offset);
                // Pointer.Box takes an unsafe void* and a pointer Type, so the result keeps the
                // pointer operand's CLR pointer type.
                object boxed = Pointer.Box(address.ToPointer(), pointer.GetClrType());
                return new PointerValue(boxed, pointer.GetClrType());
            }
            case TypeCode.Int64:
            {
                long result;
                if (unsigned)
                {
                    ulong a = left.ToUInt64();
                    ulong b = right.ToUInt64();
                    // In the checked form, 18446744073709551615 + 1 read as ulong throws
                    // OverflowException.
                    result = (long)(checkOverflow ? checked(a + b) : unchecked(a + b));
                }
                else
                {
                    long a = left.ToInt64();
                    long b = right.ToInt64();
                    result = checkOverflow ? checked(a + b) : unchecked(a + b);
                }
                return new Int64Value(result);
            }
            // Same as the 32-bit pointer case but with 64-bit offsets. In a 32-bit process, new
            // IntPtr(long) throws OverflowException for an offset outside the int range.
            case TypeCode.UInt64:
            {
                long offset;
                if (unsigned)
                {
                    ulong a = left.ToUInt64();
                    ulong b = right.ToUInt64();
                    offset = (long)(checkOverflow ? checked(a + b) : unchecked(a + b));
                }
                else
                {
                    long a = left.ToInt64();
                    long b = right.ToInt64();
                    offset = checkOverflow ? checked(a + b) : unchecked(a + b);
                }
                PointerValue pointer = left.GetTypeCode() != resultType ? (PointerValue)right : (PointerValue)left;
                IntPtr address = new IntPtr(offset);
                object boxed = Pointer.Box(address.ToPointer(), pointer.GetClrType());
                return new PointerValue(boxed, pointer.GetClrType());
            }
            case TypeCode.Single:
            {
                // With unsigned set, each operand passes through ToUnsigned before ToSingle. Float
                // addition has no overflow check and yields infinity instead.
                float a = (unsigned ? left.ToUnsigned() : left).ToSingle();
                float b = (unsigned ? right.ToUnsigned() : right).ToSingle();
                return new FloatValue(a + b);
            }
            case TypeCode.Double:
            {
                double a = (unsigned ? left.ToUnsigned() : left).ToDouble();
                double b = (unsigned ? right.ToUnsigned() : right).ToDouble();
                return new DoubleValue(a + b);
            }
            default:
                // GetBinaryResultType returns only the six codes handled above and throws for
                // anything else.
                throw new InvalidOperationException();
        }
    }

    private unsafe Operand Subtract(Operand left, Operand right, bool checkOverflow, bool unsigned)
    {
        // Subtract mirrors Add case by case with the operator changed. Pointer minus pointer
        // arrives as Int32 or Int64 and gives the plain difference of their values.
        TypeCode resultType = GetBinaryResultType(left, right);
        switch (resultType)
        {
            case TypeCode.Int32:
            {
                int result;
                if (unsigned)
                {
                    uint a = left.ToUInt32();
                    uint b = right.ToUInt32();
                    // Checked unsigned subtraction throws when b exceeds a, for example 0 - 1.
                    // Unchecked, the same subtraction wraps to 4294967295 before the cast.
                    result = (int)(checkOverflow ? checked(a - b) : unchecked(a - b));
                }
                else
                {
                    int a = left.ToInt32();
                    int b = right.ToInt32();
                    result = checkOverflow ? checked(a - b) : unchecked(a - b);
                }
                return new IntValue(result);
            }
            case TypeCode.UInt32:
            {
                int offset;
                if (unsigned)
                {
                    uint a = left.ToUInt32();
                    uint b = right.ToUInt32();
                    offset = (int)(checkOverflow ? checked(a - b) : unchecked(a - b));
                }
                else
                {
                    int a = left.ToInt32();
                    int b = right.ToInt32();
                    offset = checkOverflow ? checked(a - b) : unchecked(a - b);
                }
                // For integer minus pointer, the pointer comes from right, so the offset is the
                // integer minus the pointer value.
                PointerValue pointer = left.GetTypeCode() != resultType ? (PointerValue)right : (PointerValue)left;
                IntPtr address = new IntPtr(offset);
                object boxed = Pointer.Box(address.ToPointer(), pointer.GetClrType());
                return new PointerValue(boxed, pointer.GetClrType());
            }
            case TypeCode.Int64:
            {
                long result;
                if (unsigned)
                {
                    ulong a = left.ToUInt64();
                    ulong b = right.ToUInt64();
                    result = (long)(checkOverflow ? checked(a - b) : unchecked(a - b));
                }
                else
                {
                    long a = left.ToInt64();
                    long b = right.ToInt64();
                    result = checkOverflow ? checked(a - b) : unchecked(a - b);
                }
                return new Int64Value(result);
            }
            case TypeCode.UInt64:
            {
                long offset;
                if (unsigned)
                {
                    ulong a = left.ToUInt64();
                    ulong b = right.ToUInt64();
                    offset = (long)(checkOverflow ? checked(a - b) : unchecked(a - b));
                }
                else
                {
                    long a = left.ToInt64();
                    long b = right.ToInt64();
                    offset = checkOverflow ? checked(a - b) : unchecked(a - b);
                }
                // Same operand choice as the 32-bit case, applied to a 64-bit pointer.
                PointerValue pointer = left.GetTypeCode() != resultType ? (PointerValue)right : (PointerValue)left;
                IntPtr address = new IntPtr(offset);
                object boxed = Pointer.Box(address.ToPointer(), pointer.GetClrType());
                return new PointerValue(boxed, pointer.GetClrType());
            }
            case TypeCode.Single:
            {
                float a = (unsigned ? left.ToUnsigned() : left).ToSingle();
                float b = (unsigned ? right.ToUnsigned() : right).ToSingle();
                return new FloatValue(a - b);
            }
            case TypeCode.Double:
            {
                double a = (unsigned ? left.ToUnsigned() : left).ToDouble();
                double b = (unsigned ? right.ToUnsigned() : right).ToDouble();
                return new DoubleValue(a - b);
            }
            default:
                throw new InvalidOperationException();
        }
    }

    private Operand Multiply(Operand left, Operand right, bool checkOverflow, bool unsigned)
    {
        // There are no pointer cases here: a pointer with an integer yields UInt32 or UInt64 and
        // falls to the default throw, while two pointers multiply as Int32 or Int64.
        TypeCode resultType = GetBinaryResultType(left, right);
        switch (resultType)
        {
            case TypeCode.Int32:
            {
                int result;
                if (unsigned)
                {
                    uint a = left.ToUInt32();
                    uint b = right.ToUInt32();
                    // Checked, 65536u * 65536u overflows and throws; unchecked, it wraps to 0.
                    result = (int)(checkOverflow ? checked(a * b) : unchecked(a * b));
                }
                else
                {
                    int a = left.ToInt32();
                    int b = right.ToInt32();
                    result = checkOverflow ? checked(a * b) : unchecked(a * b);
                }
                return new IntValue(result);
            }
            case TypeCode.Int64:
            {
                long result;
                if (unsigned)
                {
                    ulong a = left.ToUInt64();
                    ulong b = right.ToUInt64();
                    result = (long)(checkOverflow ? checked(a * b) : unchecked(a * b));
                }
                else
                {
                    long a = left.ToInt64();
                    long b = right.ToInt64();
                    // Checked, long.MaxValue * 2 throws OverflowException; unchecked, it wraps to
                    // -2.
                    result = checkOverflow ? checked(a * b) : unchecked(a * b);
                }
                return new Int64Value(result);
            }
            case TypeCode.Single:
            {
                float a = (unsigned ? left.ToUnsigned() : left).ToSingle();
                float b = (unsigned ? right.ToUnsigned() : right).ToSingle();
                return new FloatValue(a * b);
            }
            case TypeCode.Double:
            {
                double a = (unsigned ? left.ToUnsigned() : left).ToDouble();
                double b = (unsigned ? right.ToUnsigned() : right).ToDouble();
                return new DoubleValue(a * b);
            }
            default:
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Divide takes no overflow flag. Integer division truncates toward zero and a zero integer
    /// divisor throws DivideByZeroException, while float division by zero gives infinity or NaN.
    /// </summary>
    private Operand Divide(Operand left, Operand right, bool unsigned)
    {
        TypeCode resultType = GetBinaryResultType(left, right);
        switch (resultType)
        {
            case TypeCode.Int32:
            {
                int result;
                if (unsigned)
                {
                    uint a = left.ToUInt32();
                    uint b = right.ToUInt32();
                    // Reading the bits as unsigned changes the quotient of negative values: -4 / 2
                    // becomes 4294967292 / 2, which is 2147483646, where the signed form gives -2.
                    result = (int)(a / b);
                }
                else
                {
                    int a = left.ToInt32();
                    int b = right.ToInt32();
                    // Signed division truncates toward zero, so -7 / 2 gives -3.
                    result = a / b;
                }
                return new IntValue(result);
            }
            case TypeCode.Int64:
            {
                long result;
                if (unsigned)
                {
                    ulong a = left.ToUInt64();
                    ulong b = right.ToUInt64();
                    // At 64 bits, -4 read as ulong is 18446744073709551612, and dividing by 2
                    // gives 9223372036854775806.
                    result = (long)(a / b);
                }
                else
                {
                    long a = left.ToInt64();
                    long b = right.ToInt64();
                    result = a / b;
                }
                return new Int64Value(result);
            }
            case TypeCode.Single:
            {
                float a = (unsigned ? left.ToUnsigned() : left).ToSingle();
                float b = (unsigned ? right.ToUnsigned() : right).ToSingle();
                return new FloatValue(a / b);
            }
            case TypeCode.Double:
            {
                double a = (unsigned ? left.ToUnsigned() : left).ToDouble();
                double b = (unsigned ? right.ToUnsigned() : right).ToDouble();
                return new DoubleValue(a / b);
            }
            default:
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// The branch follows only the left operand's type code, and the right operand is converted to
    /// that width. Float operands give the floating-point remainder, whose sign follows the dividend.
    /// </summary>
    private Operand Remainder(Operand left, Operand right, bool unsigned)
    {
        switch (left.GetTypeCode())
        {
            // Because only the left code is checked, a pointer on the left falls to the default
            // throw, and an Int32 dividend with an Int64 divisor is reduced at 32 bits.
            case TypeCode.Int32:
                if (unsigned)
                {
                    uint a = left.ToUInt32();
                    uint b = right.ToUInt32();
                    return new IntValue((int)(a % b));
                }
                // The signed remainder takes the dividend's sign, so -7 % 3 gives -1, while
                // unsigned -7 reads as 4294967289 and gives 0. A zero divisor throws
                // DivideByZeroException.
                return new IntValue(left.ToInt32() % right.ToInt32());
            case TypeCode.Int64:
                if (unsigned)
                {
                    ulong a = left.ToUInt64();
                    ulong b = right.ToUInt64();
                    return new Int64Value((long)(a % b));
                }
                // The 64-bit form follows the same sign rule: -7L % 3L gives -1.
                return new Int64Value(left.ToInt64() % right.ToInt64());
            case TypeCode.Single:
            {
                float a = (unsigned ? left.ToUnsigned() : left).ToSingle();
                float b = (unsigned ? right.ToUnsigned() : right).ToSingle();
                // The float remainder by zero gives NaN, and 5.5 % 2 gives 1.5.
                return new FloatValue(a % b);
            }
            case TypeCode.Double:
            {
                double a = (unsigned ? left.ToUnsigned() : left).ToDouble();
                double b = (unsigned ? right.ToUnsigned() : right).ToDouble();
                return new DoubleValue(a % b);
            }
            default:
                // Pointer codes and any other non-numeric left type end here.
                throw new InvalidOperationException();
        }
    }
}
