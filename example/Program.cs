// The start: loads the level as scene 1 and plays it from lines "SECONDS COMMAND [ARGS]" on standard input.
Host.Start();
string line;
while ((line = System.Console.ReadLine()) != null && Host.Run(line)) { }
