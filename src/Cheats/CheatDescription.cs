using System;

namespace Core.Cheats
{
    public class CheatDescription
    {
        public string Name { get; }

        public string Description { get; }

        internal Func<string[], object> Execute { get; }

        internal CheatDescription(string name, string description, Func<string[], object> execute)
        {
            Name = name;
            Description = description;
            Execute = execute;
        }
    }
}
