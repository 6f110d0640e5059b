// Stand-in for the game engine editor's binary2text converter (a part of the engine, not rebuilt
// here): it writes a text form of the file it is given, a hex dump, to "<file>.txt".
using System;
using System.IO;

namespace Binary2Text
{
	class Program
	{
		static void Main(string[] args)
		{
			var bytes = File.ReadAllBytes(args[0]);
			File.WriteAllText(args[0] + ".txt", args[0] + " (" + bytes.Length + " bytes)\n" + BitConverter.ToString(bytes).Replace("-", " ") + "\n");
		}
	}
}
