// Stand-in for the game executable, which cannot be had here. Started by the launcher from the
// game folder, it appends one line to game-run.txt there and exits: the time, its working folder,
// the first server line of ServerIP.ndt and the Language of Config/SoundConfig.dat.
using System;
using System.IO;
using System.Text;

static class Game
{
    static void Main()
    {
        string dir = Environment.CurrentDirectory, server = "", language = "";
        try
        {
            string[] lines = File.ReadAllText(Path.Combine(dir, "ServerIP.ndt"), Encoding.Unicode).Replace("\r", "").Split('\n');
            int header = Array.FindIndex(lines, l => l.Trim().StartsWith("ServerDNS1"));
            if (header >= 0 && header + 1 < lines.Length) server = lines[header + 1].Trim();
        }
        catch (IOException) { }
        try
        {
            foreach (string l in File.ReadAllLines(Path.Combine(dir, "Config", "SoundConfig.dat")))
                if (l.StartsWith("Language=")) language = l.Substring(9).Trim();
        }
        catch (IOException) { }
        File.AppendAllText(Path.Combine(dir, "game-run.txt"),
            DateTime.UtcNow.ToString("o") + "\t" + dir + "\t" + server + "\t" + language + Environment.NewLine);
    }
}
