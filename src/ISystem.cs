namespace NetworkSync
{
    // Each system owns one concern. Area is a short word naming it (e.g. "valuables").
    internal interface ISystem
    {
        string Area { get; }
        /// <summary>
        /// Every system implements all three ticks, leaving unused ones empty.
        /// </summary>
        void Tick();
        void FixedTick();
        void LateTick();
    }
}
