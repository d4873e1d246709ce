using Monocle;
using Celeste;
using Microsoft.Xna.Framework;
using Celeste.Mod;
using Celeste.Mod.Entities;
using MonoMod.Cil;
using System.Reflection;

namespace Celeste.Mod.hELPER
{
    [CustomEntity("hELPER/ReverseBhopController")]
    internal class ReverseBhopController : Entity
    {
        /// <summary>
        /// The float overload of Math.Abs, called from the emitted IL.
        /// </summary>
        private static MethodInfo Math_Abs = typeof(System.Math).GetMethod("Abs", 
                                                  BindingFlags.Static | BindingFlags.Public, 
                                                  null, 
                                                  new System.Type[] {typeof(float)}, 
                                                  null);
        /// <summary>
        /// moveX is private on Player, so it is read through reflection.
        /// </summary>
        private static FieldInfo Player_moveX = typeof(Player).GetField("moveX", BindingFlags.NonPublic | BindingFlags.Instance);
        private static FieldInfo Player_Speed = typeof(Player).GetField("Speed", BindingFlags.Public | BindingFlags.Instance);
        private static FieldInfo Vector_X     = typeof(Vector2).GetField("X", BindingFlags.Public | BindingFlags.Instance);
        
        public bool State;

        public ReverseBhopController(EntityData data, Vector2 offset) : base(data.Position + offset)
        {
            State = data.Bool("state");
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);

            // The entity only updates while State is true; the jump hook reads State itself, not
            // Active.
            Active = State;
        }

        /// <summary>
        /// Expects the method to contain, in order, the Ldflda that starts the Speed.X update and a
        /// later Stind_R4 storing into it. Inserted code goes before the earlier of the two Ldflda
        /// found going back from the store, with the player already on the stack.
        /// </summary>
        public static void JumpHook(ILContext context)
        {
            // begin cursoring
            ILCursor cursor = new ILCursor(context);

            // The program should only seek to detect the *type* of the instruction, not details of the field being loaded

            // begin by going to where if statement of original code segment
            cursor.TryGotoNext(instruction => instruction.OpCode == Mono.Cecil.Cil.OpCodes.Ldflda);

            // label this position (insert non-logical entry point from immediately before the if statement)
            ILLabel loadPoint = cursor.MarkLabel(); // before if statement

            cursor.TryGotoNext(instruction => instruction.OpCode == Mono.Cecil.Cil.OpCodes.Stind_R4);

            // label this position (insert non-logical exit point at the store instruction)
            ILLabel storePoint = cursor.MarkLabel();

            // go back to the Ldflda instructions
            cursor.TryGotoPrev(instruction => instruction.OpCode == Mono.Cecil.Cil.OpCodes.Ldflda);
            
            cursor.TryGotoPrev(instruction => instruction.OpCode == Mono.Cecil.Cil.OpCodes.Ldflda);

            // our idea:
            /*
                dup
                ldflda Player.Speed
                ldflda Speed.X

                if (Math.Abs(Player.Speed.X) + 40.0f < 90.0f)
                {
                   this.Speed.X += (float)this.moveX * 40.0f;
                } else {
                    ... (original code that already exists; we dup / ldflda instructions first,
                    but that doesn't matter as they're only addresses)
                }
            */

            // duplicate player address on the stack
            cursor.Emit(Mono.Cecil.Cil.OpCodes.Dup);

            // The player is duplicated so this delegate can consume one copy. With no controller
            // in the level, or State false, control branches to the original code with the player
            // still on the stack.
            cursor.EmitDelegate<System.Func<Player, bool>>((player) => {
                // Uses the first controller found; any others are ignored.
                return player.SceneAs<Level>().Entities.FindFirst<ReverseBhopController>()?.State ?? false;
            });

            // branch to original code if the bool in there is false
            cursor.Emit(Mono.Cecil.Cil.OpCodes.Brfalse_S, loadPoint);

            // player address is removed from the stack by load of Speed.X
            // emit instructions to load Speed.X onto the stack (on top of player address)
            cursor.Emit(Mono.Cecil.Cil.OpCodes.Ldflda, Player_Speed); // 1 address on stack, Speed address
            // This leaves the address of Speed.X, which is duplicated because Ldind_R4 consumes
            // one copy and the final Stind_R4 needs the other.
            cursor.Emit(Mono.Cecil.Cil.OpCodes.Ldflda, Vector_X);     // 1 address on stack, Speed.X address

            // duplicate address
            cursor.Emit(Mono.Cecil.Cil.OpCodes.Dup); // we could avoid this if we wanted to get a few more instructions and loads ;)

            // load Speed.X
            cursor.Emit(Mono.Cecil.Cil.OpCodes.Ldind_R4);

            // we want this loaded into the Math.Abs function
            cursor.Emit(Mono.Cecil.Cil.OpCodes.Call, Math_Abs);

            /*
              Our instructions are:
              ldc.r4 40f;
              add;
              ldarg.0;
              ldfld int Celeste.Player::moveX;
              conv.r4;
              mul;
              then branch to the store instruction
            */
            cursor.Emit(Mono.Cecil.Cil.OpCodes.Ldc_R4, 40f);
            cursor.Emit(Mono.Cecil.Cil.OpCodes.Add);
            cursor.Emit(Mono.Cecil.Cil.OpCodes.Ldarg_0);
            cursor.Emit(Mono.Cecil.Cil.OpCodes.Ldfld, Player_moveX);
            cursor.Emit(Mono.Cecil.Cil.OpCodes.Conv_R4);
            // Speed.X becomes (|Speed.X| + 40) * moveX. Example: Speed.X -90 with moveX 1 gives
            // 130, while moveX 0 gives 0.
            cursor.Emit(Mono.Cecil.Cil.OpCodes.Mul);

            // jump to before store instruction
            cursor.Emit(Mono.Cecil.Cil.OpCodes.Br_S, storePoint);
        }
    }
}
