using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace Core.Cheats
{
    public class CheatsManager
    {
        public static CheatsManager Instance { get; } = new CheatsManager();

        private static readonly Dictionary<(string Command, string Name), (Func<string> Get, Action<string> Set)> Variables =
            new Dictionary<(string Command, string Name), (Func<string> Get, Action<string> Set)>();

        private readonly Dictionary<string, CheatDescription> _cheats =
            new Dictionary<string, CheatDescription>(StringComparer.OrdinalIgnoreCase);

        public void AddCheat(string name, string description, Func<string[], object> execute)
        {
            _cheats[name] = new CheatDescription(name, description, execute);
        }

        public static void AddVariable(string command, string name, Func<string> get, Action<string> set)
        {
            Variables[(command, name)] = (get, set);
        }

        public Task<object> ExecCheat(string cheat)
        {
            var words = SplitLine(cheat);
            if (!_cheats.TryGetValue(words[0], out var description))
                throw new KeyNotFoundException($"Unknown cheat '{words[0]}'");

            return Task.FromResult(description.Execute(words.Skip(1).ToArray()));
        }

        public CheatDescription[] GetAll()
        {
            return _cheats.Values.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        public CheatDescription[] Autocomplete(string command)
        {
            return GetAll().Where(c => c.Name.StartsWith(command, StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        public static Task<string> GetVariable(string command, string name)
        {
            return Task.FromResult(FindVariable(command, name).Get());
        }

        public static Task SetVariable(string command, string name, string value)
        {
            FindVariable(command, name).Set(value);
            return Task.CompletedTask;
        }

        public async Task<string> ExecExternalCommand(string commandLine)
        {
            var words = SplitLine(commandLine);
            var startInfo = new ProcessStartInfo(words[0]) { RedirectStandardOutput = true, UseShellExecute = false };
            foreach (var argument in words.Skip(1))
                startInfo.ArgumentList.Add(argument);

            using var process = Process.Start(startInfo);
            var output = await process.StandardOutput.ReadToEndAsync();
            await process.WaitForExitAsync();
            return output;
        }

        private static (Func<string> Get, Action<string> Set) FindVariable(string command, string name)
        {
            if (!Variables.TryGetValue((command, name), out var variable))
                throw new KeyNotFoundException($"Unknown variable '{command} {name}'");

            return variable;
        }

        private static string[] SplitLine(string line)
        {
            var words = (line ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                throw new ArgumentException("The command line is empty");

            return words;
        }
    }
}
