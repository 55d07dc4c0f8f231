using System.Collections.Generic;

namespace Core.Cheats
{
    public static class EventBus
    {
        // A key to the cheat line it runs.
        public static readonly Dictionary<string, string> CheatsByKeyBindings = new Dictionary<string, string>();
    }
}
