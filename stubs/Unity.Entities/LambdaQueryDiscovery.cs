// Stand-in for the part of the Entities source generator that creates Entities.ForEach queries when a system is created (OnCreateForCompiler).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace Unity.Entities
{
    /// <summary>
    /// Reads the IL of a system's methods for Entities.ForEach chains and creates their queries (and fills the
    /// WithStoreEntityQueryInField fields) at creation, so that the system's update gating sees them from the start,
    /// as with generated code.
    /// </summary>
    internal static class LambdaQueryDiscovery
    {
        private static readonly OpCode[] s_OneByte = new OpCode[256];
        private static readonly OpCode[] s_TwoByte = new OpCode[256];

        private sealed class ChainInfo
        {
            public readonly List<ComponentType> All = new List<ComponentType>();
            public readonly List<ComponentType> Any = new List<ComponentType>();
            public readonly List<ComponentType> None = new List<ComponentType>();
            public readonly List<FieldInfo> StoreFields = new List<FieldInfo>();
            public LambdaParam[] Params;
        }

        static LambdaQueryDiscovery()
        {
            foreach (var field in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                var opCode = (OpCode)field.GetValue(null);
                if (opCode.Size == 1)
                    s_OneByte[opCode.Value & 0xff] = opCode;
                else
                    s_TwoByte[opCode.Value & 0xff] = opCode;
            }
        }

        public static void CreateQueries(SystemBase system)
        {
            var chains = new List<ChainInfo>();
            for (var type = system.GetType(); type != null && type != typeof(SystemBase); type = type.BaseType)
                ScanType(type, chains, 0);
            foreach (var chain in chains)
            {
                if (chain.Params == null)
                    continue;
                EntityQuery query;
                try
                {
                    query = system.GetEntityQueryInternal(new[] { LambdaParam.BuildDesc(chain.Params, chain.All, chain.Any, chain.None) });
                }
                catch (Exception)
                {
                    continue;
                }

                foreach (var field in chain.StoreFields)
                    if (field.FieldType == typeof(EntityQuery) && field.DeclaringType.IsInstanceOfType(system) && !field.IsStatic)
                        field.SetValue(system, query);
            }
        }

        private static void ScanType(Type type, List<ChainInfo> chains, int depth)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic |
                                       BindingFlags.DeclaredOnly;
            foreach (var method in type.GetMethods(flags))
                ScanMethod(method, chains);
            if (depth > 4)
                return;
            foreach (var nested in type.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
            {
                var closed = nested;
                if (nested.IsGenericTypeDefinition)
                {
                    var arguments = type.GetGenericArguments();
                    if (type.IsGenericTypeDefinition || nested.GetGenericArguments().Length != arguments.Length)
                        continue;
                    closed = nested.MakeGenericType(arguments);
                }

                ScanType(closed, chains, depth + 1);
            }
        }

        private static void ScanMethod(MethodInfo method, List<ChainInfo> chains)
        {
            byte[] il;
            try
            {
                il = method.GetMethodBody()?.GetILAsByteArray();
            }
            catch (Exception)
            {
                return;
            }

            if (il == null)
                return;
            var module = method.Module;
            var typeArguments = method.DeclaringType != null && method.DeclaringType.IsGenericType ? method.DeclaringType.GetGenericArguments() : null;
            var methodArguments = method.IsGenericMethod ? method.GetGenericArguments() : null;
            ChainInfo chain = null;
            FieldInfo lastFieldAddress = null;
            var position = 0;
            while (position < il.Length)
            {
                OpCode opCode;
                var code = il[position++];
                if (code == 0xfe && position < il.Length)
                    opCode = s_TwoByte[il[position++]];
                else
                    opCode = s_OneByte[code];
                var operandStart = position;
                switch (opCode.OperandType)
                {
                    case OperandType.InlineNone:
                        break;
                    case OperandType.ShortInlineBrTarget:
                    case OperandType.ShortInlineI:
                    case OperandType.ShortInlineVar:
                        position += 1;
                        break;
                    case OperandType.InlineVar:
                        position += 2;
                        break;
                    case OperandType.InlineI8:
                    case OperandType.InlineR:
                        position += 8;
                        break;
                    case OperandType.InlineSwitch:
                        position += 4 + 4 * BitConverter.ToInt32(il, position);
                        break;
                    default:
                        position += 4;
                        break;
                }

                if (opCode.OperandType == OperandType.InlineField && opCode == OpCodes.Ldflda)
                    lastFieldAddress = Resolve(() => module.ResolveField(BitConverter.ToInt32(il, operandStart), typeArguments, methodArguments));
                if (opCode.OperandType != OperandType.InlineMethod || (opCode != OpCodes.Call && opCode != OpCodes.Callvirt))
                    continue;
                var callee = Resolve(() => module.ResolveMethod(BitConverter.ToInt32(il, operandStart), typeArguments, methodArguments));
                if (callee == null)
                    continue;
                if (callee.Name == "get_Entities" && callee.DeclaringType == typeof(SystemBase))
                {
                    chain = new ChainInfo();
                    chains.Add(chain);
                    continue;
                }

                if (chain == null || callee.DeclaringType != typeof(ForEachLambdaJobDescription))
                    continue;
                var generic = callee.IsGenericMethod ? callee.GetGenericArguments() : Type.EmptyTypes;
                // Only WithAll, WithAny and WithNone add types to the query here, each as
                // read-only. Other chain calls such as WithEntityQueryOptions fall through this
                // switch unrecorded, so such a chain gets a query without those options. Unity
                // applies WithEntityQueryOptions to the query it builds for Entities.ForEach.
                switch (callee.Name)
                {
                    case "WithAll":
                        foreach (var type in generic)
                            chain.All.Add(ComponentType.ReadOnly(type));
                        break;
                    case "WithAny":
                        foreach (var type in generic)
                            chain.Any.Add(ComponentType.ReadOnly(type));
                        break;
                    case "WithNone":
                        foreach (var type in generic)
                            chain.None.Add(ComponentType.ReadOnly(type));
                        break;
                    case "WithStoreEntityQueryInField":
                        if (lastFieldAddress != null)
                            chain.StoreFields.Add(lastFieldAddress);
                        break;
                    case "ForEach":
                        chain.Params = ReadParams(callee);
                        break;
                    case "Run":
                    case "Schedule":
                    case "ScheduleParallel":
                        chain = null;
                        break;
                }
            }
        }

        private static LambdaParam[] ReadParams(MethodBase forEach)
        {
            try
            {
                var invoke = forEach.GetParameters()[0].ParameterType.GetMethod("Invoke");
                var parameters = invoke.GetParameters();
                var result = new LambdaParam[parameters.Length];
                for (var i = 0; i < parameters.Length; i++)
                {
                    var type = parameters[i].ParameterType;
                    var kind = !type.IsByRef ? LambdaParamKind.Value : parameters[i].IsIn ? LambdaParamKind.In : LambdaParamKind.Ref;
                    result[i] = LambdaParam.Create(type.IsByRef ? type.GetElementType() : type, kind, parameters[i].Name);
                }

                return result;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static T Resolve<T>(Func<T> resolve) where T : class
        {
            try
            {
                return resolve();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
