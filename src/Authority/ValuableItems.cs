/*
 * Holds a table of valuable and trap script class names, each with an optional note. Name lookups
 * against this table answer whether a script counts as a valuable and return its note. FindScript
 * scans a grab object's components for the first listed script, using one static list that it
 * clears before and after each scan. HostOnlyReason then reads the live state of that script,
 * taken from an Entry, and returns a short reason while the object must stay on the host, or null
 * when it may remote.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace NetworkSync.Authority
{
    // Valuables and traps whose own scripts drive them, with a note on when they stay host-only.
    internal static class ValuableItems
    {
        /// <summary>
        /// Short area word, in the same form as ISystem.Area.
        /// </summary>
        public const string Area = "valuables";

        /// <summary>
        /// Keys are bare class names, matched case-sensitively. A null value still marks the script
        /// as a valuable; it only means no host-only condition is noted.
        /// </summary>
        private static readonly Dictionary<string, string> Notes = new Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            ["ValuableStarWand"] = null,
            ["LighterValuable"] = null,
            ["PhoneValuable"] = "ringing on its own (not held)",
            ["ScreamDollValuable"] = null,
            ["ValuableCubeBall"] = "not held (loose cube bounces on its own)",
            ["CrystalBallValuable"] = null,
            ["JackhammerValuable"] = null,
            ["SnakeInACanValuable"] = null,
            ["FireExtinguisherValuable"] = null,
            ["FlamethrowerValuable"] = null,
            ["ValuableBoombox"] = null,
            ["ValuableCocktail"] = null,
            ["ValuableTray"] = null,
            ["ValuableCar"] = "not held / driving",
            ["ValuableHorseOnWheels"] = "not held / driving",
            ["ValuablePlane"] = "not held / driving / flying",
            ["ValuableEgg"] = "about to hatch (screaming) / exploding",
            ["BabyHeadValuable"] = "awake and crying on its own (not held)",
            ["BarrelValuable"] = null,
            ["BlenderValuable"] = null,
            ["GumballValuable"] = null,
            ["IceSawValuable"] = "triggered (saw running on its own)",
            ["MilkValuable"] = null,
            ["TrafficLightValuable"] = null,
            ["WizardBroomValuable"] = "opened (for good: an opened broom flies whenever it is outside a cart)",
            ["AnimalCrateTrap"] = "triggered (for good: pounds once it went off)",
            ["BottleTrap"] = "triggered (flying)",
            ["ChompBookTrap"] = "triggered (attacking)",
            ["ClownTrap"] = "triggered (warning / countdown, then explodes)",
            ["FanTrap"] = null,
            ["FrogTrap"] = "not held after its first pickup (it re-triggers on every release and jumps around)",
            ["GrandfatherClockTrap"] = null,
            ["MusicBoxTrap"] = null,
            ["PropaneTankTrap"] = "triggered (flying)",
            ["ToyMonkeyTrap"] = "triggered (hopping)",
            ["TrapGramophone"] = null,
            ["TrapRadio"] = null,
            ["TrapTV"] = null
        };

        /// <summary>
        /// True for every listed name, including those whose note is null.
        /// </summary>
        public static bool IsValuableScript(string scriptName)
        {
            return scriptName != null && Notes.ContainsKey(scriptName);
        }

        /// <summary>
        /// Null comes back both for unknown names and for listed names without a note, so use
        /// IsValuableScript to tell the two apart.
        /// </summary>
        public static string HostOnlyNote(string scriptName)
        {
            string note;
            return scriptName != null && Notes.TryGetValue(scriptName, out note) ? note : null;
        }

        /// <summary>
        /// Reused by FindScript so that it does not allocate a new list on each call.
        /// </summary>
        private static readonly List<MonoBehaviour> Scratch = new List<MonoBehaviour>(16);

        // First matching script on an object, found by the class name the scripts are shipped under
        // (no namespace).
        public static MonoBehaviour FindScript(PhysGrabObject pgo)
        {
            // A null object returns null before the shared list is touched.
            if (pgo == null) return null;
            Scratch.Clear();
            // The true argument includes inactive children, so scripts on disabled parts are found
            // too.
            pgo.GetComponentsInChildren(true, Scratch);
            MonoBehaviour found = null;
            for (int i = 0; i < Scratch.Count; i++)
            {
                MonoBehaviour script = Scratch[i];
                // The empty-namespace check skips classes from other namespaces that happen to
                // share a listed name. Components are checked in the order returned, and the first
                // match wins.
                if (script != null && string.IsNullOrEmpty(script.GetType().Namespace) && Notes.ContainsKey(script.GetType().Name))
                {
                    found = script;
                    break;
                }
            }
            // Cleared again so the static list keeps no component references between calls.
            Scratch.Clear();
            return found;
        }

        // Why this valuable stays on the host, or null when it may remote.
        public static string HostOnlyReason(Entry e, bool cargo = false)
        {
            MonoBehaviour script = e.ValScript;
            // A missing or destroyed script gives null, which means the object may remote.
            if (!script) return null;
            PhysGrabObject pgo = e.Pgo;
            // Cargo forces released to true. Otherwise it is true only on the master client while
            // nobody is grabbing, so on other clients the let-go branches fire only for cargo.
            bool released = cargo || (PhotonNetwork.IsMasterClient && pgo && pgo.playerGrabbing.Count == 0);
            switch (script)
            {
                // For example, a released car gives "toy car let go" whatever its state. A held
                // car gives a reason only in Driving, and null in any other state.
                case ValuableCar car:
                    return released
                        ? "toy car let go"
                        : (car.currentState == ValuableCar.State.Driving
                            ? "toy car driving"
                            : null);
                case ValuableHorseOnWheels horse:
                    return released
                        ? "horse let go"
                        : (horse.currentState == ValuableHorseOnWheels.State.Driving
                            ? "horse driving"
                            : null);
                case ValuablePlane plane:
                    return released
                        ? "toy plane let go"
                        : (plane.currentState >= ValuablePlane.State.Driving
                            ? "toy plane driving / flying"
                            : null);
                case ValuableEgg egg:
                    // The egg ignores whether it is held. About_To_Hatch and every later state
                    // keep it on the host.
                    return egg.currentState >= ValuableEgg.State.About_To_Hatch
                        ? "egg hatching"
                        : null;
                case BabyHeadValuable head:
                    // All three conditions must hold: released, awake and players nearby.
                    return released && head.isAwake && head.playersNearby
                        ? "baby head crying"
                        : null;
                case IceSawValuable saw:
                    return saw.trapActive
                        ? "ice saw triggered"
                        : null;
                case WizardBroomValuable broom:
                    // Either flag keeps the broom on the host, whether or not it is held.
                    return (broom.trapTriggered || broom.trapActive)
                        ? "broom flying"
                        : null;
                case BottleTrap bottle:
                    return bottle.trapActive
                        ? "bottle flying"
                        : null;
                case PropaneTankTrap tank:
                    return tank.trapActive
                        ? "propane tank flying"
                        : null;
                case ChompBookTrap book:
                    return book.trapActive
                        ? "chomp book attacking"
                        : null;
                case ToyMonkeyTrap monkey:
                    return monkey.trapActive
                        ? "toy monkey playing"
                        : null;
                case FrogTrap frog:
                    // Once everPickedUp is set, every later release keeps the frog on the host,
                    // even while its trap is inactive.
                    return released && (frog.trapActive || frog.everPickedUp)
                        ? "frog jumping"
                        : null;
                case AnimalCrateTrap crate:
                    return crate.trapActive || crate.trapTriggered
                        ? "animal crate pounding"
                        : null;
                case ClownTrap clown:
                    // Any one of the three flags is enough, so the warning countdown already
                    // counts.
                    return clown.trapTriggered || clown.trapActive || clown.CountDownActive
                        ? "clown triggered"
                        : null;
                case ValuableCubeBall _:
                    // A held cube may remote. Only release matters for it.
                    return released ? "cube loose" : null;
                case PhoneValuable phone:
                    // Both conditions must hold: released and ringing.
                    return released && phone.phoneRinging ? "phone ringing" : null;
                default:
                    // Listed scripts without a case here, such as ValuableStarWand, always may
                    // remote.
                    return null;
            }
        }
    }
}
