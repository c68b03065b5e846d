// Starts the host in the current folder, which becomes the game's root, and reads commands from
// standard input, one a line, until quit or the end of input.
var host = new Host();
string line;
while ((line = System.Console.ReadLine()) != null && host.Run(line)) { }
