namespace Core.Cheats
{
    public class GetVariableInfo
    {
        public string Command { get; set; }

        public string Name { get; set; }
    }
}
