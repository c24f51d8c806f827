/*
 * Parses each command-line argument as a whole number from 0 to 40. It then runs SumOfSquares,
 * Describe and Fibonacci on each number through the Arithmetic interpreter instead of calling them
 * directly, and prints one line per method and number.
 */
using System;
using System.Reflection;

// Runs a few methods of its own through the interpreter on the numbers of its command line.
public static class Example
{
    public static long SumOfSquares(int count)
    {
        long sum = 0;
        for (int i = 1; i <= count; i++)
        {
            sum += (long)i * i;
        }
        return sum;
    }

    public static string Describe(int number)
    {
        return number + (number % 2 == 0 ? " is even" : " is odd");
    }

    public static int Fibonacci(int index)
    {
        // Two extra slots keep numbers[1] in range when index is 0. The loop is then skipped and
        // numbers[0], which is 0, is returned.
        int[] numbers = new int[index + 2];
        numbers[1] = 1;
        for (int i = 2; i <= index; i++)
        {
            numbers[i] = numbers[i - 1] + numbers[i - 2];
        }
        return numbers[index];
    }

    public static int Main(string[] arguments)
    {
        int[] numbers = new int[arguments.Length];
        for (int i = 0; i < arguments.Length; i++)
        {
            if (!int.TryParse(arguments[i], out numbers[i]) || numbers[i] < 0 || numbers[i] > 40)
            {
                // One bad argument empties the array, so the check below prints the usage, just as
                // it does when there are no arguments.
                numbers = new int[0];
                break;
            }
        }
        if (numbers.Length == 0)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- NUMBER... (whole numbers from 0 to 40)");
            return 2;
        }

        Arithmetic interpreter = new Arithmetic(typeof(Example).Module);
        foreach (int number in numbers)
        {
            foreach (string name in new[] { "SumOfSquares", "Describe", "Fibonacci" })
            {
                MethodInfo method = typeof(Example).GetMethod(name);
                object result = interpreter.Invoke(method, null, new object[] { number });
                Console.WriteLine(name + "(" + number + ") = " + result);
            }
        }
        return 0;
    }
}
