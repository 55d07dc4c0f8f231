namespace Core.Cheats
{
    public class ExecuteExternalInfo
    {
        public string CommandLine { get; set; }
    }
}
