// Stand-in for the game engine editor's WebExtract tool (a part of the engine, not rebuilt here): a
// file that starts with an engine bundle signature has what follows the signature written to
// "<file>_data/"; any other file gets the error text that WebExtractManager looks for.
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace WebExtract
{
    internal class Program
    {
        private static readonly string[] Signatures = { "UnityFS", "UnityWeb", "UnityRaw" };

        static void Main(string[] args)
        {
            var bytes = File.ReadAllBytes(args[0]);
            var head = Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, 8));
            var signature = Signatures.FirstOrDefault(head.StartsWith);
            if (signature == null)
            {
                Console.WriteLine("Error: can't read or not a unity web file");
                return;
            }
            var dir = args[0] + "_data";
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, Path.GetFileNameWithoutExtension(args[0])), bytes.Skip(signature.Length).ToArray());
            Console.WriteLine("Extracted " + signature + " bundle to " + dir);
        }
    }
}
