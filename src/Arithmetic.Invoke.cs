using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

public partial class Arithmetic
{
    private static readonly Dictionary<short, OpCode> opCodes = ReadOpCodes();

    /// <summary>
    /// The evaluation stack of the method that runs on this thread.
    /// </summary>
    [ThreadStatic]
    private static Stack<Operand> stack;

    private readonly Module module;
    private readonly Dictionary<int, object> constantCache;

    /// <summary>
    /// The module resolves the metadata tokens of the methods that Invoke runs.
    /// </summary>
    public Arithmetic(Module module)
    {
        this.module = module;
        this.constantCache = new Dictionary<int, object>();
    }

    /// <summary>
    /// Runs the IL of method with the given instance (null for a static method) and arguments, and
    /// returns its result, or null for a void method. ref and out arguments are written back into
    /// arguments.
    /// </summary>
    public object Invoke(MethodBase method, object instance, object[] arguments)
    {
        ParameterInfo[] parameters = method.GetParameters();
        int first = method.IsStatic ? 0 : 1;
        Type[] argumentTypes = new Type[parameters.Length + first];
        Operand[] argumentValues = new Operand[argumentTypes.Length];
        if (!method.IsStatic)
        {
            // A value type's this is a reference to the instance.
            Type type = method.DeclaringType;
            argumentTypes[0] = type.IsValueType ? type.MakeByRefType() : type;
            argumentValues[0] = type.IsValueType ? new HandleRef(WrapValue(instance, type)) : WrapValue(instance, type);
        }
        for (int index = 0; index < parameters.Length; index++)
        {
            Type type = parameters[index].ParameterType;
            argumentTypes[index + first] = type;
            argumentValues[index + first] = type.IsByRef
                ? new HandleRef(WrapValue(arguments[index], type.GetElementType()))
                : WrapValue(arguments[index], type);
        }

        MethodBody body = method.GetMethodBody();
        Type[] localTypes = new Type[body.LocalVariables.Count];
        Operand[] locals = new Operand[localTypes.Length];
        foreach (LocalVariableInfo local in body.LocalVariables)
        {
            localTypes[local.LocalIndex] = local.LocalType;
            locals[local.LocalIndex] = WrapValue(null, local.LocalType);
        }

        Stack<Operand> callerStack = stack;
        stack = new Stack<Operand>();
        try
        {
            Type returnType = method is MethodInfo info ? info.ReturnType : typeof(void);
            object result = Run(body.GetILAsByteArray(), argumentValues, argumentTypes, locals, localTypes, returnType);
            for (int index = 0; index < parameters.Length; index++)
            {
                if (parameters[index].ParameterType.IsByRef)
                {
                    arguments[index] = argumentValues[index + first].GetObjectValue();
                }
            }
            return result;
        }
        finally
        {
            stack = callerStack;
        }
    }

    private Operand PopValue()
    {
        return stack.Pop();
    }

    private static Dictionary<short, OpCode> ReadOpCodes()
    {
        Dictionary<short, OpCode> result = new Dictionary<short, OpCode>();
        foreach (FieldInfo field in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
        {
            OpCode opCode = (OpCode)field.GetValue(null);
            result[opCode.Value] = opCode;
        }
        return result;
    }

    private object Run(byte[] code, Operand[] arguments, Type[] argumentTypes, Operand[] locals, Type[] localTypes, Type returnType)
    {
        int position = 0;
        while (true)
        {
            short value = code[position++];
            if (value == 0xFE)
            {
                value = (short)(0xFE00 | code[position++]);
            }
            OpCode opCode = opCodes[value];

            // The operand; a branch's is its absolute target.
            long operand = 0;
            int[] targets = null;
            switch (opCode.OperandType)
            {
                case OperandType.ShortInlineBrTarget:
                    operand = position + 1 + (sbyte)code[position];
                    position += 1;
                    break;
                case OperandType.ShortInlineI:
                    operand = opCode == OpCodes.Ldc_I4_S ? (sbyte)code[position] : code[position];
                    position += 1;
                    break;
                case OperandType.ShortInlineVar:
                    operand = code[position];
                    position += 1;
                    break;
                case OperandType.InlineVar:
                    operand = BitConverter.ToUInt16(code, position);
                    position += 2;
                    break;
                case OperandType.InlineBrTarget:
                    operand = position + 4 + BitConverter.ToInt32(code, position);
                    position += 4;
                    break;
                case OperandType.InlineI8:
                case OperandType.InlineR:
                    operand = BitConverter.ToInt64(code, position);
                    position += 8;
                    break;
                case OperandType.InlineSwitch:
                    targets = new int[BitConverter.ToInt32(code, position)];
                    int next = position + 4 + 4 * targets.Length;
                    for (int index = 0; index < targets.Length; index++)
                    {
                        targets[index] = next + BitConverter.ToInt32(code, position + 4 + 4 * index);
                    }
                    position = next;
                    break;
                case OperandType.InlineNone:
                    break;
                default:
                    operand = BitConverter.ToInt32(code, position);
                    position += 4;
                    break;
            }

            // The short forms run as the long ones: ldloc.s and ldloc.1 as ldloc, ldc.i4.2 as ldc.i4.
            string name = opCode.Name;
            if (name.EndsWith(".s", StringComparison.Ordinal))
            {
                name = name.Substring(0, name.Length - 2);
            }
            int dot = name.LastIndexOf('.');
            if (dot > 0 && (name.StartsWith("ldarg.", StringComparison.Ordinal) || name.StartsWith("ldloc.", StringComparison.Ordinal)
                || name.StartsWith("stloc.", StringComparison.Ordinal) || name.StartsWith("ldc.i4.", StringComparison.Ordinal)))
            {
                string suffix = name.Substring(dot + 1);
                operand = suffix == "m1" ? -1 : int.Parse(suffix);
                name = name.Substring(0, dot);
            }

            switch (name)
            {
                case "nop":
                    break;
                case "ldarg":
                    stack.Push(arguments[operand].Clone().AsNumeric());
                    break;
                case "starg":
                    Store(arguments, argumentTypes, (int)operand, PopValue());
                    break;
                case "ldloc":
                    stack.Push(locals[operand].Clone().AsNumeric());
                    break;
                case "stloc":
                    Store(locals, localTypes, (int)operand, PopValue());
                    break;
                case "ldc.i4":
                    stack.Push(new IntValue((int)operand));
                    break;
                case "ldc.i8":
                    stack.Push(new Int64Value(operand));
                    break;
                case "ldc.r4":
                    stack.Push(new FloatValue(BitConverter.Int32BitsToSingle((int)operand)));
                    break;
                case "ldc.r8":
                    stack.Push(new DoubleValue(BitConverter.Int64BitsToDouble(operand)));
                    break;
                case "ldnull":
                    stack.Push(new ObjectValue(null));
                    break;
                case "dup":
                    stack.Push(stack.Peek().Clone());
                    break;
                case "pop":
                    PopValue();
                    break;
                case "ret":
                    return returnType == typeof(void) ? null : WrapValue(PopValue(), returnType).GetObjectValue();
                case "br":
                    position = (int)operand;
                    break;
                case "brtrue":
                case "brfalse":
                    if (PopValue().ToBoolean() == (name == "brtrue"))
                    {
                        position = (int)operand;
                    }
                    break;
                case "switch":
                {
                    uint index = PopValue().ToUInt32();
                    if (index < targets.Length)
                    {
                        position = targets[index];
                    }
                    break;
                }
                default:
                    throw new NotSupportedException(opCode.Name);
            }
        }
    }

    /// <summary>
    /// Writes a value into an argument or a local in place, so that references to it see the
    /// write. A ref local or argument takes the reference itself.
    /// </summary>
    private void Store(Operand[] slots, Type[] types, int index, Operand value)
    {
        if (types[index].IsByRef)
        {
            slots[index] = value;
        }
        else
        {
            slots[index].SetObjectValue(WrapValue(value, types[index]).GetObjectValue());
        }
    }
}
