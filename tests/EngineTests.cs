using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using Clipboarder;
using Xunit;

public class EngineTests
{
  // Plays the script: starts the engine, applies the settings and stops it; returns what the engine
  // asked and handed back through the script's functions.
  static Dictionary<string, object> Run(string hotKey1)
  {
    var calls = new Dictionary<string, object>();
    var bridge = new ClipboarderNet200();
    bridge.CheckVersion(200);
    bridge.Init(new ScriptFunction(a => calls["newSize"] = a[0]),
      new ScriptFunction(a => (string)(calls["localized"] = a[0]) + " text"),
      new ScriptFunction(a => calls[(string)a[0]] = a[1]), "/gadget");
    bridge.SetSettings(199, 1, 2, hotKey1, 3, "7", 50, 10, 2, 0, 1, 0, "Save", 1, "/gadget/a.wav", "firefox", 1);
    bridge.Dispose();
    return calls;
  }

  [Fact]
  public void Engine_AsksTitle_ResizesAndWritesSettings()
  {
    var calls = Run("K");

    Assert.Equal("Title", calls["localized"]);
    Assert.Equal(240, calls["newSize"]);
    Assert.Equal("199", calls["PrevVersion"]);
    Assert.Equal("10", calls["FixedVisibleContents"]);
    Assert.Equal("55", calls["HotKey2"]);
    Assert.Equal("1", calls["UseGlass"]);
    Assert.Equal("0", calls["UseAnimation"]);
    Assert.Equal("Save", calls["UseSave"]);
    Assert.Equal("/gadget/a.wav", calls["SoundFile"]);
    Assert.Equal("firefox", calls["Browser"]);
  }

  [Theory]
  [InlineData("K", "75")]
  [InlineData(" ", "32")]
  [InlineData("k", "0")]
  [InlineData("", "0")]
  public void SetSettings_TurnsHotKeyTextIntoKeyCode(string hotKey, string code)
  {
    Assert.Equal(code, Run(hotKey)["HotKey1"]);
  }

  // Calls the engine's Localized callback with a zeroed native buffer of 3072 chars, as the engine does.
  static string Localized(Func<object[], object> localized, string name)
  {
    var bridge = new ClipboarderNet200();
    bridge.CheckVersion(200);
    bridge.Init(new ScriptFunction(a => null), new ScriptFunction(localized), new ScriptFunction(a => null), "/gadget");
    var buffer = Marshal.AllocHGlobal(3072 * 2);
    try
    {
      Marshal.Copy(new char[3072], 0, buffer, 3072);
      bridge.Localized(name, buffer);
      return Marshal.PtrToStringUni(buffer);
    }
    finally
    {
      Marshal.FreeHGlobal(buffer);
      bridge.Dispose();
    }
  }

  [Fact]
  public void Localized_CopiesTheScriptsAnswerIntoTheBuffer()
  {
    Assert.Equal("Hallo Name", Localized(a => "Hallo " + a[0], "Name"));
    Assert.Equal(new string('x', 3071), Localized(a => new string('x', 5000), "Long"));
    Assert.Equal("", Localized(a => null, "Missing"));
    // InvokeMember wraps what the script throws, so the text carries the wrapper's message.
    Assert.Equal("Error: Bad: " + new TargetInvocationException(null).Message,
      Localized(a => throw new InvalidOperationException("oops"), "Bad"));
  }
}
