// Runs the focus-helper stand-in with the pipe name and config path that FocusHelperService uses.
using GSPROController.Stubs;

var configPath = Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GolfSimController", "focus-helper.json");
using var helper = new FocusHelperStandIn("GolfSimController.FocusHelper", configPath);
helper.Start();
Console.WriteLine($"Focus helper stand-in listening; config {configPath}. Ctrl+C stops it.");
foreach (var line in helper.Log.GetConsumingEnumerable())
    Console.WriteLine(line);
