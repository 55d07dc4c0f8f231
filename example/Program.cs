// Does the engine's part at load: adds a few cheats, a variable and a key binding, loads a map,
// starts the REST server through RestServerInitializer.RuntimeInit() and runs until it is stopped.
using System.Globalization;
using System.Linq;
using System.Threading;
using Core.Cheats;
using Core.Console;
using Owlcat.Runtime.Core.Logging;
using UnityEngine.SceneManagement;

float timeScale = 1;
var cheats = CheatsManager.Instance;
cheats.AddCheat("echo", "echo <words>: returns the words", args => string.Join(" ", args));
cheats.AddCheat("add", "add <numbers>: returns their sum", args => args.Sum(a => double.Parse(a, CultureInfo.InvariantCulture)));
cheats.AddCheat("log", "log <words>: writes the words to the log", args =>
{
    SimpleLog.Log(string.Join(" ", args), "Cheats");
    return "logged";
});
CheatsManager.AddVariable("time", "scale", () => timeScale.ToString(CultureInfo.InvariantCulture),
    value => timeScale = float.Parse(value, CultureInfo.InvariantCulture));
EventBus.CheatsByKeyBindings["F1"] = "log F1 was pressed";

SceneManager.LoadScene("Assets/Maps/Example.unity");
RestServerInitializer.RuntimeInit();
Thread.Sleep(Timeout.Infinite);
