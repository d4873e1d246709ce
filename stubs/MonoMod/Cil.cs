// Stand-in for MonoMod.Cil: a method body as a list of Mono.Cecil instructions, a cursor that
// moves over it and inserts new ones, and labels on instructions. Written from the mod's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil.Cil;

namespace MonoMod.Cil
{
    public class ILContext
    {
        public delegate void Manipulator(ILContext il);

        /// <summary>Operands are kept as they are: a reflection member, a value, an Instruction,
        /// an ILLabel or a delegate.</summary>
        public readonly List<Instruction> Instrs;

        public ILContext(List<Instruction> instrs)
        {
            Instrs = instrs;
        }
    }

    public class ILLabel
    {
        public Instruction Target;
    }

    public class ILCursor
    {
        public readonly ILContext Context;
        public int Index;

        public ILCursor(ILContext context)
        {
            Context = context;
        }

        public Instruction Next => Index < Context.Instrs.Count ? Context.Instrs[Index] : null;

        private bool Matches(int at, Func<Instruction, bool>[] predicates)
        {
            return at >= 0 && at + predicates.Length <= Context.Instrs.Count
                && predicates.Select((p, i) => p(Context.Instrs[at + i])).All(b => b);
        }

        public bool TryGotoNext(params Func<Instruction, bool>[] predicates)
        {
            for (int at = Index + 1; at < Context.Instrs.Count; at++)
            {
                if (Matches(at, predicates))
                {
                    Index = at;
                    return true;
                }
            }
            return false;
        }

        public bool TryGotoPrev(params Func<Instruction, bool>[] predicates)
        {
            for (int at = Index - 1; at >= 0; at--)
            {
                if (Matches(at, predicates))
                {
                    Index = at;
                    return true;
                }
            }
            return false;
        }

        public ILLabel MarkLabel()
        {
            return new ILLabel { Target = Next };
        }

        /// <summary>Inserts before Next; the cursor stays before the same instruction.</summary>
        public ILCursor Emit(OpCode opcode, object operand = null)
        {
            Instruction instruction = Instruction.Create(OpCodes.Nop);
            instruction.OpCode = opcode;
            instruction.Operand = operand;
            Context.Instrs.Insert(Index++, instruction);
            return this;
        }

        /// <summary>The delegate takes its arguments from the stack.</summary>
        public ILCursor EmitDelegate<T>(T action) where T : Delegate
        {
            return Emit(OpCodes.Call, action);
        }
    }
}
