/*
 * Drives the bridge's modal dialogs from tests. Answer starts a Windows Forms timer and runs the
 * call; once a form is open, the timer reads the form's caption and hands the form to an answer
 * that fills fields or clicks buttons located by Find. The tests check which file GetSoundFile
 * returns when a file is chosen or the dialog is cancelled, and whether CheckVersion shows a
 * message box before Init asks for the title text.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Clipboarder;
using Xunit;

// Every test that opens a dialog stays in this class, so that xunit never runs two at once.
public class DialogTests
{
  // Runs call while a Windows Forms timer, ticking inside the dialog's modal loop, answers the
  // dialog; returns the dialog's caption, or null when no dialog opened.
  static string Answer(Action call, Action<Form> answer)
  {
    string caption = null;
    // A Windows Forms timer ticks only through the message loop, which the dialog's modal loop
    // keeps running while call blocks.
    var timer = new Timer { Interval = 200 };
    timer.Tick += (s, e) =>
    {
      if (Application.OpenForms.Count == 0) return;
      // Stopping first keeps a later tick from answering the dialog a second time while this
      // answer is handled.
      timer.Stop();
      caption = Application.OpenForms[0].Text;
      answer(Application.OpenForms[0]);
    };
    timer.Start();
    call();
    timer.Dispose();
    return caption;
  }

  /// <summary>
  /// Searches nested controls depth-first and returns the first match, or null when none matches.
  /// </summary>
  static T Find<T>(Control parent, Func<T, bool> match) where T : Control
  {
    foreach (Control c in parent.Controls)
    {
      if (c is T t && match(t)) return t;
      var inner = Find(c, match);
      if (inner != null) return inner;
    }
    return null;
  }

  static void Click(Form form, string button) => Find<Button>(form, b => b.Text == button).PerformClick();

  [Fact]
  public void GetSoundFile_ReturnsTheChosenFile()
  {
    var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
    var old = Path.Combine(folder, "old.wav");
    var chosen = Path.Combine(folder, "chosen.wav");
    File.WriteAllText(old, "");
    File.WriteAllText(chosen, "");
    string result = null;

    var caption = Answer(() => result = new ClipboarderNet200().GetSoundFile(old, "Sound"), dialog =>
    {
      Find<ComboBox>(dialog, c => c.Text == "").Text = "chosen.wav";
      Click(dialog, "Open");
    });

    Assert.Equal("Sound", caption);
    Assert.Equal(chosen, result);
  }

  [Fact]
  public void GetSoundFile_Cancelled_ReturnsTheOldPath()
  {
    var old = Path.Combine(Path.GetTempPath(), "old.wav");
    string result = null;

    Answer(() => result = new ClipboarderNet200().GetSoundFile(old, "Sound"), dialog => Click(dialog, "Cancel"));

    Assert.Equal(old, result);
  }

  [Theory]
  [InlineData(200, null)]
  [InlineData(199, "Clipboarder")]
  public void CheckVersion_WarnsOnMismatch_AndTheEngineStarts(int version, string caption)
  {
    var bridge = new ClipboarderNet200();
    string asked = null;

    // With 200 no dialog opens and the caption stays null; with 199 the warning's caption is
    // expected.
    Assert.Equal(caption, Answer(() => bridge.CheckVersion(version), box => Click(box, "OK")));
    bridge.Init(new ScriptFunction(a => null), new ScriptFunction(a => asked = (string)a[0]), new ScriptFunction(a => null), "/gadget");
    bridge.Dispose();

    Assert.Equal("Title", asked);
  }
}
