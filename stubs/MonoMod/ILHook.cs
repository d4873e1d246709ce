// Stand-in for MonoMod.RuntimeDetour.ILHook: patches a method with a Harmony transpiler that hands
// its body to the manipulators as Mono.Cecil instructions, then turns them back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using CecilOpCode = Mono.Cecil.Cil.OpCode;
using CecilOpCodes = Mono.Cecil.Cil.OpCodes;
using OpCode = System.Reflection.Emit.OpCode;
using OpCodes = System.Reflection.Emit.OpCodes;

namespace MonoMod.RuntimeDetour
{
    public class ILHook : IDisposable
    {
        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour.ILHook");
        private static readonly Dictionary<MethodBase, List<ILContext.Manipulator>> manipulators = new Dictionary<MethodBase, List<ILContext.Manipulator>>();

        private static readonly Dictionary<short, CecilOpCode> toCecil = typeof(CecilOpCodes)
            .GetFields(BindingFlags.Public | BindingFlags.Static).Select(f => (CecilOpCode)f.GetValue(null)).ToDictionary(o => o.Value);
        private static readonly Dictionary<short, OpCode> toReflection = typeof(OpCodes)
            .GetFields(BindingFlags.Public | BindingFlags.Static).Select(f => (OpCode)f.GetValue(null)).ToDictionary(o => o.Value);

        private static readonly MethodInfo callClosure = typeof(CodeInstruction).GetMethod(nameof(CodeInstruction.CallClosure));

        public readonly MethodBase Method;
        public readonly ILContext.Manipulator Manipulator;

        public ILHook(MethodBase method, ILContext.Manipulator manipulator)
        {
            Method = method;
            Manipulator = manipulator;
            if (!manipulators.TryGetValue(method, out List<ILContext.Manipulator> list))
            {
                manipulators[method] = list = new List<ILContext.Manipulator>();
            }
            list.Add(manipulator);
            Repatch(method);
        }

        public void Dispose()
        {
            if (manipulators[Method].Remove(Manipulator))
            {
                Repatch(Method);
            }
        }

        /// <summary>Harmony rebuilds the method from its original body, with every manipulator
        /// still registered for it.</summary>
        private static void Repatch(MethodBase method)
        {
            harmony.Unpatch(method, HarmonyPatchType.Transpiler, harmony.Id);
            if (manipulators[method].Count > 0)
            {
                harmony.Patch(method, transpiler: new HarmonyMethod(typeof(ILHook).GetMethod(nameof(Transpiler), BindingFlags.NonPublic | BindingFlags.Static)));
            }
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator, MethodBase original)
        {
            List<CodeInstruction> codes = instructions.ToList();
            List<Instruction> instrs = codes.Select(c =>
            {
                Instruction instruction = Instruction.Create(CecilOpCodes.Nop);
                instruction.OpCode = toCecil[c.opcode.Value];
                // Operands stay the reflection objects Harmony gives, such as MethodInfo,
                // FieldInfo and LocalBuilder; the real ILHook hands manipulators Cecil references
                // such as MethodReference and VariableDefinition instead.
                instruction.Operand = c.operand;
                return instruction;
            }).ToList();
            Dictionary<Label, Instruction> targets = new Dictionary<Label, Instruction>();
            Dictionary<Instruction, List<ExceptionBlock>> blocks = new Dictionary<Instruction, List<ExceptionBlock>>();
            for (int i = 0; i < codes.Count; i++)
            {
                codes[i].labels.ForEach(label => targets[label] = instrs[i]);
                blocks[instrs[i]] = codes[i].blocks;
            }
            foreach (Instruction instruction in instrs)
            {
                if (instruction.Operand is Label label)
                {
                    instruction.Operand = targets[label];
                }
                else if (instruction.Operand is Label[] labels)
                {
                    instruction.Operand = labels.Select(l => targets[l]).ToArray();
                }
            }

            ILContext context = new ILContext(instrs);
            manipulators[original].ForEach(manipulator => manipulator(context));

            Dictionary<Instruction, Label> newLabels = new Dictionary<Instruction, Label>();
            Label LabelOf(Instruction target)
            {
                if (!newLabels.TryGetValue(target, out Label label))
                {
                    newLabels[target] = label = generator.DefineLabel();
                }
                return label;
            }
            List<CodeInstruction> result = context.Instrs.Select(i => i.Operand is Delegate d ? (CodeInstruction)callClosure.MakeGenericMethod(d.GetType()).Invoke(null, new object[] { d })
                : new CodeInstruction(toReflection[i.OpCode.Value], i.Operand switch
                {
                    Instruction target => LabelOf(target),
                    ILLabel label => LabelOf(label.Target),
                    Instruction[] targetList => targetList.Select(LabelOf).ToArray(),
                    object operand => operand,
                    null => null
                })).ToList();
            for (int i = 0; i < result.Count; i++)
            {
                if (newLabels.TryGetValue(context.Instrs[i], out Label label))
                {
                    result[i].labels.Add(label);
                }
                result[i].blocks = blocks.GetValueOrDefault(context.Instrs[i]) ?? new List<ExceptionBlock>();
            }
            return result;
        }
    }
}
