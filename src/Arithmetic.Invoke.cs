using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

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
                : WrapValue(arguments[index], type).Clone();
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
                // The prefixes only tell the JIT about the next opcode, which does the work. After
                // constrained., the instance below the arguments is a reference, which Call reads through.
                case "volatile.":
                case "readonly.":
                case "constrained.":
                    break;
                case "ldarg":
                    stack.Push(arguments[operand].Clone().AsNumeric());
                    break;
                case "ldarga":
                    stack.Push(new HandleRef(arguments[operand]));
                    break;
                case "starg":
                    Store(arguments, argumentTypes, (int)operand, PopValue());
                    break;
                case "ldloca":
                    stack.Push(new HandleRef(locals[operand]));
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
                case "beq":
                case "bne.un":
                case "bge":
                case "bge.un":
                case "bgt":
                case "bgt.un":
                case "ble":
                case "ble.un":
                case "blt":
                case "blt.un":
                {
                    Operand right = PopValue();
                    if (Holds(name, PopValue(), right))
                    {
                        position = (int)operand;
                    }
                    break;
                }
                case "ceq":
                case "cgt":
                case "cgt.un":
                case "clt":
                case "clt.un":
                {
                    Operand right = PopValue();
                    stack.Push(new IntValue(Holds(name, PopValue(), right) ? 1 : 0));
                    break;
                }
                case "add":
                case "add.ovf":
                case "add.ovf.un":
                case "sub":
                case "sub.ovf":
                case "sub.ovf.un":
                case "mul":
                case "mul.ovf":
                case "mul.ovf.un":
                case "div":
                case "div.un":
                case "rem":
                case "rem.un":
                case "and":
                case "or":
                case "xor":
                case "shl":
                case "shr":
                case "shr.un":
                {
                    Operand right = PopValue();
                    stack.Push(Binary(name, PopValue(), right));
                    break;
                }
                case "not":
                    stack.Push(BitwiseNot(PopValue()));
                    break;
                case "neg":
                    stack.Push(Negate(PopValue()));
                    break;
                case "ldstr":
                    stack.Push(new StringValue(GetCachedString((int)operand)));
                    break;
                case "ldtoken":
                    stack.Push(new StructValue(ResolveHandle((int)operand)));
                    break;
                case "call":
                case "callvirt":
                    Call(GetCachedMethod((int)operand));
                    break;
                case "newobj":
                    stack.Push(InvokeConstructor(GetCachedMethod((int)operand)).AsNumeric());
                    break;
                case "initobj":
                {
                    Type type = GetCachedType((int)operand);
                    Target(PopValue(), type).SetObjectValue(WrapValue(null, type).GetObjectValue());
                    break;
                }
                case "ldobj":
                    stack.Push(Load(PopValue(), GetCachedType((int)operand)));
                    break;
                case "stobj":
                {
                    Operand stored = PopValue();
                    StoreAt(PopValue(), GetCachedType((int)operand), stored);
                    break;
                }
                case "newarr":
                    stack.Push(new ArrayValue(Array.CreateInstance(GetCachedType((int)operand), PopValue().ToInt32())));
                    break;
                case "ldlen":
                    stack.Push(new NativeUIntValue((UIntPtr)((Array)PopValue().GetObjectValue()).Length));
                    break;
                case "ldelema":
                {
                    int index = PopValue().ToInt32();
                    stack.Push(new ArrayElement((Array)PopValue().GetObjectValue(), index));
                    break;
                }
                case "box":
                    stack.Push(new ObjectValue(WrapValue(PopValue(), GetCachedType((int)operand)).GetObjectValue()));
                    break;
                case "unbox":
                    stack.Push(new HandleRef(WrapValue(PopValue().GetObjectValue(), GetCachedType((int)operand))));
                    break;
                case "unbox.any":
                case "castclass":
                {
                    Type type = GetCachedType((int)operand);
                    object instance = PopValue().GetObjectValue();
                    if (!type.IsValueType && instance != null && !type.IsInstanceOfType(instance))
                    {
                        throw new InvalidCastException();
                    }
                    // unbox.any gives a struct of its own, not the box.
                    stack.Push(WrapValue(instance, type).Clone().AsNumeric());
                    break;
                }
                case "isinst":
                {
                    Type type = GetCachedType((int)operand);
                    object instance = PopValue().GetObjectValue();
                    stack.Push(new ObjectValue(type.IsInstanceOfType(instance) ? instance : null));
                    break;
                }
                case "ldftn":
                    stack.Push(new MethodBaseAccessor(GetCachedMethod((int)operand)));
                    break;
                case "ldvirtftn":
                    stack.Push(new MethodBaseAccessor(Implementation(GetCachedMethod((int)operand), PopValue().GetObjectValue().GetType())));
                    break;
                case "ldfld":
                case "ldsfld":
                {
                    FieldInfo field = GetCachedField((int)operand);
                    stack.Push(WrapValue(FieldReference(field, name == "ldfld").GetObjectValue(), field.FieldType).AsNumeric());
                    break;
                }
                case "stfld":
                case "stsfld":
                {
                    FieldInfo field = GetCachedField((int)operand);
                    Operand fieldValue = PopValue();
                    FieldReference(field, name == "stfld").SetObjectValue(WrapValue(fieldValue, field.FieldType).GetObjectValue());
                    break;
                }
                case "ldflda":
                case "ldsflda":
                    stack.Push(FieldReference(GetCachedField((int)operand), name == "ldflda"));
                    break;
                case "sizeof":
                    stack.Push(new IntValue(RuntimeHelpers.SizeOf(GetCachedType((int)operand).TypeHandle)));
                    break;
                case "conv.r.un":
                    stack.Push(WrapValue(PopValue().ToUnsigned(), typeof(double)).AsNumeric());
                    break;
                default:
                    if (name.StartsWith("conv.ovf.", StringComparison.Ordinal))
                    {
                        // The checked conversions throw OverflowException; .un reads the value as
                        // unsigned.
                        bool unsigned = name.EndsWith(".un", StringComparison.Ordinal);
                        Type type = TypeOf(name.Substring(9, name.Length - 9 - (unsigned ? 3 : 0)));
                        stack.Push(WrapValue(PopValue().ConvertTo(type, unsigned), type).AsNumeric());
                    }
                    else if (name.StartsWith("conv.", StringComparison.Ordinal))
                    {
                        // The unchecked conversions truncate through the To* members.
                        stack.Push(WrapValue(PopValue(), TypeOf(name.Substring(5))).AsNumeric());
                    }
                    else if (name.StartsWith("ldind.", StringComparison.Ordinal))
                    {
                        stack.Push(Load(PopValue(), TypeOf(name.Substring(6))));
                    }
                    else if (name.StartsWith("stind.", StringComparison.Ordinal))
                    {
                        Operand stored = PopValue();
                        StoreAt(PopValue(), TypeOf(name.Substring(6)), stored);
                    }
                    else if (name.StartsWith("ldelem", StringComparison.Ordinal))
                    {
                        // ldelem and ldelem.*: the array's own element type shapes the value.
                        int index = PopValue().ToInt32();
                        Array array = (Array)PopValue().GetObjectValue();
                        stack.Push(WrapValue(array.GetValue(index), array.GetType().GetElementType()).AsNumeric());
                    }
                    else if (name.StartsWith("stelem", StringComparison.Ordinal))
                    {
                        Operand stored = PopValue();
                        int index = PopValue().ToInt32();
                        Array array = (Array)PopValue().GetObjectValue();
                        array.SetValue(WrapValue(stored, array.GetType().GetElementType()).GetObjectValue(), index);
                    }
                    else
                    {
                        throw new NotSupportedException(opCode.Name);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// call and callvirt: the arguments are popped and shaped as InvokeConstructor does, the method
    /// runs through reflection (members of Nullable&lt;T&gt; through HandleNullableAccess), and ref
    /// and out arguments are written back into their operands.
    /// </summary>
    private void Call(MethodBase method)
    {
        if (method is ConstructorInfo && method.DeclaringType.IsValueType)
        {
            // A struct's constructor called on a reference builds the value and stores it there.
            Operand value = InvokeConstructor(method);
            PopValue().SetObjectValue(value.GetObjectValue());
            return;
        }
        Dictionary<int, Operand> byRefArguments = new Dictionary<int, Operand>();
        object[] arguments = PopArguments(method.GetParameters(), byRefArguments);
        Operand owner = method.IsStatic ? null : Owner(PopValue(), method.DeclaringType);
        object instance = owner?.GetObjectValue();
        object result = null;
        if (!HandleNullableAccess(method, instance, ref result, arguments))
        {
            result = method.Invoke(instance, BindingFlags.DoNotWrapExceptions, null, arguments, null);
            // A struct's method changed the copy that a reference handed out: the copy goes back.
            // A readonly struct or member changes nothing, and may sit in a readonly field.
            if (owner != null && owner.IsReference() && instance is ValueType
                && !instance.GetType().IsDefined(typeof(IsReadOnlyAttribute), false) && !method.IsDefined(typeof(IsReadOnlyAttribute), false))
            {
                owner.SetObjectValue(instance);
            }
        }
        foreach (KeyValuePair<int, Operand> pair in byRefArguments)
        {
            pair.Value.SetObjectValue(arguments[pair.Key]);
        }
        Type returnType = method is MethodInfo info ? info.ReturnType : typeof(void);
        if (returnType != typeof(void))
        {
            stack.Push(WrapValue(result, returnType).AsNumeric());
        }
    }

    /// <summary>
    /// ldvirtftn: the method that an instance of type runs for method, the implementation of an
    /// interface method or the override of a virtual one.
    /// </summary>
    private static MethodBase Implementation(MethodBase method, Type type)
    {
        if (method.DeclaringType.IsInterface)
        {
            InterfaceMapping map = type.GetInterfaceMap(method.DeclaringType);
            return map.TargetMethods[Array.IndexOf(map.InterfaceMethods, method)];
        }
        MethodInfo definition = ((MethodInfo)method).GetBaseDefinition();
        for (; ; type = type.BaseType)
        {
            foreach (MethodInfo candidate in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (candidate.GetBaseDefinition().Equals(definition))
                {
                    return candidate;
                }
            }
        }
    }

    /// <summary>
    /// The runtime handle that ldtoken pushes: the token's table byte tells a field (0x04), a
    /// method (0x06 MethodDef, 0x0A MemberRef, 0x2B MethodSpec) and a type apart.
    /// </summary>
    private object ResolveHandle(int token)
    {
        switch ((uint)token >> 24)
        {
            case 0x04:
                return GetCachedField(token).FieldHandle;
            case 0x06:
            case 0x0A:
            case 0x2B:
                return GetCachedMethod(token).MethodHandle;
            default:
                return GetCachedType(token).TypeHandle;
        }
    }

    private Operand Binary(string name, Operand left, Operand right)
    {
        bool checkOverflow = name.Contains(".ovf");
        bool unsigned = name.EndsWith(".un", StringComparison.Ordinal);
        switch (name.Split('.')[0])
        {
            case "add":
                return Add(left, right, checkOverflow, unsigned);
            case "sub":
                return Subtract(left, right, checkOverflow, unsigned);
            case "mul":
                return Multiply(left, right, checkOverflow, unsigned);
            case "div":
                return Divide(left, right, unsigned);
            case "rem":
                return Remainder(left, right, unsigned);
            case "and":
                return BitwiseAnd(left, right);
            case "xor":
                return BitwiseXor(left, right);
            case "shl":
                return ShiftLeft(left, right);
            case "shr":
                return ShiftRight(left, right, unsigned);
            case "or":
                return BitwiseOr(left, right);
            default:
                throw new NotSupportedException(name);
        }
    }

    /// <summary>
    /// What an address names: a reference (HandleRef, FieldAccessor, ArrayElement) as it is, or the
    /// memory of type type that a pointer points to.
    /// </summary>
    private static unsafe Operand Target(Operand address, Type type)
    {
        return address.IsReference() ? address : new PointerAccessor(new IntPtr(address.ToPointer()), type);
    }

    /// <summary>
    /// ldind.* and ldobj: a copy of the value of type type at address.
    /// </summary>
    private Operand Load(Operand address, Type type)
    {
        return WrapValue(Target(address, type).GetObjectValue(), type).Clone().AsNumeric();
    }

    /// <summary>
    /// ldfld, stfld and ldflda (and their static forms) work through a reference to the field, on
    /// the instance that they pop; a write through it reaches a struct that a reference names.
    /// </summary>
    private FieldAccessor FieldReference(FieldInfo field, bool hasInstance)
    {
        Operand owner = hasInstance ? Owner(PopValue(), field.DeclaringType) : null;
        return new FieldAccessor(field, owner?.GetObjectValue(), owner);
    }

    /// <summary>
    /// The instance of a field or a method of type: an object, a struct or a reference to one as it
    /// is, or the struct that a pointer (a number) points to.
    /// </summary>
    private static Operand Owner(Operand owner, Type type)
    {
        TypeCode code = owner.GetTypeCode();
        return code == TypeCode.Object || code == TypeCode.Empty ? owner : Target(owner, type);
    }

    /// <summary>
    /// stind.* and stobj: a reference takes the value in the type of what it refers to (an enum,
    /// a bool, ...), a pointer in the opcode's type.
    /// </summary>
    private void StoreAt(Operand address, Type type, Operand value)
    {
        Operand target = Target(address, type);
        target.SetObjectValue(WrapValue(value, address.IsReference() ? target.GetClrType() : type).GetObjectValue());
    }

    /// <summary>
    /// Whether the relation that a compare or compare-and-branch opcode names (beq, cgt.un, ...)
    /// holds between left and right.
    /// </summary>
    private bool Holds(string name, Operand left, Operand right)
    {
        bool unsigned = name.EndsWith(".un", StringComparison.Ordinal);
        // A pair with a NaN in it is unordered: the .un forms hold for it, the others do not.
        if (IsNaN(left) || IsNaN(right))
        {
            return unsigned;
        }
        // Compare has no case for two pointers (UInt32, UInt64); their addresses give its default.
        bool pointers = IsPointerCode(left.GetTypeCode()) && IsPointerCode(right.GetTypeCode());
        int order = Compare(left, right, unsigned, pointers ? left.ToUInt64().CompareTo(right.ToUInt64()) : 0);
        switch (name.Substring(1, 2))
        {
            case "eq":
                return order == 0;
            case "ne":
                return order != 0;
            case "ge":
                return order >= 0;
            case "gt":
                return order > 0;
            case "le":
                return order <= 0;
            default:
                return order < 0;
        }
    }

    private static bool IsNaN(Operand value)
    {
        TypeCode code = value.GetTypeCode();
        return (code == TypeCode.Single || code == TypeCode.Double) && double.IsNaN(value.ToDouble());
    }

    /// <summary>
    /// The type that an opcode's suffix names: i1, u1, ..., r8, i (IntPtr), u (UIntPtr), ref.
    /// </summary>
    private static Type TypeOf(string suffix)
    {
        switch (suffix)
        {
            case "i1":
                return typeof(sbyte);
            case "u1":
                return typeof(byte);
            case "i2":
                return typeof(short);
            case "u2":
                return typeof(ushort);
            case "i4":
                return typeof(int);
            case "u4":
                return typeof(uint);
            case "i8":
                return typeof(long);
            case "u8":
                return typeof(ulong);
            case "r4":
                return typeof(float);
            case "r8":
                return typeof(double);
            case "i":
                return typeof(IntPtr);
            case "u":
                return typeof(UIntPtr);
            case "ref":
                return typeof(object);
            default:
                throw new NotSupportedException(suffix);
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
