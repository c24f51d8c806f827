/*
 * Nested operand classes that let arithmetic code read and write values held in fields, array
 * slots, native memory, method handles, native integers and enums through one Operand surface of
 * GetClrType, Clone, GetObjectValue, SetObjectValue and the To conversions. The reference-style
 * accessors send reads and writes to the storage they name, and FieldAccessor also pushes a
 * changed boxed struct back into its owner operand. The native-integer and enum wrappers keep a
 * raw value plus an inner IntValue or Int64Value that SetObjectValue rebuilds each time, and most
 * of their conversions go through that inner operand, so the two fields must change together.
 * Wherever a width is chosen, IntPtr.Size decides it, so one value maps to a 32-bit or a 64-bit
 * inner operand depending on the process.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;

#nullable enable

public partial class Arithmetic
{
    private sealed partial class HandleRef : ReferenceBase
    {
        public override bool ToBoolean()
        {
            // Truth only tests whether inner is set, not what value it holds.
            return inner != null;
        }
    }

    private sealed partial class BinaryItem : ReferenceBase
    {
        public override Type GetClrType()
        {
            // Only first decides the reported type; second is not consulted.
            return first.GetClrType();
        }

        public override Operand Clone()
        {
            // Clone passes the same first and second operand objects to the constructor.
            return new BinaryItem(first, second);
        }

        public override object? GetObjectValue()
        {
            return first.GetObjectValue();
        }

        public override void SetObjectValue(object? value)
        {
            // The write goes to first, then second receives first's value as read back, so second
            // gets whatever first actually stored rather than the raw argument.
            first.SetObjectValue(value);
            second.SetObjectValue(first.GetObjectValue());
        }

        public override bool ToBoolean()
        {
            // Truth only tests that first is set.
            return first != null;
        }

        private Operand first;
        private Operand second;
    }

    private sealed class FieldAccessor : ReferenceBase
    {
        /// <summary>
        /// owner, when it is a reference, names the struct that instance copies, and takes the
        /// changed copy back after each write.
        /// </summary>
        public FieldAccessor(FieldInfo field, object instance, Operand? owner)
        {
            this.field = field;
            this.instance = instance;
            this.owner = owner;
        }

        public override Type GetClrType()
        {
            return field.FieldType;
        }

        public override Operand Clone()
        {
            return new FieldAccessor(field, instance, owner);
        }

        public override object GetObjectValue()
        {
            // GetValue reads the field from instance, which for a struct is the boxed copy held
            // here.
            return field.GetValue(instance);
        }

        public override void SetObjectValue(object? value)
        {
            // When instance is a boxed struct, SetValue changes only the box, so the box is handed
            // back to a reference owner; without that step the owner's struct would never see the
            // write.
            field.SetValue(instance, value);
            if (owner != null && owner.IsReference())
            {
                owner.SetObjectValue(instance);
            }
        }

        private FieldInfo field;
        private object instance;
        /// <summary>
        /// Null means there is no owner to write back to.
        /// </summary>
        private Operand? owner;
    }

    private sealed partial class ArrayElement : ReferenceBase
    {
        public override Type GetClrType()
        {
            // The element type comes from the array's runtime type, so an int[] reports Int32.
            return array.GetType().GetElementType();
        }

        public override Operand Clone()
        {
            return new ArrayElement(array, index);
        }

        public override object GetObjectValue()
        {
            // Reads and writes use a single int index, so they address one-dimensional arrays.
            return array.GetValue(index);
        }

        public override void SetObjectValue(object? value)
        {
            array.SetValue(value, index);
        }

        public override nuint ToUIntPtr()
        {
            // A dynamic method taking the array and the index is emitted, attached to Arithmetic's
            // module, with the final true skipping visibility checks; a new one is built on every
            // call.
            DynamicMethod dynamicMethod = new DynamicMethod("",
                typeof(nuint),
                new Type[] {
                    array.GetType(),
                    typeof(int)
                },
                typeof(Arithmetic).Module,
                true);
            ILGenerator ilGenerator = dynamicMethod.GetILGenerator();
            ilGenerator.Emit(OpCodes.Ldarg, 0);
            ilGenerator.Emit(OpCodes.Ldarg, 1);
            // ldelema pushes the managed address of the element, and it needs the exact element
            // type, which is taken from the array's runtime type so the type check matches.
            ilGenerator.Emit(OpCodes.Ldelema, array.GetType().GetElementType());
            // conv.u turns that address into a native unsigned integer, which becomes the method's
            // result.
            ilGenerator.Emit(OpCodes.Conv_U);
            ilGenerator.Emit(OpCodes.Ret);
            // Invoke boxes the index and returns the boxed nuint, which the cast unboxes.
            return (nuint)dynamicMethod.Invoke(null, new object[]
            {
                array,
                index
            });
        }

        private Array array;
        private int index;
    }

    private sealed class MethodBaseAccessor : ConvertibleValue
    {
        public MethodBaseAccessor(MethodBase method)
        {
            this.method = method;
        }

        public override Type GetClrType()
        {
            // MethodBase is reported whether the stored method is a MethodInfo or a
            // ConstructorInfo.
            return typeof(MethodBase);
        }

        public override Operand Clone()
        {
            return new MethodBaseAccessor(method);
        }

        public override object GetObjectValue()
        {
            return method;
        }

        public override void SetObjectValue(object? value)
        {
            // Null is accepted here and makes ToBoolean false; any value that is not a MethodBase
            // fails the cast.
            method = (MethodBase)value;
        }

        public override bool ToBoolean()
        {
            return method != null;
        }

        public override nint ToIntPtr()
        {
            // The native entry point comes from the method handle.
            return method.MethodHandle.GetFunctionPointer();
        }

        private MethodBase method;
    }

    private sealed partial class IntPtrAccessor : ConvertibleValue
    {
        public override Type GetClrType()
        {
            return typeof(IntPtr);
        }

        public override TypeCode GetTypeCode()
        {
            // The type code is taken from the inner operand, so it reports Int32 or Int64 rather
            // than Object.
            return inner.GetTypeCode();
        }

        public override Operand Clone()
        {
            return new IntPtrAccessor(pointer);
        }

        public override object GetObjectValue()
        {
            return pointer;
        }

        public override void SetObjectValue(object? value)
        {
            // The unboxing cast needs a boxed nint; inner is rebuilt right after so the
            // conversions see the new value.
            pointer = (nint)value;
            inner = WrapIntPtr(pointer);
        }

        private static Operand WrapIntPtr(IntPtr value)
        {
            // A 32-bit process wraps the value as IntValue and a 64-bit one as Int64Value, so 16
            // becomes IntValue(16) or Int64Value(16).
            if (IntPtr.Size == 4)
            {
                return new IntValue(value.ToInt32());
            }

            return new Int64Value(value.ToInt64());
        }

        public override bool ToBoolean()
        {
            // Any nonzero address is true.
            return pointer != IntPtr.Zero;
        }

        public override sbyte ToSByte()
        {
            return inner.ToSByte();
        }

        public override short ToInt16()
        {
            return inner.ToInt16();
        }

        public override int ToInt32()
        {
            return inner.ToInt32();
        }

        public override long ToInt64()
        {
            return inner.ToInt64();
        }

        public override byte ToByte()
        {
            return inner.ToByte();
        }

        public override ushort ToUInt16()
        {
            return inner.ToUInt16();
        }

        public override uint ToUInt32()
        {
            return inner.ToUInt32();
        }

        public override ulong ToUInt64()
        {
            return inner.ToUInt64();
        }

        public override float ToSingle()
        {
            return inner.ToSingle();
        }

        public override double ToDouble()
        {
            return inner.ToDouble();
        }

        public override nint ToIntPtr()
        {
            // The stored pointer is returned as is, without going through inner.
            return pointer;
        }

        public override nuint ToUIntPtr()
        {
            return inner.ToUIntPtr();
        }

        public override unsafe void* ToPointer()
        {
            // ToPointer hands back the raw address held in pointer.
            return pointer.ToPointer();
        }

        public override object? ConvertTo(Type type, bool unsigned)
        {
            return inner.ConvertTo(type, unsigned);
        }

        private nint pointer;
        private Operand inner;
    }

    private sealed partial class NativeUIntValue : ConvertibleValue
    {
        public override Type GetClrType()
        {
            return typeof(nuint);
        }

        public override TypeCode GetTypeCode()
        {
            // As in IntPtrAccessor, the type code comes from the signed inner operand.
            return inner.GetTypeCode();
        }

        public override Operand Clone()
        {
            return new NativeUIntValue(pointer);
        }

        public override object GetObjectValue()
        {
            return pointer;
        }

        public override void SetObjectValue(object? value)
        {
            // Unboxing requires a boxed nuint, and inner is rebuilt so the two fields agree.
            pointer = (nuint)value;
            inner = WrapUIntPtr(pointer);
        }

        private static Operand WrapUIntPtr(UIntPtr value)
        {
            if (IntPtr.Size == 4)
            {
                // The unchecked casts keep the bits, not the value: on 32-bit, 4294967295 becomes
                // IntValue(-1), and on 64-bit, values above long.MaxValue become negative
                // Int64Value.
                return new IntValue(unchecked((int)value.ToUInt32()));
            }

            return new Int64Value(unchecked((long)value.ToUInt64()));
        }

        public override bool ToBoolean()
        {
            return pointer != UIntPtr.Zero;
        }

        public override sbyte ToSByte()
        {
            return inner.ToSByte();
        }

        public override short ToInt16()
        {
            return inner.ToInt16();
        }

        public override int ToInt32()
        {
            return inner.ToInt32();
        }

        public override long ToInt64()
        {
            return inner.ToInt64();
        }

        public override byte ToByte()
        {
            return inner.ToByte();
        }

        public override ushort ToUInt16()
        {
            return inner.ToUInt16();
        }

        public override uint ToUInt32()
        {
            return inner.ToUInt32();
        }

        public override ulong ToUInt64()
        {
            return inner.ToUInt64();
        }

        public override float ToSingle()
        {
            return inner.ToSingle();
        }

        public override double ToDouble()
        {
            return inner.ToDouble();
        }

        public override nint ToIntPtr()
        {
            return inner.ToIntPtr();
        }

        public override nuint ToUIntPtr()
        {
            // ToUIntPtr returns the stored unsigned value directly, avoiding the signed inner
            // form.
            return pointer;
        }

        public override unsafe void* ToPointer()
        {
            return pointer.ToPointer();
        }

        public override object? ConvertTo(Type type, bool unsigned)
        {
            return inner.ConvertTo(type, unsigned);
        }

        private nuint pointer;
        private Operand inner;
    }

    private sealed partial class EnumAccessor : ConvertibleValue
    {
        /// <summary>
        /// Arithmetic gets the inner integer form, so it works on the underlying number rather than
        /// on the enum.
        /// </summary>
        public override Operand AsNumeric()
        {
            return inner.AsNumeric();
        }

        public override Type GetClrType()
        {
            // The reported type is the enum's own runtime type, not its underlying integer type.
            return enumValue.GetType();
        }

        public override TypeCode GetTypeCode()
        {
            return inner.GetTypeCode();
        }

        public override Operand Clone()
        {
            return new EnumAccessor(enumValue);
        }

        public override object GetObjectValue()
        {
            return enumValue;
        }

        public override void SetObjectValue(object? value)
        {
            // Null is rejected before the cast.
            if (value == null)
            {
                throw new ArgumentException();
            }

            enumValue = (Enum)value;
            inner = WrapEnum(enumValue);
        }

        private static Operand WrapEnum(Enum value)
        {
            // Enum.GetTypeCode gives the underlying integer type, and each case picks an inner
            // operand wide enough for it.
            switch (value.GetTypeCode())
            {
                case TypeCode.Byte:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                    // Unsigned values up to 32 bits are read as uint and then reinterpreted, so a
                    // uint enum value of 4294967295 becomes IntValue(-1).
                    return new IntValue((int)Convert.ToUInt32(value));

                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.Int32:
                    return new IntValue(Convert.ToInt32(value));

                case TypeCode.UInt64:
                    // A ulong value is reinterpreted as long the same way, keeping its bits.
                    return new Int64Value((long)Convert.ToUInt64(value));

                case TypeCode.Int64:
                    return new Int64Value(Convert.ToInt64(value));

                default:
                    // Any other underlying type code throws.
                    throw new InvalidOperationException();
            }
        }

        public override byte ToByte()
        {
            return inner.ToByte();
        }

        public override sbyte ToSByte()
        {
            return inner.ToSByte();
        }

        public override short ToInt16()
        {
            return inner.ToInt16();
        }

        public override ushort ToUInt16()
        {
            return inner.ToUInt16();
        }

        public override int ToInt32()
        {
            return inner.ToInt32();
        }

        public override uint ToUInt32()
        {
            return inner.ToUInt32();
        }

        public override long ToInt64()
        {
            return inner.ToInt64();
        }

        public override ulong ToUInt64()
        {
            return inner.ToUInt64();
        }

        public override float ToSingle()
        {
            return inner.ToSingle();
        }

        public override double ToDouble()
        {
            return inner.ToDouble();
        }

        public override nint ToIntPtr()
        {
            // Width follows the process: 64-bit reads ToInt64 and 32-bit reads ToInt32.
            if (IntPtr.Size != 4)
            {
                return new IntPtr(ToInt64());
            }

            return new IntPtr(ToInt32());
        }

        public override nuint ToUIntPtr()
        {
            ulong value;
            if (IntPtr.Size != 4)
            {
                // On 64-bit the full ulong is used; on 32-bit the uint is widened to ulong, so it
                // always fits the 32-bit UIntPtr constructor.
                value = ToUInt64();
            }
            else
            {
                value = ToUInt32();
            }

            return new UIntPtr(value);
        }

        public override object? ConvertTo(Type type, bool unsigned)
        {
            return inner.ConvertTo(type, unsigned);
        }

        private Enum enumValue;
        private Operand inner;
    }

    private sealed partial class PointerAccessor : ReferenceBase
    {
        public override Type GetClrType()
        {
            // The reported type is System.Reflection.Pointer, and the type code is Empty, so it
            // does not act as a number.
            return typeof(Pointer);
        }

        public override TypeCode GetTypeCode()
        {
            return TypeCode.Empty;
        }

        public override Operand Clone()
        {
            return new PointerAccessor(handle, type);
        }

        public override object GetObjectValue()
        {
            // For a value type, a fresh copy is marshaled from the memory at handle, laid out as
            // type; any other type throws.
            if (type.IsValueType)
            {
                return Marshal.PtrToStructure(handle, type);
            }

            throw new InvalidOperationException();
        }

        private IntPtr handle;
        /// <summary>
        /// type is the type of the data that handle points at.
        /// </summary>
        private Type type;
    }
}
