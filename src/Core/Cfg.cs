/*
 * Declares and binds every user setting of the mod in a BepInEx config file, grouped into numbered
 * sections: experimental authority modes, the main authority and instant-grab modes, the debug
 * panel, and advanced network timing. Bind must run before anything reads these fields, because
 * each one is a null static until then. The rest of the mod reads the current values through the
 * entries' Value properties. The descriptions are the text users see, and they state that each
 * player's own value decides for that player.
 */
using System.Diagnostics.CodeAnalysis;
using BepInEx.Configuration;
using NetworkSync.Diag;
using UnityEngine;

namespace NetworkSync.Core
{
    internal static class Cfg
    {
        /// <summary>
        /// Every field here stays null until Bind assigns it. Safe.Report checks Verbose for null
        /// before reading it.
        /// </summary>
        public static ConfigEntry<bool> CartAuthority;
        public static ConfigEntry<bool> InstantTumble;
        public static ConfigEntry<bool> InstantGuns;
        public static ConfigEntry<bool> InstantMelee;
        public static ConfigEntry<bool> InstantActiveTraps;
        public static ConfigEntry<bool> InstantHeads;
        public static ConfigEntry<bool> HandAuthority;
        public static ConfigEntry<bool> ContactAuthority;
        public static ConfigEntry<bool> SmoothRemote;
        public static ConfigEntry<bool> InstantDoors;
        public static ConfigEntry<bool> InstantSpecialItems;
        public static ConfigEntry<bool> InstantTools;
        public static ConfigEntry<bool> InstantTrapValuables;
        public static ConfigEntry<bool> InstantInventory;
        public static ConfigEntry<KeyCode> OverlayKey;
        public static ConfigEntry<bool> Overlay;
        public static ConfigEntry<bool> Verbose;
        public static ConfigEntry<int> StateRate;
        public static ConfigEntry<float> ReleaseSettleSeconds;
        public static ConfigEntry<float> InterpBackTimeMin;
        public static ConfigEntry<float> InterpBackTimeMax;

        /// <summary>
        /// Each entry is identified by its section and key together. Renaming either one makes
        /// BepInEx treat it as a new entry at its default value. The numbers at the start of the
        /// section names set their order on the info panel's Settings page, which sorts rows
        /// ordinally by section and then key.
        /// </summary>
        public static void Bind(ConfigFile f)
        {
            // Defaults to off, as do the other two entries in section 1.
            CartAuthority = f.Bind("1. Experimental", "Cart Authority (Experimental)", false,
                "EXPERIMENTAL - better keep it OFF for now. ON: the player pushing a cart simulates the cart and "
                + "everything inside it, so loot doesn't lag behind. OFF: carts work exactly like in vanilla R.E.P.O. "
                + "(the host simulates them). Your own setting decides for you - the host only needs NetworkSync "
                + "(its own setting doesn't matter).");
            // Instant Guns also defaults to off. The description splits the work: the holder
            // computes aim and shots, and the host checks shots and applies damage, ammo and
            // effects.
            InstantGuns = f.Bind("1. Experimental", "Instant Guns (Experimental)", false,
                "EXPERIMENTAL - not tested much yet. ON: guns you hold (pistol, shotgun, laser, tranq gun) are "
                + "simulated by you, so aiming and recoil react instantly. Your shots are computed by you: they fire at once and go "
                + "exactly where you aimed (the laser beam follows your aim too). The host still checks every shot and applies damage, ammo and "
                + "effects for everyone. The revolver is held instantly too (spinning its cylinder by "
                + "flicking is sent to the host), its shots stay the host's. Your own setting decides for you - the host only needs NetworkSync. OFF: "
                + "guns work like in vanilla.");
            // The whip is named in the description as staying vanilla; the rule itself is kept by
            // the code that reads this entry.
            InstantMelee = f.Bind("1. Experimental", "Instant Melee Weapons (Experimental)", false,
                "EXPERIMENTAL - not tested much yet. ON: melee weapons you hold (bat, sword, frying pan, sledgehammer, "
                + "inflatable hammer, stun baton...) move instantly for you, swings and scroll swings included. The host "
                + "still decides when a swing hits and applies the damage, judged where it sees your weapon (a moment "
                + "behind you). The whip stays vanilla. Your own setting decides for you - the host only needs NetworkSync. OFF: vanilla behaviour.");
            // The description lists both cases: the objects the host takes back while they act on
            // their own, and the ones it keeps for good.
            InstantActiveTraps = f.Bind("1. Experimental", "Instant Active Trap Valuables (Experimental)", false,
                "EXPERIMENTAL - not tested much yet. ON: trap valuables that move or act on their own are grabbed instantly "
                + "while you hold them or while they are calm: toy car, toy plane, horse on wheels, frog, toy monkey, "
                + "bottle, propane tank, chomp book, ice saw, egg, baby head, traffic light, fan, clown, animal crate, "
                + "wizard broom. The host still decides when a trap goes off and what it does. When you let go of a toy car / plane / horse or a frog, and while a trap acts on its own (driving, jumping, flying, an egg about to hatch...), the host simulates it like in vanilla. A clown counting down, an animal crate that has gone off and an opened wizard broom stay with the host for good. Your own setting decides for you - the host only needs NetworkSync. OFF: "
                + "vanilla behaviour.");

            // Section 2 entries default to on. The Players page of the info panel shows each
            // player's hand column from AuthorityCore.ActorCanOwn, not from this entry directly.
            HandAuthority = f.Bind("2. Main", "Hand Authority", true,
                "The player holding an object simulates it, so holding/throwing feels exactly like singleplayer. "
                + "Your own setting decides for you - the host only needs NetworkSync (as the host you always "
                + "simulate what you hold).");
            // The description promises that contact never takes an object someone else holds or
            // simulates; the code that reads this entry has to keep that promise.
            ContactAuthority = f.Bind("2. Main", "Contact Authority", true,
                "Doors and loose objects you knock into with something you hold, just threw, or a cart you push are simulated by you for a moment, "
                + "so they react instantly instead of acting like a wall. Never takes an object someone else "
                + "holds or simulates.");
            SmoothRemote = f.Bind("2. Main", "Smooth Remote Objects", true,
                "Buffered interpolation for objects simulated by other players (no jitter).");
            InstantDoors = f.Bind("2. Main", "Instant Doors", true,
                "Doors, cupboard doors and lids you grab or push with your body move instantly for you. The host still runs the door logic (locks, closing and opening sounds, breaking off). Your own setting decides for you - the host only needs NetworkSync.");
            InstantSpecialItems = f.Bind("2. Main", "Instant Special Items", true,
                "Items with their own logic are grabbed instantly too: grenades, mines (until armed), orbs (while off), tracker (while off), health packs, flashlights, the monkey box, the music instruments... The host still decides explosions, triggers and effects. Your own setting decides for you - the host only needs NetworkSync.");
            InstantTools = f.Bind("2. Main", "Instant Tools & Weapons", true,
                "Tools and magic weapons are grabbed instantly too: staffs, ladder (while you hold it), leaf blower, walkie-talkie, rubber duck, revive item (while held), valuable box, drones (while switched off), cart cannon and cart laser (while carried outside a cart), upgrade orbs, and valuables with their own logic (flashlight, time glass, wizard staff, star wand, shooting cowboy, crystals, crystal ball, scale, bird cage, popcorn stand, lighter, phone, scream doll, bouncy cube, snake in a can, jackhammer, fire extinguisher, flamethrower...). The host still runs their logic (spells, shots, batteries, revives, effects); an upgrade orb goes to whoever pressed first according to the host. Your own setting decides for you - the host only needs NetworkSync.");
            InstantTrapValuables = f.Bind("2. Main", "Instant Trap Valuables", true,
                "Calm trap valuables are grabbed instantly too: boombox, cocktail, tray, barrel, blender, gumball machine, milk, music box, grandfather clock, gramophone, radio, TV. Their traps never move them; the host still decides when a trap goes off and what it does (music, spilling, hypnosis...). Traps that drive, jump or fly on their own have their own experimental setting. Your own setting decides for you - the host only needs NetworkSync.");

            // The description says the host still owns the inventory and that a refused move puts
            // the item back.
            InstantInventory = f.Bind("2. Main", "Instant Inventory", true,
                "Putting an item into an inventory slot (1/2/3) and taking it back out happens at once on your screen, without waiting for the host: the item vanishes into the slot right away, and when you take it out it appears and is in your hand right away (you simulate it from the first moment). The host still checks every move and owns the inventory; if it ever refuses, the item goes back. Also hands items that the game or other mods hide (inventories, stashes) back to the host cleanly. Your own setting decides for you - the host only needs NetworkSync. OFF: vanilla inventory timing.");
            InstantHeads = f.Bind("2. Main", "Instant Death Heads", true,
                "A dead player's head you carry moves instantly for you (its look-around and jumps while that player watches through it too). Reviving (truck, revive item, extraction) is still done by the host. Your own setting decides for you - the host only needs NetworkSync. OFF: vanilla behaviour.");
            // The description says the host takes the body back as soon as anything else acts on
            // it, and still applies damage.
            InstantTumble = f.Bind("2. Main", "Instant Tumble", true,
                "Tumbling (Q) and getting back up react instantly for you instead of waiting a network round trip for the host, and your tumbling body (launch, flight, landing) is simulated by you with the game's own code, like in singleplayer, while nothing else acts on it. The host still decides: as soon as an enemy, a player, a trap or a hit acts on you, the host takes your body back, and it still applies damage. Your own setting decides for you - the host only needs NetworkSync. OFF: vanilla behaviour.");

            // Overlay.HandleKeys reads this value every frame, so a new key works from the next
            // frame on. It also names the key in the panel header.
            OverlayKey = f.Bind("4. Debug", "Overlay Key", KeyCode.F10,
                "Key that shows/hides the NetworkSync info panel (works in the lobby and in game).");
            // Read only once, the first time Overlay.Setup runs. Later changes do not show or hide
            // the panel during the session.
            Overlay = f.Bind("4. Debug", "Show Overlay On Start", false,
                "Show the info panel right away without pressing the key.");
            // When off, Safe.Report logs only the first five exceptions of each area; when on, it
            // logs every one.
            Verbose = f.Bind("4. Debug", "Verbose Logging", false,
                "Write detailed authority and cart stats to LogOutput.log (useful for bug reports).");
            // AcceptableValueRange makes BepInEx clamp the value, so 5 becomes 10 and 100 becomes
            // 60. At the default 30 that is one packet about every 33 ms per simulated object.
            StateRate = f.Bind("5. Network (Advanced)", "State Rate", 30,
                new ConfigDescription("State packets per second for objects you simulate.",
                    new AcceptableValueRange<int>(10, 60)));
            // Allowed from 0.5 to 10 seconds, clamped the same way.
            ReleaseSettleSeconds = f.Bind("5. Network (Advanced)", "Release Settle Seconds", 2.0f,
                new ConfigDescription("After letting go, how long an object must be calm before simulation goes back to the host.",
                    new AcceptableValueRange<float>(0.5f, 10f)));
            // This minimum and the maximum below have separate ranges: 0 to 0.5 s here, 0.05 to 1
            // s there.
            InterpBackTimeMin = f.Bind("5. Network (Advanced)", "Interpolation Delay Min", 0.05f,
                new ConfigDescription("Minimum buffering delay (seconds) for remote objects.",
                    new AcceptableValueRange<float>(0f, 0.5f)));
            InterpBackTimeMax = f.Bind("5. Network (Advanced)", "Interpolation Delay Max", 0.25f,
                new ConfigDescription("Maximum buffering delay (seconds) for remote objects.",
                    new AcceptableValueRange<float>(0.05f, 1f)));
        }
    }
}
