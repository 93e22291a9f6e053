using System;

namespace SWModules
{
    public static class Mission
    {
        public struct DescendTableEntry
        {
            public TimeSpan parkTime;
            public float pressure;
        }

        /// <summary>
        /// One entry; $PARKTIME and $PARKPRESSURE both set entry 0.
        /// </summary>
        public static DescendTableEntry[] descendTable = new DescendTableEntry[1];
    }
}
