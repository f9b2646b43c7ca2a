/*
 * Turns a method's IL bytes into a lazy sequence of instruction objects, so callers can find which
 * methods and fields a method uses and where its switches jump. The static constructor fills a
 * table from every public static field of OpCodes. GetEnumerator reads one or two opcode bytes,
 * looks up the OpCode, and uses its OperandType to decide how many operand bytes to skip or
 * decode. Method tokens, field tokens and switch targets are kept in subclasses of ILInstruction;
 * every other operand is skipped, so only its opcode survives. Position is a local of the
 * iterator, so each enumeration decodes from the first byte again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace CallGraphExport
{
    /// <summary>
    /// One decoded IL instruction.
    /// </summary>
    public class ILInstruction
    {
        public OpCode OpCode;

        public ILInstruction(OpCode opCode)
        {
            this.OpCode = opCode;
        }
    }

    /// <summary>
    /// A switch; Targets holds the IL offset of each of its targets.
    /// </summary>
    public class SwitchInstruction : ILInstruction
    {
        public int[] Targets;

        public SwitchInstruction(OpCode opCode, int[] targets) : base(opCode)
        {
            this.Targets = targets;
        }
    }

    /// <summary>
    /// An instruction whose operand is a method token (call, callvirt, newobj, ldftn, ...).
    /// </summary>
    public class MethodCallInstruction : ILInstruction
    {
        public int Token;

        public MethodCallInstruction(OpCode opCode, int token) : base(opCode)
        {
            this.Token = token;
        }
    }

    /// <summary>
    /// An instruction whose operand is a field token (ldfld, stsfld, ldflda, ...).
    /// </summary>
    public class FieldAccessInstruction : ILInstruction
    {
        public int Token;

        public FieldAccessInstruction(OpCode opCode, int token) : base(opCode)
        {
            this.Token = token;
        }
    }

    /// <summary>
    /// Decodes a method's IL body into its instructions, in order.
    /// </summary>
    public class MethodBodyReader : IEnumerable<ILInstruction>
    {
        /// <summary>
        /// Every opcode keyed by its value: one-byte opcodes as 0x00-0xFF, two-byte ones as
        /// 0xFE00-0xFEFF.
        /// </summary>
        private static Dictionary<int, OpCode> OpCodeTable = new Dictionary<int, OpCode>();

        private byte[] IL;

        static MethodBodyReader()
        {
            foreach (FieldInfo field in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                OpCode opCode = (OpCode)field.GetValue(null);
                // OpCode.Value is a short, so a two-byte value such as 0xFE01 is negative. The
                // ushort cast turns it back into 0xFE01, which is the key GetEnumerator builds.
                OpCodeTable[(ushort)opCode.Value] = opCode;
            }
        }

        public MethodBodyReader(MethodInfo method)
        {
            // Needs a method that has an IL body; GetMethodBody gives none for abstract or extern
            // methods.
            this.IL = method.GetMethodBody().GetILAsByteArray();
        }

        public IEnumerator<ILInstruction> GetEnumerator()
        {
            int position = 0;
            while (position < this.IL.Length)
            {
                int value = this.IL[position++];
                if (value == 0xFE)
                {
                    // A leading 0xFE byte is the two-byte prefix, so the bytes FE 01 become the
                    // key 0xFE01.
                    value = 0xFE00 | this.IL[position++];
                }
                // A byte with no opcode in the table throws KeyNotFoundException and ends the
                // enumeration.
                OpCode opCode = OpCodeTable[value];
                switch (opCode.OperandType)
                {
                    case OperandType.InlineNone:
                        yield return new ILInstruction(opCode);
                        break;
                    case OperandType.ShortInlineBrTarget:
                    case OperandType.ShortInlineI:
                    case OperandType.ShortInlineVar:
                        // Skips a one-byte operand: a short branch offset, an int8 constant, or a
                        // short local or argument index.
                        position += 1;
                        yield return new ILInstruction(opCode);
                        break;
                    case OperandType.InlineVar:
                        // Skips a two-byte local or argument index.
                        position += 2;
                        yield return new ILInstruction(opCode);
                        break;
                    case OperandType.InlineI8:
                    case OperandType.InlineR:
                        // Skips an eight-byte int64 or float64 constant.
                        position += 8;
                        yield return new ILInstruction(opCode);
                        break;
                    case OperandType.InlineMethod:
                        position += 4;
                        // Position moves on first, so the token is read from the four bytes just
                        // passed. BitConverter uses the machine's byte order, and IL is
                        // little-endian.
                        yield return new MethodCallInstruction(opCode, BitConverter.ToInt32(this.IL, position - 4));
                        break;
                    case OperandType.InlineField:
                        position += 4;
                        yield return new FieldAccessInstruction(opCode, BitConverter.ToInt32(this.IL, position - 4));
                        break;
                    case OperandType.InlineSwitch:
                        int count = BitConverter.ToInt32(this.IL, position);
                        // Here position is just past the opcode. The table holds a four-byte
                        // count, then one four-byte offset per target, each relative to the end of
                        // the table. Example: a switch opcode at offset 10 with count 3 gives
                        // position 11 and next = 11 + 4 + 12 = 27, so a stored offset of 5 targets
                        // 32.
                        int next = position + 4 + 4 * count;
                        int[] targets = new int[count];
                        for (int i = 0; i < count; i++)
                        {
                            targets[i] = next + BitConverter.ToInt32(this.IL, position + 4 + 4 * i);
                        }
                        position = next;
                        yield return new SwitchInstruction(opCode, targets);
                        break;
                    default:
                        // InlineBrTarget, InlineI, InlineSig, InlineString, InlineTok, InlineType
                        // and ShortInlineR: a four-byte operand.
                        position += 4;
                        yield return new ILInstruction(opCode);
                        break;
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            // The non-generic form returns the same iterator.
            return this.GetEnumerator();
        }
    }
}
