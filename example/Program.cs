// The start: the example host. Arguments: <player name> [female] [world name]. Lines from
// standard input are typed into the game (see README.md); /quit or the end of input ends it.
using LordsLadies.Example;

string name = args.Length > 0 ? args[0] : "Ann";
bool female = args.Length > 1 && args[1] == "female";
string world = args.Length > (female ? 2 : 1) ? args[female ? 2 : 1] : "Midgard";

Host.RealTime = true;
Host.LoadPlugin();
Host.StartWorld(name, female, world);
string line;
while ((line = System.Console.ReadLine()) != null && line.Trim() != "/quit") Host.Run(line);
Host.Run("/quit");
Host.UnloadPlugin();
