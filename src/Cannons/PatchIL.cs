/*
 * Turns a matched instruction into a call to a static method and returns an argument load to yield
 * before it, moving the labels so branches reach that load.
 */
using System.Reflection.Emit;
using HarmonyLib;

namespace JalneTix.Cannons;

static class PatchIL
{
    internal static CodeInstruction ReplaceWithCall(CodeInstruction original, OpCode loadArgument, System.Reflection.MethodInfo replacement)
    {
        var argument = new CodeInstruction(loadArgument);
        argument.labels.AddRange(original.labels);
        original.labels.Clear();
        original.opcode = OpCodes.Call;
        original.operand = replacement;
        return argument;
    }
}
