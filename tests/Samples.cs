/*
 * Holds small methods and helper types that the tests run both directly and through the
 * interpreter so the results can be compared. Each method exercises a narrow group of operations,
 * from branches and arithmetic to conversions, struct copies, references, pointers and delegates.
 * Many pack several partial results into one number at separate decimal places or bits, so a wrong
 * step shows as a wrong digit. Fields changes Counter's static fields, and DayAfter reads Start
 * and Origin.
 */
using System;

// The small methods that the tests run through the interpreter.
public static class Samples
{
    private static readonly DateTime Start = new DateTime(2020, 1, 1);
    private static readonly Point Origin = new Point(1, 2);

    public static int Pick(int first, int second, bool takeSecond)
    {
        int a = first;
        int b = second;
        int result = a;
        if (takeSecond)
        {
            result = b;
        }
        return result;
    }

    public static int Score(int day)
    {
        switch (day)
        {
            case 0: return 10;
            case 1: return 11;
            case 2: return 12;
            case 3: return 13;
            default: return -1;
        }
    }

    /// <summary>
    /// With -17 and 5: -12 * -22 is 264, which divided by 5 truncates to 52, and -17 % 5 is -2,
    /// giving 50; b of 0 throws.
    /// </summary>
    public static int IntMath(int a, int b)
    {
        return (a + b) * (a - b) / b + a % b;
    }

    public static long LongMath(long a, long b)
    {
        return (a + b) * (a - b) / b + a % b;
    }

    public static double DoubleMath(double a, double b)
    {
        return (a + b) * (a - b) / b;
    }

    /// <summary>
    /// Only the first part is checked, so a of 0 throws when 0 - b goes below zero; the outer
    /// additions wrap instead, as 3999999999 + 1000000000 does for 2000000000 and 2.
    /// </summary>
    public static uint UnsignedMath(uint a, uint b)
    {
        return checked(a * b - b + 1u) + a / b + a % b;
    }

    /// <summary>
    /// With -7 and 9: 2 - (-63) gives 65.
    /// </summary>
    public static int CheckedMath(int a, int b)
    {
        return checked(a + b - a * b);
    }

    public static double Remainder(double a, double b)
    {
        return a % b;
    }

    public static float FloatRemainder(float a, float b)
    {
        return a % b;
    }

    /// <summary>
    /// Both multiplications happen in float; only the final product widens to double.
    /// </summary>
    public static double FloatProduct(float a, float b, float c)
    {
        return a * b * c;
    }

    /// <summary>
    /// The uint cast makes &gt;&gt; 28 a logical shift, so -8 gives 15, while a &gt;&gt; 1 stays
    /// arithmetic and gives -4.
    /// </summary>
    public static int IntBits(int a, int b)
    {
        return ((a & b) | (a ^ b)) + (~a << 3) + (a >> 1) + (int)((uint)a >> 28) - -b;
    }

    public static long LongBits(long a, long b)
    {
        return ((a & b) | (a ^ b)) + (~a << 33) + (a >> 1) + (long)((ulong)a >> 60) - -b;
    }

    public static double Negative(double a)
    {
        return -a;
    }

    /// <summary>
    /// For -1 and 2 the signed tests set 1, 4 and 32, but as ulong -1 is the largest value, so 128
    /// replaces 64, giving 165.
    /// </summary>
    public static int Relations(long a, long b)
    {
        int result = 0;
        if (a < b) result |= 1;
        if (a > b) result |= 2;
        if (a <= b) result |= 4;
        if (a >= b) result |= 8;
        if (a == b) result |= 16;
        if (a != b) result |= 32;
        if ((ulong)a < (ulong)b) result |= 64;
        if ((ulong)a >= (ulong)b) result |= 128;
        return result;
    }

    /// <summary>
    /// With -1, 2, 1.5, 2.5: 1 for less, 8 since (uint)-1 is 4294967295, and 32 for doubleLess,
    /// giving 41.
    /// </summary>
    public static int Flags(int a, int b, double c, double d)
    {
        bool less = a < b;
        bool greater = a > b;
        bool same = a == b;
        bool unsignedGreater = (uint)a > (uint)b;
        bool unsignedLess = (uint)a < (uint)b;
        bool doubleLess = c < d;
        return (less ? 1 : 0) + (greater ? 2 : 0) + (same ? 4 : 0) + (unsignedGreater ? 8 : 0)
            + (unsignedLess ? 16 : 0) + (doubleLess ? 32 : 0);
    }

    /// <summary>
    /// A NaN makes every ordered comparison false: only !(a &gt;= b) holds, so the result is 2.
    /// </summary>
    public static int Unordered(double a, double b)
    {
        int result = 0;
        if (a < b) result |= 1;
        if (!(a >= b)) result |= 2;
        bool less = a < b;
        bool atMost = a <= b;
        return result + (less ? 4 : 0) + (atMost ? 8 : 0);
    }

    /// <summary>
    /// Narrowing keeps low bits: -200 gives 56 as sbyte and byte, 70000 gives 4464 as short and
    /// ushort, and (int)-3.75 truncates to -3.
    /// </summary>
    public static double Conversions(int a, long b, double c)
    {
        return (sbyte)a + (byte)a + (short)b + (ushort)b + (int)c + (uint)a + (long)c + (double)(ulong)b
            + (float)c + (double)(uint)a + (nint)a + (double)(nuint)b;
    }

    /// <summary>
    /// Every cast is checked: 200 fits a byte, while 300 throws.
    /// </summary>
    public static long CheckedConversions(int a, long b, double c, uint d)
    {
        return checked((byte)a + (sbyte)b + (int)c + (long)d + (int)d + (ushort)(uint)a + (nint)c);
    }

    public static long CheckedLong(float value)
    {
        return checked((long)value);
    }

    public static string Greet(string name)
    {
        return "Hello, " + name;
    }

    public static Type TypeToken()
    {
        return typeof(Counter);
    }

    /// <summary>
    /// "42" gives 42 * 2 + 2 = 86 through the out argument; unparsable text gives -1.
    /// </summary>
    public static int ParseTwice(string text)
    {
        return int.TryParse(text, out int value) ? value * 2 + text.Length : -1;
    }

    /// <summary>
    /// An empty value's GetValueOrDefault is 0, so null gives -1.
    /// </summary>
    public static int NullableSum(int? value)
    {
        return value.HasValue ? value.GetValueOrDefault() + 1 : value.GetValueOrDefault() - 1;
    }

    public static int Coalesce(int? value)
    {
        return value ?? -7;
    }

    public static int NullableValue(int? value)
    {
        return value.Value;
    }

    public static int Build(int a, int b)
    {
        Counter counter = new Counter(a);
        Point point = new Point(a, b);
        Point empty = default;
        return counter.Value * 100 + point.X + point.Y + empty.X + new Point(b, a).X * 1000;
    }

    /// <summary>
    /// Assignment, unboxing and reading through alias each copy, so with 1 and 2 only first and
    /// boxed keep their values: 10000 + 2000 + 100 (99 grown) + 200 + 8 = 12308.
    /// </summary>
    public static int CopyStruct(int a, int b)
    {
        Point first = new Point(a, b);
        Point second = first;
        second.X = 99;
        second.Grow(1);
        object boxed = first;
        Point unboxed = (Point)boxed;
        unboxed.Y = 7;
        ref Point alias = ref first;
        Point third = alias;
        third.X = 8;
        return first.X * 10000 + first.Y * 1000 + second.X + ((Point)boxed).Y * 100 + third.X;
    }

    /// <summary>
    /// point is a copy, so 1 gives 2 while the caller's value keeps X of 1.
    /// </summary>
    public static int Grown(Point point)
    {
        point.Grow(1);
        return point.X;
    }

    /// <summary>
    /// Writes through the field and array elements stay: 3 leaves Position at (4, 1), points[1].Y
    /// at 5 and points[2].X at 3, giving 41053.
    /// </summary>
    public static int WriteThroughReferences(int a)
    {
        Holder holder = new Holder();
        holder.Position.X = a;
        holder.Position.Grow(1);
        Point[] points = new Point[3];
        points[1].Y = a;
        points[1].Y += 2;
        points[2].Grow(a);
        return holder.Position.X * 10000 + holder.Position.Y * 1000 + points[1].Y * 10 + points[2].X;
    }

    /// <summary>
    /// 4 days gives a Day of 5 and Origin.Sum() is 3, so the result is 305.
    /// </summary>
    public static int DayAfter(int days)
    {
        return Start.AddDays(days).Day + Origin.Sum() * 100;
    }

    /// <summary>
    /// 7 leaves Ticks 9, Value 8 and Total 15, packed as 908015.
    /// </summary>
    public static int Fields(int a)
    {
        Counter counter = new Counter(0);
        counter.Value = a;
        Counter.Total = a * 2;
        Increment(ref counter.Value);
        Increment(ref Counter.Total);
        Counter.Ticks = a;
        Counter.Ticks += 2;
        return Counter.Ticks * 100000 + counter.Value * 1000 + Counter.Total;
    }

    public static void Increment(ref int value)
    {
        value++;
    }

    /// <summary>
    /// The ref write makes values[0] 100, so with 7 the loop adds 500, 1, 20, 9, 80, 25 and 108 to
    /// the 2 from "bc", giving 745.
    /// </summary>
    public static int FillAndSum(int count)
    {
        int[] values = new int[count];
        for (int i = 0; i < values.Length; i++)
        {
            values[i] = i * i;
        }
        ref int first = ref values[0];
        first += 100;
        int[] weights = { 3, 1, 4, 1, 5, 9 };
        string[] words = new string[] { "a", "bc" };
        int sum = words[1].Length;
        foreach (int value in values)
        {
            sum += value * weights[value % 6];
        }
        return sum;
    }

    public static int At(int[] values, int index)
    {
        return values[index];
    }

    public static string Text<T>(T[] items, int index)
    {
        return items[index].ToString();
    }

    /// <summary>
    /// 7 and Green give 7 + 5 + 20 + 100 + 1000 = 1132.
    /// </summary>
    public static int Boxing(int value, Color color)
    {
        object boxedValue = value;
        object boxedColor = color;
        object boxedPoint = new Point(value, 2);
        int result = (int)boxedValue + (int)(Color)boxedColor + ((Point)boxedPoint).Y * 10;
        if (boxedValue is int)
        {
            result += 100;
        }
        if (boxedColor is Color)
        {
            result += 1000;
        }
        if (boxedValue is string)
        {
            result += 10000;
        }
        return result;
    }

    /// <summary>
    /// Green is 5, so adding 1 on the underlying int gives 6, which is Blue.
    /// </summary>
    public static Color Next(Color color)
    {
        return color + 1;
    }

    public static string AsText(object value)
    {
        return (string)value;
    }

    public static int SwapLocals(int a, int b)
    {
        int x = a;
        int y = b;
        Swap(ref x, ref y);
        return x * 10 + y;
    }

    public static void Swap(ref int left, ref int right)
    {
        int kept = left;
        left = right;
        right = kept;
    }

    /// <summary>
    /// With 1, 0, 0, 7 the write sets element 1 to 50 and the pointer walk sums 58.
    /// </summary>
    public static unsafe int SumFixed(int[] values)
    {
        int sum = 0;
        fixed (int* start = values)
        {
            start[1] = 50;
            for (int* item = start; item < start + values.Length; item++)
            {
                sum += *item;
            }
        }
        return sum;
    }

    /// <summary>
    /// On a zeroed array element 0 gets X 5 and element 1 grows to (1, 8), so 5 + 80 + 500 + 1000 =
    /// 1585.
    /// </summary>
    public static unsafe int PointToStruct(Point[] items)
    {
        fixed (Point* start = items)
        {
            start->X = 5;
            start[1].Y = 7;
            start[1].Grow(1);
            return start->X + start[1].Y * 10 + (*start).X * 100 + items[1].X * 1000;
        }
    }

    /// <summary>
    /// -3 and 11 give -9 + 5 = -4.
    /// </summary>
    public static nint NativeMath(nint a, nuint b)
    {
        return a * 3 + (nint)(b / 2);
    }

    public static int Twice(int value)
    {
        return value * 2;
    }

    public static int CallTwice(int value)
    {
        Func<int, int> twice = Twice;
        return twice(value) + 1;
    }

    /// <summary>
    /// A dog uses Animal's 4 legs, a bird its own 2, and the square of side 4 adds 16.
    /// </summary>
    public static string Speak(bool dog)
    {
        Animal animal = dog ? new Dog() : new Bird();
        Func<string> speak = animal.Speak;
        Func<int> legs = animal.Legs;
        IShape shape = new Square(4);
        Func<int> area = shape.Area;
        return speak() + legs() + area();
    }
}

public abstract class Animal
{
    public abstract string Speak();

    public virtual int Legs()
    {
        return 4;
    }
}

public class Dog : Animal
{
    public override string Speak()
    {
        return "woof";
    }
}

public class Bird : Animal
{
    public override string Speak()
    {
        return "tweet";
    }

    public override int Legs()
    {
        return 2;
    }
}

public interface IShape
{
    int Area();
}

public class Square : IShape
{
    private readonly int side;

    public Square(int side)
    {
        this.side = side;
    }

    public int Area()
    {
        return side * side;
    }
}

public enum Color
{
    Red,
    Green = 5,
    Blue
}

public class Counter
{
    public static int Total;
    /// <summary>
    /// As a volatile field, its reads and writes carry the volatile. prefix.
    /// </summary>
    public static volatile int Ticks;
    public int Value;

    public Counter(int value)
    {
        Value = value;
    }
}

/// <summary>
/// Grow changes whichever instance it is called on, so copy or original decides CopyStruct, Grown
/// and WriteThroughReferences; Sum is readonly.
/// </summary>
public struct Point
{
    public int X;
    public int Y;

    public Point(int x, int y)
    {
        X = x;
        Y = y;
    }

    public readonly int Sum()
    {
        return X + Y;
    }

    public void Grow(int by)
    {
        X += by;
        Y += by;
    }
}

public class Holder
{
    public Point Position;
}
