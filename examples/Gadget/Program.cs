/*
 * Runs the bridge outside the gadget, with the version, two hot keys and a sound file taken from
 * the command line. Main calls CheckVersion, Init, GetSoundFile, SetSettings and Dispose in that
 * order. It passes Init three ScriptFunction callbacks that print resizes and setting writes or
 * look up Texts, and DefaultMember makes Call the member that late-bound callers reach.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Clipboarder;

// Stands for a function object of the gadget's script: the bridge calls its default member.
[DefaultMember("Call")]
public class ScriptFunction
{
  readonly Func<object[], object> body;

  public ScriptFunction(Func<object[], object> body) { this.body = body; }

  public object Call(params object[] args) => body(args);
}

// Plays the gadget script's part: Gadget.exe [version] [HotKey1] [HotKey2] [sound file]
static class Program
{
  static readonly Dictionary<string, string> Texts = new Dictionary<string, string>
  {
    { "Title", "Clipboarder" },
    { "SoundFileTitle", "Choose a sound" },
  };

  static void Main(string[] args)
  {
    var folder = AppDomain.CurrentDomain.BaseDirectory;
    // Falls back when an argument is missing, so with no arguments the version is 200 and the hot
    // keys are K and V.
    string Arg(int i, string fallback) => args.Length > i ? args[i] : fallback;
    int version = int.Parse(Arg(0, "200"));
    var localized = new ScriptFunction(a => Texts.TryGetValue((string)a[0], out var text) ? text : null);

    var bridge = new ClipboarderNet200();
    bridge.CheckVersion(version);
    bridge.Init(new ScriptFunction(a => { Console.WriteLine("newSize: " + a[0]); return null; }), localized,
      new ScriptFunction(a => { Console.WriteLine("writeSetting: " + a[0] + " = " + a[1]); return null; }), folder);
    var soundFile = bridge.GetSoundFile(Arg(3, Path.Combine(folder, "notify.wav")), (string)localized.Call("SoundFileTitle"));
    Console.WriteLine("sound file: " + soundFile);
    bridge.SetSettings(version, 1, 2, Arg(1, "K"), 3, Arg(2, "V"), 20, 5, 1, 1, 0, 1, "Save", 1, soundFile, "", 1);
    bridge.Dispose();
  }
}
