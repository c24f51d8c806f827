using System.Reflection;

// Runs a method of Samples through the interpreter's public start.
internal static class Interpreted
{
    public static object Run(string name, params object[] arguments)
    {
        MethodInfo method = typeof(Samples).GetMethod(name);
        return new Arithmetic(typeof(Samples).Module).Invoke(method, null, arguments);
    }
}
