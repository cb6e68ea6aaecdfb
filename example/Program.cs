// The start: loads the plug-in into the game's stand-in scene and runs one engine frame for
// each line of standard input (see Host for the words); at the end of input it unloads.
using BuildMenuQOL.Example;

Host host = new Host();
string? line;
while ((line = System.Console.ReadLine()) != null)
{
    host.Line(line);
}

host.Unload();
