using System;

// The small methods that the tests run through the interpreter.
public static class Samples
{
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
}
