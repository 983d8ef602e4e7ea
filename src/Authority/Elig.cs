namespace NetworkSync.Authority
{
    // What kind of object this is on the wire.
    internal enum EligKind : byte
    {
        None,
        Plain,          // ordinary phys prop
        Cargo,          // ordinary phys prop that is also a cart-delivery target
        CargoSpecial,
        Door,
        Special,
        Gun,            // revolver / stun gun / golden gun
        Tool,           // battery tools
        Melee,          // crowbar / sledgehammer
        Head,
        TrapValuable,
        ActiveTrap,
        // Aliases placed last so no wire value moves.
        Item = Special,     // first kind that can be an inventory item
        HandHeld = Special  // first kind with hand-held host-only states
    }

    // This machine's sync role for one target.
    internal enum Role : byte
    {
        /// <summary>
        /// Vanilla is the zero default.
        /// </summary>
        Vanilla,
        HostSim,
        LocalSim,
        Follow,
        Carried
    }
}
