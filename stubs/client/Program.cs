// Stand-in for the game client client.exe, and for the legouniverse_new.exe that an update package carries:
// started, it appends its own file name and a newline to started.log in its working folder, and exits.
using System;
using System.IO;

namespace Client
{
    class Program
    {
        static void Main(string[] args)
        {
            File.AppendAllText("started.log", Path.GetFileName(AppDomain.CurrentDomain.FriendlyName) + "\n");
        }
    }
}
