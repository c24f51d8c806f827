/*
 * Implements the bitwise, shift, negation and ordering operations on Operand values. Each
 * operation picks a result width from the operands' TypeCode and wraps the outcome in IntValue,
 * Int64Value, FloatValue or DoubleValue. The binary bitwise operations take their width from
 * GetBinaryResultType, while the unary and shift operations go by the single operand's own type.
 * Types that are not handled throw InvalidOperationException.
 */
using System;

public partial class Arithmetic
{
	private Operand BitwiseXor(Operand left, Operand right)
	{
		// Integer widths combine the bits directly. Floating widths do not combine any bits: the
		// result is zero when pointers are not 4 bytes and NaN when they are. BitwiseOr and
		// BitwiseAnd follow the same pattern.
		switch (GetBinaryResultType(left, right))
		{
		case TypeCode.Int32:
			return new IntValue(left.ToInt32() ^ right.ToInt32());
		case TypeCode.Int64:
			return new Int64Value(left.ToInt64() ^ right.ToInt64());
		case TypeCode.Single:
			return new FloatValue(IntPtr.Size != 4 ? 0f : float.NaN);
		case TypeCode.Double:
			return new DoubleValue(IntPtr.Size != 4 ? 0d : double.NaN);
		default:
			throw new InvalidOperationException();
		}
	}

	private Operand BitwiseOr(Operand left, Operand right)
	{
		switch (GetBinaryResultType(left, right))
		{
		case TypeCode.Int32:
			return new IntValue(left.ToInt32() | right.ToInt32());
		case TypeCode.Int64:
			return new Int64Value(left.ToInt64() | right.ToInt64());
		case TypeCode.Single:
			return new FloatValue(IntPtr.Size != 4 ? 0f : float.NaN);
		case TypeCode.Double:
			return new DoubleValue(IntPtr.Size != 4 ? 0d : double.NaN);
		default:
			throw new InvalidOperationException();
		}
	}

	private Operand BitwiseAnd(Operand left, Operand right)
	{
		switch (GetBinaryResultType(left, right))
		{
		case TypeCode.Int32:
			return new IntValue(left.ToInt32() & right.ToInt32());
		case TypeCode.Int64:
			return new Int64Value(left.ToInt64() & right.ToInt64());
		case TypeCode.Single:
			return new FloatValue(IntPtr.Size != 4 ? 0f : float.NaN);
		case TypeCode.Double:
			return new DoubleValue(IntPtr.Size != 4 ? 0d : double.NaN);
		default:
			throw new InvalidOperationException();
		}
	}

	private int Compare(Operand left, Operand right, bool isUnsigned, int defaultResult)
	{
		// Only a type combination matched below replaces defaultResult. The final clamp then turns
		// any value into -1, 0 or 1, so a defaultResult of 5 returns 1.
		int result = defaultResult;
		TypeCode leftType = left.GetTypeCode();
		TypeCode rightType = right.GetTypeCode();
		// Object operands are compared by reference only. Equal references give 0; any other pair
		// gives -1 when right is non-null and 1 otherwise, so two distinct non-null objects always
		// give -1.
		if (leftType == TypeCode.Object || rightType == TypeCode.Object)
		{
			object leftValue = left.GetObjectValue();
			object rightValue = right.GetObjectValue();
			if (leftValue == rightValue)
			{
				return 0;
			}
			if (rightValue != null)
			{
				return -1;
			}
			return 1;
		}
		// The first type present in the order Double, Single, Int64, Int32 decides the comparison
		// width.
		if (leftType == TypeCode.Double || rightType == TypeCode.Double)
		{
			result = left.ToDouble().CompareTo(right.ToDouble());
		}
		else if (leftType == TypeCode.Single || rightType == TypeCode.Single)
		{
			result = left.ToSingle().CompareTo(right.ToSingle());
		}
		else if (leftType == TypeCode.Int64 || rightType == TypeCode.Int64)
		{
			result = isUnsigned
				? left.ToUInt64().CompareTo(right.ToUInt64())
				: left.ToInt64().CompareTo(right.ToInt64());
		}
		else if (leftType == TypeCode.Int32 || rightType == TypeCode.Int32)
		{
			// With isUnsigned set, the bits are read unsigned, so at Int32 the pair -1 and 1
			// compares 4294967295 with 1 and gives 1.
			result = isUnsigned
				? left.ToUInt32().CompareTo(right.ToUInt32())
				: left.ToInt32().CompareTo(right.ToInt32());
		}
		if (result < 0)
		{
			return -1;
		}
		if (result > 0)
		{
			return 1;
		}
		return 0;
	}

	private Operand BitwiseNot(Operand operand)
	{
		// Only integer types have a complement, so floating operands throw here instead of
		// yielding zero or NaN as the binary bitwise operations do.
		switch (operand.GetTypeCode())
		{
		case TypeCode.Int32:
			return new IntValue(~operand.ToInt32());
		case TypeCode.Int64:
			return new Int64Value(~operand.ToInt64());
		default:
			throw new InvalidOperationException();
		}
	}

	private Operand Negate(Operand operand)
	{
		switch (operand.GetTypeCode())
		{
		case TypeCode.Int32:
			return new IntValue(-operand.ToInt32());
		case TypeCode.Int64:
			return new Int64Value(-operand.ToInt64());
		case TypeCode.Single:
			return new FloatValue(-operand.ToSingle());
		case TypeCode.Double:
			return new DoubleValue(-operand.ToDouble());
		default:
			throw new InvalidOperationException();
		}
	}

	private Operand ShiftRight(Operand value, Operand count, bool isUnsigned)
	{
		switch (value.GetTypeCode())
		{
		case TypeCode.Int32:
			if (isUnsigned)
			{
				// Reading the value unsigned shifts in zeros, so -8 shifted by 1 gives 0x7FFFFFFC,
				// where the signed path gives -4. The count is masked to 0..31, so a count of 33
				// shifts by 1.
				return new IntValue((int)(value.ToUInt32() >> (count.ToInt32() & 31)));
			}
			return new IntValue(value.ToInt32() >> (count.ToInt32() & 31));
		case TypeCode.Int64:
			if (isUnsigned)
			{
				return new Int64Value((long)(value.ToUInt64() >> (count.ToInt32() & 63)));
			}
			return new Int64Value(value.ToInt64() >> (count.ToInt32() & 63));
		default:
			throw new InvalidOperationException();
		}
	}

	private Operand ShiftLeft(Operand value, Operand count)
	{
		switch (value.GetTypeCode())
		{
		case TypeCode.Int32:
			// Counts are masked as in ShiftRight, to 31 for Int32 and 63 for Int64. Only the
			// value's type sets the result width; the count's type does not.
			return new IntValue(value.ToInt32() << (count.ToInt32() & 31));
		case TypeCode.Int64:
			return new Int64Value(value.ToInt64() << (count.ToInt32() & 63));
		default:
			throw new InvalidOperationException();
		}
	}
}
