public partial class Arithmetic {

    sealed partial class WrappedValue : Arithmetic.Accessor {
        /// <summary>
        /// Copy passes the same inner operand to a new wrapper, so reads and writes through either
        /// wrapper reach that one operand.
        /// </summary>
        public override Arithmetic.Operand Copy() {
            return new WrappedValue(inner);
        }
        public override object GetValue() {
            return inner.GetValue();
        }
        public override void SetValue(object value) {
            inner.SetValue(value);
        }
        /// <summary>
        /// Truth here depends only on whether an inner operand is present, not on the value it
        /// holds.
        /// </summary>
        public override bool ToBoolean() {
            return inner != null;
        }
    }

    sealed partial class PairAccessor : Arithmetic.Accessor {
        /// <summary>
        /// The first operand is the one read from and the one whose type is reported.
        /// </summary>
        Arithmetic.Operand first;
        /// <summary>
        /// The second operand is only written to, and always after the first.
        /// </summary>
        Arithmetic.Operand second;
        public override System.Type GetValueType() {
            return first.GetValueType();
        }
        public override Arithmetic.Operand Copy() {
            return new PairAccessor(first, second);
        }
        public override object GetValue() {
            return first.GetValue();
        }
        /// <summary>
        /// Writes go to the first operand, and then whatever the first now reads back is copied
        /// into the second. If the first converts or normalizes the value on assignment, the second
        /// gets that converted value rather than the raw argument.
        /// </summary>
        public override void SetValue(object value) {
            first.SetValue(value);
            second.SetValue(first.GetValue());
        }
        public override bool ToBoolean() {
            return first != null;
        }
    }

    sealed partial class FieldAccessor : Arithmetic.Accessor {
        /// <summary>
        /// The field is read and written on the target, so the target must be an instance of the
        /// field's declaring type.
        /// </summary>
        System.Reflection.FieldInfo field;
        object target;
        /// <summary>
        /// This reports the declared field type, not the runtime type of the value currently
        /// stored.
        /// </summary>
        public override System.Type GetValueType() {
            return field.FieldType;
        }
        public override Arithmetic.Operand Copy() {
            // The new accessor is bound to the same field and target, so it views the same storage
            // location.
            return new FieldAccessor(field, target);
        }
        public override object GetValue() {
            return field.GetValue(target);
        }
        public override void SetValue(object value) {
            field.SetValue(target, value);
        }
    }

    sealed partial class ArrayElementAccessor : Arithmetic.Accessor {
        System.Array array;

        /// <summary>
        /// This is a single index into the array, so it serves only one-dimensional arrays.
        /// </summary>
        int index;

        /// <summary>
        /// The element type comes from the array's runtime type. For an int[] this is System.Int32.
        /// </summary>
        public override System.Type GetValueType() {
            return array.GetType().GetElementType();
        }

        public override Arithmetic.Operand Copy() {
            return new ArrayElementAccessor(array, index);
        }

        public override object GetValue() {
            return array.GetValue(index);
        }

        public override void SetValue(object value) {
            array.SetValue(value, index);
        }

        /// <summary>
        /// This returns the address of the element, not its value. It builds a small method at run
        /// time that takes the array and the index and pushes the element's address with ldelema.
        /// It then reinterprets that address as an unsigned native integer with conv.u.
        /// </summary>
        public override nuint ToUIntPtr() {
            // The method has an empty name and is attached to this assembly's module. The final
            // true skips visibility checks, so the emitted code may touch element types that are
            // not public.
            var dynamicMethod = new System.Reflection.Emit.DynamicMethod("", typeof(nuint), new[] { array.GetType(), typeof(int) }, typeof(Arithmetic).Module, true);
            var ilGenerator = dynamicMethod.GetILGenerator();

            ilGenerator.Emit(System.Reflection.Emit.OpCodes.Ldarg, 0);
            ilGenerator.Emit(System.Reflection.Emit.OpCodes.Ldarg, 1);
            // ldelema needs the exact element type, so it is taken from the array's runtime type.
            ilGenerator.Emit(System.Reflection.Emit.OpCodes.Ldelema, array.GetType().GetElementType());
            ilGenerator.Emit(System.Reflection.Emit.OpCodes.Conv_U);
            ilGenerator.Emit(System.Reflection.Emit.OpCodes.Ret);

            // Invoke returns the nuint boxed, and the cast unboxes it.
            return (nuint)dynamicMethod.Invoke(null, new object[] { array, (int)index });
        }
    }

    sealed partial class MethodBaseAccessor : Arithmetic.ConverterBase {
        System.Reflection.MethodBase method;
        public override System.Type GetValueType() {
            // This always reports MethodBase, whatever concrete method object is held.
            return typeof(System.Reflection.MethodBase);
        }
        public override Arithmetic.Operand Copy() {
            return new MethodBaseAccessor(method);
        }
        public override object GetValue() {
            return method;
        }
        public override void SetValue(object value) {
            // The cast throws InvalidCastException for a non-null value that is not a MethodBase,
            // and null is accepted.
            method = (System.Reflection.MethodBase)value;
        }
        public override bool ToBoolean() {
            return method != null;
        }
        /// <summary>
        /// This gives the native entry point of the method through its runtime handle.
        /// </summary>
        public override nint ToIntPtr() {
            return method.MethodHandle.GetFunctionPointer();
        }
    }

    sealed partial class IntPtrAccessor : Arithmetic.ConverterBase {
        /// <summary>
        /// The pointer is wrapped in a 32-bit or 64-bit integer operand that matches the process's
        /// pointer width. All numeric conversions then follow that operand's rules.
        /// </summary>
        private static Arithmetic.Operand FromIntPtr(System.IntPtr value) {
            if (System.IntPtr.Size == 4) {
                int int_val = value.ToInt32();
                return new Int32Value(int_val);
            } else {
                long long_val = value.ToInt64();
                return new Int64Value(long_val);
            }

        }


        /// <summary>
        /// The pointer is the authoritative value. The converted operand is derived from it.
        /// </summary>
        nint pointer;

        /// <summary>
        /// This field is only filled by SetValue, so every method that delegates to it depends on
        /// SetValue having run first.
        /// </summary>
        Arithmetic.Operand converted;
        public override System.Type GetValueType() {
            return typeof(nint);
        }
        /// <summary>
        /// The type code is Int32 or Int64 as picked by FromIntPtr, even though GetValueType
        /// reports nint.
        /// </summary>
        public override System.TypeCode GetTypeCode() {
            return converted.GetTypeCode();
        }
        public override Arithmetic.Operand Copy() {
            return new IntPtrAccessor(pointer);
        }
        public override object GetValue() {
            return pointer;
        }
        public override void SetValue(object value) {
            // The pointer is stored first because the converted operand is rebuilt from it. For
            // example, on a 64-bit process a pointer of 16 gives an Int64Value of 16.
            pointer = (nint)value;
            converted = FromIntPtr(pointer);
        }
        public override bool ToBoolean() {
            return pointer != System.IntPtr.Zero;
        }
        public override sbyte ToSByte() {
            return converted.ToSByte();
        }
        public override short ToInt16() {
            return converted.ToInt16();
        }
        public override int ToInt32() {
            return converted.ToInt32();
        }
        public override long ToInt64() {
            return converted.ToInt64();
        }
        public override byte ToByte() {
            return converted.ToByte();
        }
        public override ushort ToUInt16() {
            return converted.ToUInt16();
        }
        public override uint ToUInt32() {
            return converted.ToUInt32();
        }
        public override ulong ToUInt64() {
            return converted.ToUInt64();
        }
        public override float ToSingle() {
            return converted.ToSingle();
        }
        public override double ToDouble() {
            return converted.ToDouble();
        }
        /// <summary>
        /// The stored pointer is returned directly, with no round trip through the converted
        /// operand.
        /// </summary>
        public override nint ToIntPtr() {
            return pointer;
        }
        public override nuint ToUIntPtr() {
            return converted.ToUIntPtr();
        }
        public override unsafe void* ToVoidPointer() {
            return ((System.IntPtr)pointer).ToPointer();
        }
        public override object ConvertTo(System.Type type, bool b) {
            return converted.ConvertTo(type, b);
        }
    }

    sealed partial class UIntPtrAccessor : Arithmetic.ConverterBase {
        /// <summary>
        /// Unsigned pointer bits are reinterpreted as signed. For example, on a 32-bit process
        /// 0xFFFFFFFF becomes an Int32Value of -1, and on 64-bit a value above long.MaxValue
        /// becomes negative in the same way.
        /// </summary>
        private static Arithmetic.Operand FromUIntPtr(System.UIntPtr value) {
            if (System.IntPtr.Size == 4) {
                uint int_val = value.ToUInt32();
                return new Int32Value((int)int_val);
            } else {
                ulong long_val = value.ToUInt64();
                return new Int64Value((long)long_val);
            }
        }

        nuint pointer;

        Arithmetic.Operand converted;
        public override System.Type GetValueType() {
            return typeof(nuint);
        }
        public override System.TypeCode GetTypeCode() {
            return converted.GetTypeCode();
        }
        public override Arithmetic.Operand Copy() {
            return new UIntPtrAccessor(this.pointer);
        }
        public override object GetValue() {
            return pointer;
        }
        /// <summary>
        /// As in IntPtrAccessor, the pointer and its converted operand are always replaced
        /// together.
        /// </summary>
        public override void SetValue(object value) {
            pointer = (nuint)value;
            converted = FromUIntPtr(pointer);
        }
        public override bool ToBoolean() {
            return pointer != System.UIntPtr.Zero;
        }
        public override sbyte ToSByte() {
            return converted.ToSByte();
        }
        public override short ToInt16() {
            return converted.ToInt16();
        }
        public override int ToInt32() {
            return converted.ToInt32();
        }
        public override long ToInt64() {
            return converted.ToInt64();
        }
        public override byte ToByte() {
            return converted.ToByte();
        }
        public override ushort ToUInt16() {
            return converted.ToUInt16();
        }
        public override uint ToUInt32() {
            return converted.ToUInt32();
        }
        public override ulong ToUInt64() {
            return converted.ToUInt64();
        }
        public override float ToSingle() {
            return converted.ToSingle();
        }
        public override double ToDouble() {
            return converted.ToDouble();
        }
        /// <summary>
        /// Here the signed form is produced from the reinterpreted operand, while ToUIntPtr returns
        /// the stored pointer itself.
        /// </summary>
        public override nint ToIntPtr() {
            return converted.ToIntPtr();
        }
        public override nuint ToUIntPtr() {
            return pointer;
        }
        public override unsafe void* ToVoidPointer() {
            return ((System.UIntPtr)pointer).ToPointer();
        }
        public override object ConvertTo(System.Type type, bool b) {
            return converted.ConvertTo(type, b);
        }
    }

    sealed partial class EnumAccessor : Arithmetic.ConverterBase {
        /// <summary>
        /// The branch is chosen by the enum's underlying type code. Signed types up to 32 bits
        /// widen to Int32Value. Unsigned types up to 32 bits keep their bits in an int, so a
        /// uint-based value of 4000000000 is stored as a negative number. The 64-bit types go to
        /// Int64Value, with ulong reinterpreted as long.
        /// </summary>
        private static Arithmetic.Operand FromEnum(System.Enum value) {
            switch (value.GetTypeCode()) {
                case System.TypeCode.SByte:
                case System.TypeCode.Int16:
                case System.TypeCode.Int32:
                    int val_int = System.Convert.ToInt32(value);
                    return new Int32Value(val_int);
                case System.TypeCode.Byte:
                case System.TypeCode.UInt16:
                case System.TypeCode.UInt32:
                    uint val_uint = System.Convert.ToUInt32(value);
                    return new Int32Value((int)val_uint);
                case System.TypeCode.Int64:
                    long val_long = System.Convert.ToInt64(value);
                    return new Int64Value(val_long);
                case System.TypeCode.UInt64:
                    ulong val_ulong = System.Convert.ToUInt64(value);
                    return new Int64Value((long)val_ulong);
            }
            // Underlying types outside the listed integral codes reach this throw.
            throw new System.InvalidOperationException();
        }

        System.Enum enumValue;

        Arithmetic.Operand converted;
        /// <summary>
        /// The evaluation-stack form is the converted integer operand's form, not the enum itself.
        /// </summary>
        public override Arithmetic.Operand AsStackValue() {
            return converted.AsStackValue();
        }
        /// <summary>
        /// The enum's own runtime type is reported, while GetTypeCode reports the code of the
        /// converted integer.
        /// </summary>
        public override System.Type GetValueType() {
            return enumValue.GetType();
        }
        public override System.TypeCode GetTypeCode() {
            return converted.GetTypeCode();
        }
        public override Arithmetic.Operand Copy() {
            return new EnumAccessor(enumValue);
        }
        public override object GetValue() {
            return enumValue;
        }
        /// <summary>
        /// Null is rejected explicitly. A non-enum value fails at the cast with
        /// InvalidCastException, and an unsupported underlying type fails inside FromEnum, in both
        /// cases before any field changes.
        /// </summary>
        public override void SetValue(object value) {
            if (value == null)
                throw new System.ArgumentException();
            enumValue = (System.Enum)value;
            converted = FromEnum(enumValue);
        }
        public override byte ToByte() {
            return converted.ToByte();
        }
        public override sbyte ToSByte() {
            return converted.ToSByte();
        }
        public override short ToInt16() {
            return converted.ToInt16();
        }
        public override ushort ToUInt16() {
            return converted.ToUInt16();
        }
        public override int ToInt32() {
            return converted.ToInt32();
        }
        public override uint ToUInt32() {
            return converted.ToUInt32();
        }
        public override long ToInt64() {
            return converted.ToInt64();
        }
        public override ulong ToUInt64() {
            return converted.ToUInt64();
        }
        public override float ToSingle() {
            return converted.ToSingle();
        }
        public override double ToDouble() {
            return converted.ToDouble();
        }
        /// <summary>
        /// The enum is read through the width that matches the pointer size: ToInt32 on 32-bit
        /// processes and ToInt64 otherwise.
        /// </summary>
        public override nint ToIntPtr() {
            if (System.IntPtr.Size == 4)
                return new System.IntPtr(ToInt32());
            return new System.IntPtr(ToInt64());

        }
        /// <summary>
        /// The unsigned value is widened to ulong in both branches so that one UIntPtr constructor
        /// serves both pointer sizes.
        /// </summary>
        public override nuint ToUIntPtr() {
            ulong int_val;
            if (System.IntPtr.Size == 4) {
                uint int_uval = ToUInt32();
                int_val = (ulong)int_uval;
            } else {
                int_val = (ulong)ToUInt64();
            }
            return new System.UIntPtr(int_val);
        }
        public override object ConvertTo(System.Type type, bool b) {
            return converted.ConvertTo(type, b);
        }
    }

    sealed partial class PointerAccessor : Arithmetic.Accessor {
        /// <summary>
        /// The pointer is a raw address, and the type describes what is stored there.
        /// </summary>
        nint pointer;
        System.Type type;
        /// <summary>
        /// The value type is reported as System.Reflection.Pointer, and the type code is Empty, so
        /// callers do not treat this operand as a plain number.
        /// </summary>
        public override System.Type GetValueType() {
            return typeof(System.Reflection.Pointer);
        }
        public override System.TypeCode GetTypeCode() {
            return System.TypeCode.Empty;
        }
        public override Arithmetic.Operand Copy() {
            return new PointerAccessor(pointer, type);
        }
        /// <summary>
        /// Only value types can be read. The memory at the pointer is marshaled into a new boxed
        /// instance of the type, so later changes to that memory do not affect the returned object.
        /// Reference types throw InvalidOperationException.
        /// </summary>
        public override object GetValue() {
            System.Type __type = type;
            if (__type.IsValueType) {
                nint __ptr = pointer;
                System.Type __struct_type = type;
                object __struct_obj = System.Runtime.InteropServices.Marshal.PtrToStructure(__ptr, __struct_type);
                return __struct_obj;
            }
            throw new System.InvalidOperationException();
        }
    }

}
