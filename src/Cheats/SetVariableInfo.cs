namespace Core.Cheats
{
    public class SetVariableInfo
    {
        public string Command { get; set; }

        public string Name { get; set; }

        public string Value { get; set; }
    }
}
