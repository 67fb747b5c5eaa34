using System;
using System.Threading;
using UnityEngine;

/// <summary>
/// Plays the engine's part, as a Unity player does for the first scene: creates Main, then runs
/// frames until Ctrl+C or Application.Quit.
/// </summary>
static class Program
{
    static void Main()
    {
        var cancel = new CancellationTokenSource();
        Console.CancelKeyPress += (sender, e) => { e.Cancel = true; cancel.Cancel(); };
        new GameObject("Skunkworks", typeof(global::Main));
        Console.WriteLine("pipe " + SystemPaths.UnityPipe);
        Player.Run(cancel.Token);
        if (!Player.HasQuit) Application.Quit();
    }
}
