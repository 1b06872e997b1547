/*
 * Builds a new class at run time from a dictionary, giving it one public read/write property per
 * key, typed by the runtime type of that key's value. CompileResultType starts a fresh type, adds
 * a public parameterless constructor and a field-backed property for each entry, then finalizes
 * the type. CreateNewObject builds the type the same way and creates one instance through that
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace ALDANIX.Repository.quaroMex.Extensions {
    public static class ClassCreator {

        public static void CreateNewObject(Dictionary<string, object> obj) {
            // The created instance is neither returned nor kept.
            Activator.CreateInstance(CompileResultType(obj));
        }

        public static Type CompileResultType(Dictionary<string, object> obj) {
            TypeBuilder tb = GetTypeBuilder();
            // Activator.CreateInstance needs this public parameterless constructor.
            tb.DefineDefaultConstructor(MethodAttributes.Public | MethodAttributes.RTSpecialName | MethodAttributes.SpecialName);
            foreach (KeyValuePair<string, object> row in obj) {
                // Every value must be non-null, since its GetType call fixes the property type; a
                // null value throws before the type is finished.
                CreateProperty(tb, row.Key, row.Value.GetType());
            }
            return tb.CreateTypeInfo();
        }

        private static TypeBuilder GetTypeBuilder() {
            var typeSignature = "MyDynamicType";
            var an = new AssemblyName(typeSignature);
            // Each call defines a separate run-only assembly, so two calls give two distinct
            // types, both named MyDynamicType, and neither can be unloaded.
            AssemblyBuilder assemblyBuilder = AssemblyBuilder.DefineDynamicAssembly(an, AssemblyBuilderAccess.Run);
            ModuleBuilder moduleBuilder = assemblyBuilder.DefineDynamicModule("MainModule");
            TypeBuilder tb = moduleBuilder.DefineType(typeSignature,
                    TypeAttributes.Public |
                    TypeAttributes.Class |
                    TypeAttributes.AutoClass |
                    TypeAttributes.AnsiClass |
                    TypeAttributes.BeforeFieldInit |
                    TypeAttributes.AutoLayout,
                    null);
            return tb;
        }

        private static void CreateProperty(TypeBuilder tb, string propertyName, Type propertyType) {
            // For a key "Total" this makes the private field "_Total", the property "Total" and
            // the accessors "get_Total" and "set_Total".
            FieldBuilder fieldBuilder = tb.DefineField("_" + propertyName, propertyType, FieldAttributes.Private);

            PropertyBuilder propertyBuilder = tb.DefineProperty(propertyName, PropertyAttributes.HasDefault, propertyType, null);

            MethodBuilder getPropMthdBldr = tb.DefineMethod("get_" + propertyName,
                                                            MethodAttributes.Public |
                                                            MethodAttributes.SpecialName |
                                                            MethodAttributes.HideBySig,
                                                            propertyType,
                                                            Type.EmptyTypes);

            ILGenerator getIl = getPropMthdBldr.GetILGenerator();

            // The getter loads this, reads the backing field and returns its value.
            getIl.Emit(OpCodes.Ldarg_0);
            getIl.Emit(OpCodes.Ldfld, fieldBuilder);
            getIl.Emit(OpCodes.Ret);
            MethodBuilder setPropMthdBldr =
                tb.DefineMethod("set_" + propertyName,
                                MethodAttributes.Public |
                                MethodAttributes.SpecialName |
                                MethodAttributes.HideBySig,
                                null, new[] { propertyType });

            ILGenerator setIl = setPropMthdBldr.GetILGenerator();
            Label modifyProperty = setIl.DefineLabel();
            Label exitSet = setIl.DefineLabel();

            setIl.MarkLabel(modifyProperty);
            // The setter loads this and the incoming value, stores the value in the backing field
            // and returns.
            setIl.Emit(OpCodes.Ldarg_0);
            setIl.Emit(OpCodes.Ldarg_1);
            setIl.Emit(OpCodes.Stfld, fieldBuilder);

            setIl.Emit(OpCodes.Nop);
            setIl.MarkLabel(exitSet);
            setIl.Emit(OpCodes.Ret);

            // Linking the accessors makes reflection and data binding see one property rather than
            // two loose methods.
            propertyBuilder.SetGetMethod(getPropMthdBldr);
            propertyBuilder.SetSetMethod(setPropMthdBldr);
        }
    }


}
