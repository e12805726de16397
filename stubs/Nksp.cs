// Stand-in for the game executable Bin/Nksp.exe: writes the arguments and the working folder it was
// started with to started.txt in that folder. Build: mcs -out:stubs/client/Bin/Nksp.exe stubs/Nksp.cs
using System;
using System.IO;

class Nksp
{
	static void Main(string[] args)
	{
		File.WriteAllText("started.txt", String.Join(" ", args) + "\n" + Environment.CurrentDirectory + "\n");
	}
}
