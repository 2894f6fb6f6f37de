/*
 * Builds Control's boss fight onto one PlayMaker machine. Bind passes the config file to every
 * part, then to the body box log and the look. Build first checks for an Entrance Sing state and
 * stops if it finds one. Otherwise it clears every shared readiness hook, lets each part prepare
 * on a shared Kit, adds the sung entrance and the full roar, and then builds each part in array
 * order. After the parts are built, the hub and the guard wire their transitions and a death
 * handler and two components are added. A breadth-first walk then logs reachable, unreachable and
 * dead-end states, and the state-to-move map is sent to the lab.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using Silksong.FsmUtil;
using ThirdAcolyte.Core;
using ThirdAcolyte.Lab;
using UnityEngine;
using Do = ThirdAcolyte.Core.Do;

namespace ThirdAcolyte.Boss;

/// <summary>
/// Control's machine: the parts that build his moves and functions onto one <see cref="PlayMakerFSM"/>.
/// They are bound, prepared and built in the order of <see cref="Parts"/>.
/// </summary>
internal static class Brain
{
    /// <summary>
    /// Binds every part's config entries, then those of the body box log and the look.
    /// </summary>
    public static void Bind(ConfigFile config)
    {
        foreach (Part p in Parts)
        {
            p.Bind(config);
        }
        BodyBoxLog.Bind(config);
        Look.Bind(config);
    }

    /// <summary>
    /// Bind, Prepare and Build each walk this array front to back, so moving an entry changes when
    /// that part runs relative to the others.
    /// </summary>
    public static readonly Part[] Parts =
    {
        new Hub(),
        new SoulBody(),
        new Moves.ReachSlash(),
        new Moves.SilkDome(),
        new Moves.Guard(),
        new Moves.StoopDive(),
        new Moves.SungVanish(),
        new Moves.ChoirBurst(),
        new Moves.RuneLanding(),
        new Moves.SungBlade(),
        new SoulWisp(),
        new Moves.WingEvade(),
        new Practice(),
        new Stagger(),
        new Phases(),
        new Ending(),
        new Voices(),
        new Music(),
    };

    internal static void Build(PlayMakerFSM f)
    {
        // Entrance Sing is the state BuildEntrance adds, so its presence marks a machine this
        // method has already built. Without this check, a second call would add every part's
        // states and actions again.
        if (f.GetState("Entrance Sing") != null)
        {
            return; // already built on this machine
        }
        // The whole build is timed under one label, and each part is timed again inside it.
        using (Clock.Time("his machine built (all parts)"))
        {
        // The Kit wraps this machine and is the one object every part's Prepare and Build
        // receives, so shared state such as MoveOf, Chant and Health lives on it.
        Kit k = new Kit(f);
        Sound.Warm();
        if (k.Touch != null)
        {
            k.Touch.damageDealt = 1; // his contact damage from the start
        }

        ResetHooks();
        // With ?., a missing sphere child passes null to UseHaze rather than throwing here.
        Aura.UseHaze(k.Child("grand_reed_spell_sphere")?.transform.Find("haze2")); // his moves' shared aura haze
        foreach (Part p in Parts)
        {
            p.Prepare(k); // every part's setup, before any is built
        }

        // The entrance is built before the parts, so its states and its MoveOf entries already
        // exist when each part's Build runs.
        BuildEntrance(k);
        foreach (Part p in Parts)
        {
            using (Clock.Time("part built: " + p.Name))
            {
                p.Build(k);
            }
        }

        Hub.Wire(k);           // after every part has been built
        Moves.Guard.Wire(k);
        // On death, the running move is interrupted through the Kit and the lab receives a death
        // note for this body.
        k.Health.OnDeath += () =>
        {
            k.Interrupt();
            LabBridge.Note(k.Self, "death");
        };
        // BodyBoxLog is added every time this line is reached, while Look is added only when
        // absent. The Entrance Sing check above is what keeps a second build from reaching here.
        k.Self.AddComponent<BodyBoxLog>().Init(k.Arena.Floor);
        if (k.Self.GetComponent<Look>() == null)
        {
            k.Self.AddComponent<Look>();
        }

        // The walk runs after every transition has been set, so its log describes the finished
        // machine.
        Walk(k);

        LabBridge.Moves(k.Self, k.MoveOf);   // the lab's map of states to moves
        ThirdAcolytePlugin.Log.LogInfo($"acolyte: Control machine built ({k.MoveOf.Count} states mapped to moves)");
        }
    }

    /// <summary>
    /// Every hook his parts can fill in, cleared before a machine is built, so a hook is never
    /// left pointing at a part that is not being built.
    /// </summary>
    private static void ResetHooks()
    {
        Hub.BurstDue = _ => false;
        Hub.CutReady = _ => false;
        Hub.VanishReady = _ => false;
        Hub.RuneReady = _ => false;
        Hub.StoopReady = _ => false;
        Hub.GuardReady = _ => false;
        Hub.DomeReady = _ => false;
        Hub.PhaseDue = _ => 0;
        Moves.WingEvade.Ready = _ => false;
        Moves.ChoirBurst.OrbsLive = () => false;
        Moves.RuneLanding.RippleLive = () => false;
    }

    /// <summary>
    /// Walks his machine from its start and its global transitions and logs how many states are
    /// reachable, which mapped states are unreachable or dead ends, and how many stock states go unused.
    /// </summary>
    private static void Walk(Kit k)
    {
        // The full state list is used only for the final count of unused stock states. The search
        // itself works on names.
        FsmState[] states = k.Fsm.Fsm.States;
        HashSet<string> seen = new();
        Queue<string> todo = new();
        // Reach skips null or empty targets and queues each name at most once, because HashSet.Add
        // returns false for a name already seen.
        void Reach(string name)
        {
            if (!string.IsNullOrEmpty(name) && seen.Add(name))
            {
                todo.Enqueue(name);
            }
        }
        // The start state and every global transition's target seed the search, because a global
        // transition can be taken from any state.
        Reach(k.Fsm.Fsm.StartState);
        foreach (FsmTransition t in k.Fsm.Fsm.GlobalTransitions)
        {
            Reach(t.ToState);
        }
        while (todo.Count > 0)
        {
            // A transition can name a state that GetState cannot find. That name still counts as
            // seen but has no edges to follow.
            FsmState s = k.Fsm.Fsm.GetState(todo.Dequeue());
            if (s == null)
            {
                continue;
            }
            foreach (FsmTransition t in s.Transitions)
            {
                Reach(t.ToState);
            }
        }
        // Only states mapped to moves are judged here. A mapped state counts as a dead end only if
        // it was reached and has no outgoing transitions.
        List<string> unreachable = new(), deadEnds = new();
        foreach (string name in k.MoveOf.Keys)
        {
            FsmState s = k.Fsm.Fsm.GetState(name);
            if (s == null)
            {
                continue; // a mapped state this machine does not have
            }
            if (!seen.Contains(name))
            {
                unreachable.Add(name);
            }
            else if (s.Transitions.Length == 0)
            {
                deadEnds.Add(name);
            }
        }
        // Counts states that are neither reached nor mapped. For example, with 50 states, 42 seen
        // and 3 unseen mapped ones, the remaining 5 unseen states make stockDead 5.
        int stockDead = 0;
        foreach (FsmState s in states)
        {
            if (!seen.Contains(s.Name) && !k.MoveOf.ContainsKey(s.Name))
            {
                stockDead++;
            }
        }
        string line = $"acolyte: machine walk: {seen.Count} of {states.Length} states reachable; {k.MoveOf.Count} belong to moves; " +
                      $"unreachable: {(unreachable.Count == 0 ? "none" : string.Join(", ", unreachable))}; " +
                      $"dead ends: {(deadEnds.Count == 0 ? "none" : string.Join(", ", deadEnds))}; " +
                      $"stock states left unused: {stockDead}";
        // Unused stock states alone never raise a warning; only unreachable or dead-end move
        // states do.
        if (unreachable.Count > 0 || deadEnds.Count > 0)
        {
            ThirdAcolytePlugin.Log.LogWarning(line);
        }
        else
        {
            ThirdAcolytePlugin.Log.LogInfo(line);
        }
    }

    /// <summary>
    /// Makes a roar emitter spawn its waves at the owner of the machine it runs in: his body.
    /// </summary>
    public static void RoarFromHim(StartRoarEmitter emitter)
    {
        // UseOwner makes the spawn point whichever GameObject owns the running FSM, so any emitter
        // in his machine can be passed in.
        emitter.spawnPoint = new FsmOwnerDefault
        {
            OwnerOption = OwnerDefaultOption.UseOwner,
        };
    }

    private static void BuildEntrance(Kit k)
    {
        // The chant comes from the stock Sing state's sing action. If the state, the action or its
        // table is missing, Chant keeps whatever the Kit already held.
        EnemySingControl sing = k.Fsm.GetState("Sing")?.GetFirstActionOfType<EnemySingControl>();
        if (sing?.singAudioTable != null)
        {
            k.Chant = sing.singAudioTable.Value as RandomAudioClipTable;
        }
        // Held in a local, so the Enter lambda uses the table as it stood at build time even if
        // k.Chant changes later.
        RandomAudioClipTable chant = k.Chant;

        // The new state is named Entrance Sing, the name Build checks for to detect a machine it
        // has already built.
        FsmState entrance = k.New("Entrance", "Entrance Sing");
        float roared = 0f;   // seconds into the scream; Hornet's state is logged at 0.5
        // Both counters are captured by the roar action below. told makes its 0.5 s log happen
        // once per entry.
        bool told = false;
        entrance.AddAction(new Do
        {
            What = "the entrance: no cobwebs, targets the player, sings his own chant in the Sing pose until the battle starts",
            Enter = () =>
            {
                // Each cobweb variable is looked up by name and hidden only when it exists and
                // holds an object, so a machine lacking either one is left alone.
                foreach (string name in new[] { "Cobweb1", "Cobweb2" })
                {
                    FsmGameObject web = k.Fsm.FsmVariables.FindFsmGameObject(name);
                    if (web != null && web.Value != null)
                    {
                        web.Value.SetActive(false);
                    }
                }
                // Both target variables are pointed at the hero only when a hero exists; otherwise
                // they keep their stock values.
                if (HeroController.instance != null)
                {
                    foreach (string name in new[] { "Target", "Hero" })
                    {
                        FsmGameObject target = k.Fsm.FsmVariables.FindFsmGameObject(name);
                        if (target != null)
                        {
                            target.Value = HeroController.instance.gameObject;
                        }
                    }
                }
                k.Play("Sing");
                AudioSource voice = k.Voice();
                // With no chant table or no selected clip, the Sing pose plays without a voice.
                AudioClip got = chant != null ? chant.SelectClip() : null;
                if (voice != null && got != null)
                {
                    voice.clip = got;
                    voice.loop = true;
                    voice.pitch = Voices.VoicePitch; // slowed: reads as his own voice
                    voice.Play();
                }
            },
            Exit = () =>
            {
                // Exit stops the looping chant and turns looping off, so the voice source does not
                // keep repeating the chant after the entrance.
                AudioSource voice = k.Voice();
                if (voice != null)
                {
                    voice.Stop();
                    voice.loop = false;
                }
            },
        });
        // Set Rest Type's FINISHED now leads into the entrance, and any one of the three start
        // events moves it on to Wake.
        k.Fsm.ChangeTransition("Set Rest Type", "FINISHED", entrance.Name);
        entrance.AddTransition(Acolyte.GatesClosed, "Wake");
        entrance.AddTransition("BATTLE START", "Wake");
        entrance.AddTransition("TOOK DAMAGE", "Wake");

        FsmState roar = k.Fsm.MustGetState("Roar?");
        foreach (StartRoarEmitter em in roar.GetActionsOfType<StartRoarEmitter>())
        {
            RoarFromHim(em);
            em.stunHero = new FsmBool { Value = true };       // full-size waves that hold Hornet
            em.roarBurst = new FsmBool { Value = false };
            em.isSmall = new FsmBool { Value = false };
            em.stopOnExit = true;
        }
        foreach (AudioPlayRandomVoiceFromTable vox in roar.GetActionsOfType<AudioPlayRandomVoiceFromTable>())
        {
            vox.Enabled = false; // the stock scream voice stays silent
        }
        // These are also reset on every entry into the roar by Enter below.
        roared = 0f;
        told = false;
        // Inserted at index 0, so its Enter runs before the stock actions of Roar?, including the
        // Wait whose length it sets before that Wait starts.
        roar.InsertAction(0, new Do
        {
            What = "the entrance scream: full roar waves that hold Hornet until it ends, his bellow, a big shake; 1.6 s, so the battle's start comes inside it",
            Update = () =>
            {
                // Adds up time since Enter and logs once when it reaches 0.5 s; at 60 fps that
                // happens around the 30th frame, after which told silences it.
                roared += Time.deltaTime;
                if (told || roared < 0.5f)
                {
                    return;
                }
                told = true;
                HeroController hero = HeroController.instance;
                tk2dSpriteAnimator a = hero == null ? null : hero.GetComponent<tk2dSpriteAnimator>();
                ThirdAcolytePlugin.Log.LogInfo("entrance: 0.5 s into the scream Hornet " + (hero == null
                    ? "is missing"
                    : $"accepts input {hero.acceptingInput}, control given up {hero.controlReqlinquished}, clip {(a != null && a.CurrentClip != null ? a.CurrentClip.name : "?")}"));
            },
            Enter = () =>
            {
                roared = 0f;
                told = false;
                Wait wait = roar.GetFirstActionOfType<Wait>();
                if (wait != null)
                {
                    wait.time.Value = 1.6f; // the scream's length
                }
                // The big camera shake starts on entry, with his body as its source.
                Shake.Do(GlobalSettings.Camera.BigShake, k.Self);
            },
        });
        // Wake's FINISHED now goes to Roar?, giving the opening path Set Rest Type, Entrance Sing,
        // Wake, Roar?.
        k.Fsm.ChangeTransition("Wake", "FINISHED", roar.Name);

        // State->move mappings for the lab's breakdown and move tallies.
        k.MoveOf["Wake"] = "Entrance";
        // These map the stock opening states to the Entrance move, alongside what the parts add,
        // for the lab's tallies.
        k.MoveOf["Roar?"] = "Entrance";
        k.MoveOf["Set Rest Type"] = "Entrance";
    }
}
