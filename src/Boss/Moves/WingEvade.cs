/*
 * The Wing Evade: his stock evade (Evade Antic, then the leap away from Hornet) that throws a soul
 * wisp as he leaves, taken when she is above him and there is room behind him. Ready is what the
 * Hub and the Guard ask; Brain resets it to false between fights and Build sets it.
 */
using System;
using BepInEx.Configuration;
using HutongGames.PlayMaker;
using Silksong.FsmUtil;
using ThirdAcolyte.Core;

namespace ThirdAcolyte.Boss.Moves;

/// <summary>The leap back from Hornet above him, leaving a soul wisp behind.</summary>
internal sealed class WingEvade : Part
{
    private static ConfigEntry<float> minRoom;
    private static Kit kit;

    /// <summary>Whether he may evade now; false until Build.</summary>
    public static Func<Kit, bool> Ready = _ => false;

    public override string Name => "Wing Evade";

    /// <summary>Ready for the fight's own machine, for callers that hold no kit.</summary>
    public static bool CanNow() => kit != null && Ready(kit);

    public override void Bind(ConfigFile config)
    {
        minRoom = config.Bind("Move: Wing Evade", "MinRoom", 4f,
            "How much room behind him he needs to take the evade (u).");
    }

    public override void Build(Kit k)
    {
        kit = k;
        FsmState antic = k.Adopt(Name, "Evade Antic");
        FsmState leap = k.Adopt(Name, "Evade");
        antic.InsertAction(0, new Do { What = "the Wing Evade begins", Enter = () => k.Began(Name) });
        leap.InsertAction(0, new Do
        {
            What = "he leaps back and leaves a soul wisp where he stood",
            Enter = () => { if (SoulWisp.CanThrow()) SoulWisp.Throw(k.Self.transform.position); }
        });
        k.Fsm.ChangeTransition("Evade", "FINISHED", k.MoveEnd.Name);
        k.Entry["EVADE"] = antic.Name;
        Ready = kit => SoulWisp.Loaded && kit.RoomToward(kit.Self.transform.localScale.x < 0f ? -1f : 1f) >= minRoom.Value;
    }
}
