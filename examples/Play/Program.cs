// Starts the stand-in game with the built add-on and hands stdin to the game's console.
//   dotnet run --project examples/Play [-- --loader] [MOD_FOLDER]
// --loader starts the add-on through the maker's loader before the game's mod loader runs.
using System;
using System.IO;
using System.Linq;
using Ascent;

bool loader = args.Contains("--loader");
string mod = args.FirstOrDefault(a => !a.StartsWith("--"))
             ?? Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../build/UnderTheKnife"));
Game.Boot(mod, loader);
Game.NewColony();
Console.WriteLine(GameConsole.NewLogLines());
Console.WriteLine("type help for the commands");
GameConsole.Run(Console.In, Console.Out);
