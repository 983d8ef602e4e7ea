namespace NetworkSync.Net
{
    internal static class Proto
    {
        // Wire/data version.
        public const int Version = 8;

        // Room custom properties
        public const string PropVersion = "ss.v";
        public const string PropAuth = "ss.auth";
        public const string PropCart = "ss.cart";

        /// <summary>
        /// Feature flags are OR-ed into one int and each needs its own bit; for example doors plus
        /// guns is 1 | 4 = 5.
        /// </summary>
        public const string PropFeatures = "ss.feat";
        public const int FeatDoors = 1 << 0;
        public const int FeatSpecial = 1 << 1;
        public const int FeatGuns = 1 << 2;
        public const int FeatGunShots = 1 << 3;
        public const int FeatTools = 1 << 4;
        public const int FeatMelee = 1 << 5;
        public const int FeatHeads = 1 << 6;
        public const int FeatInventory = 1 << 7;
        public const int FeatValuables = 1 << 8;
        public const int FeatActiveTraps = 1 << 9;
        public const string PropModVersion = "ss.mv";
        public const string PropSettings = "ss.cfg";

        // Custom event codes
        public const byte EvClaim = 151;       // a player wants to grab X
        public const byte EvOwner = 152;       // X is now owned by player Y
        public const byte EvRelease = 153;     // X was released
        public const byte EvState = 154;
        public const byte EvTable = 155;
        public const byte EvHello = 156;
        public const byte EvTumbleHint = 158;
        public const byte EvHinge = 159;       // door hinge
        public const byte EvGunShot = 164;
        public const byte EvGunAim = 165;
        public const byte EvTool = 167;        // battery tool
        public const byte EvTumbleBody = 168;

        // Custom data channel
        public const byte StateChannel = 1;

        // Release reasons
        public const int ReasonGrab = 1;
        public const int ReasonCart = 2;
        public const int ReasonContact = 3;
        public const int ReasonInventory = 4;

        // Floats per target in the state stream
        public const int StateStride = 13;
    }
}
