namespace Core.Cheats
{
    public class ExecuteCommandInfo
    {
        public string Cheat { get; set; }
    }
}
