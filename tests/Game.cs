using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// one player: a process of the example, fed commands, its output kept
public sealed class Player
{
    private readonly Process process;
    /// <summary>
    /// The output event fills this list on another thread while the test reads it, so every access
    /// takes the lock.
    /// </summary>
    private readonly List<string> lines = new List<string>();

    public Player(string standIn, string name)
    {
        // The name is not quoted, so "Guest Host" reaches the example as two arguments.
        ProcessStartInfo start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Example.dll")}\" {name}")
        { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.Environment["STANDIN_DIR"] = standIn;
        process = Process.Start(start);
        // A null Data marks the end of the stream and is skipped.
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        process.BeginOutputReadLine();
    }

    public string Output { get { lock (lines) return string.Join("\n", lines); } }
    /// <summary>
    /// Waits up to 10 seconds and gives false if the process is still running.
    /// </summary>
    public bool Exited => process.WaitForExit(10000);
    public int ExitCode => process.ExitCode;

    public void Do(params string[] commands)
    {
        foreach (string command in commands) process.StandardInput.WriteLine(command);
    }

    // the output once it holds text
    public string Until(string text)
    {
        // Polls every 50 ms for up to 25 seconds and stops early if the process exits. It searches
        // the whole output, so text printed before the call also counts.
        for (DateTime end = DateTime.Now.AddSeconds(25); DateTime.Now < end && !process.HasExited; Thread.Sleep(50))
            if (Output.Contains(text)) return Output;
        Assert.Fail($"no \"{text}\" in:\n{Output}");
        return null;
    }

    // the screen once it shows text
    public string Wait(string text)
    {
        int before;
        // Counting the lines first means a screen printed before this call is never taken.
        lock (lines) before = lines.Count;
        // The process reads its input in order, so the dump from "show" comes after the wait.
        Do("wait " + text, "show");
        for (DateTime end = DateTime.Now.AddSeconds(25); DateTime.Now < end && !process.HasExited; Thread.Sleep(50))
        {
            lock (lines)
            {
                int start = lines.IndexOf("screen:", before);
                int stop = start < 0 ? -1 : lines.IndexOf("", start);
                // The screen is the run of lines between "screen:" and the next empty line. For
                // example, lines ["x","screen:","a","b",""] with before 0 give start 1 and stop 4,
                // which returns "a\nb".
                if (stop > 0) return string.Join("\n", lines.GetRange(start + 1, stop - start - 1));
            }
        }
        Assert.Fail($"the screen never showed \"{text}\":\n{Output}");
        return null;
    }

    /// <summary>
    /// Waits on the empty text and returns the next screen dump.
    /// </summary>
    public string Screen() => Wait("");

    public void Kill() { if (!process.HasExited) process.Kill(); }
}

// a test's players, meeting in a fresh stand-in folder
public abstract class Game : IDisposable
{
    /// <summary>
    /// A new folder per test instance, so tests never see each other's saved data.
    /// </summary>
    protected readonly string StandIn = Path.Combine(Path.GetTempPath(), "castconflict-test-" + Guid.NewGuid().ToString("N"));
    private readonly List<Player> players = new List<Player>();

    protected Player Start(string name)
    {
        Player player = new Player(StandIn, name);
        players.Add(player);
        return player;
    }

    // the host in a lobby with password 1234, and guests who joined it by its code
    protected (Player host, Player[] guests, string code) Lobby(params string[] guests)
    {
        Player host = Start("Host");
        host.Do("click playButton", "type passwordInputField_Create 1234", "click createLobbyButton");
        // The code is read from the "CODE: ..." text on the host's screen.
        string code = Regex.Match(host.Wait("CODE:"), @"CODE: (\w+)").Groups[1].Value;
        // All guest processes start first, then join one at a time; waiting for each name on the
        // host's screen fixes the join order.
        Player[] joined = guests.Select(Start).ToArray();
        for (int i = 0; i < joined.Length; i++)
        {
            joined[i].Do("click playButton", "type codeInputField " + code, "type passwordInputField_Join 1234", "click joinLobbyButton");
            host.Wait($"\"{guests[i]}\"");
        }
        return (host, joined, code);
    }

    // the player's screen once it passes the check
    protected static string Eventually(Player player, Func<string, bool> check)
    {
        string screen = player.Screen();
        // Re-reads the screen every 100 ms for up to 20 seconds and fails showing the last screen.
        for (DateTime end = DateTime.Now.AddSeconds(20); !check(screen) && DateTime.Now < end; Thread.Sleep(100)) screen = player.Screen();
        Assert.True(check(screen), screen);
        return screen;
    }

    // the part of a screen under the object with this name
    protected static string Under(string screen, string name)
    {
        string[] rows = screen.Split('\n');
        // A row's name is its first word after the indentation.
        int at = Array.FindIndex(rows, r => r.TrimStart().Split(' ')[0] == name);
        if (at < 0) return null;
        int depth = rows[at].Length - rows[at].TrimStart().Length;
        // Takes the rows after the match that are indented deeper. With "  redTeamPanel" at depth
        // 2, a row "    nameText" is kept and the next "  blueTeamPanel" stops the run. The result
        // is null if no row matches and "" if the row has nothing under it.
        return string.Join("\n", rows.Skip(at + 1).TakeWhile(r => r.Length - r.TrimStart().Length > depth));
    }

    public void Dispose()
    {
        foreach (Player player in players) player.Kill();
        // Gives the killed processes time to end before their folder is deleted.
        Thread.Sleep(200);
        try { Directory.Delete(StandIn, true); } catch (IOException) { }
    }
}
