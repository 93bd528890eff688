/*
 * Connects a script host to a native clipboard library. COM exposes the class by ProgId, and
 * script calls CheckVersion to pick the 32- or 64-bit native DLL, then Init to hand over three
 * script callbacks and create the native object, then SetSettings to pass converted settings. The
 * native side calls back through three delegates that forward into the script objects by
 * reflection. Is64 and Pointer are shared by every native call, so CheckVersion must run before
 * Init, SetSettings and Dispose.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;

namespace Clipboarder
{
  /// <summary>
  /// AutoDispatch exposes the public members through IDispatch late binding, so script can call
  /// them by name.
  /// </summary>
  [ProgId("Clipboarder.ClipboarderNet200")]
  [Guid("98F8ADAB-6BAC-45d4-86CE-98B5D4E27B11")]
  [ComVisible(true)]
  [ClassInterface(ClassInterfaceType.AutoDispatch)]
  public class ClipboarderNet200 : IDisposable
  {
    private const int Version = 200;
    //P/Invoke
    private const string NativeDLL32 = "Clipboarder.32.200.dll";
    private const string NativeDLL64 = "Clipboarder.64.200.dll";

    //Pointer to Object
    private Int64 Pointer;
    /// <summary>
    /// Stays false until the 32-bit call in CheckVersion throws, and decides which DLL every later
    /// call uses.
    /// </summary>
    private bool Is64;

    [DllImport(NativeDLL32, CharSet = CharSet.Unicode)]
    private static extern Int64 CreateNative32(NewSizeProc Proc1, LocalizedProc Proc2, WriteSettingProc Proc3, String GadgetPath);
    [DllImport(NativeDLL32)]
    private static extern void ReleaseNative32(Int64 Pointer);
    [DllImport(NativeDLL32)]
    private static extern void CheckVersionNative32(int Version);
    [DllImport(NativeDLL32, CharSet = CharSet.Unicode)]
    private static extern void SetSettingsNative32(Int64 Pointer, int PrevVersion, bool UseHotkeys, int HotKeyModifer1, int HotKey1, int HotKeyModifer2, int HotKey2, int MaxContents, int FixedVisibleContents, bool UseGlass, bool UseAnimation, bool UseNumpadHotkey, bool UseForeground, String UseSave, bool UseSound, String SoundFile, String Browser, bool MonitoringClipboard);

    [DllImport(NativeDLL64, CharSet = CharSet.Unicode)]
    private static extern Int64 CreateNative64(NewSizeProc Proc1, LocalizedProc Proc2, WriteSettingProc Proc3, String GadgetPath);
    [DllImport(NativeDLL64)]
    private static extern void ReleaseNative64(Int64 Pointer);
    [DllImport(NativeDLL64)]
    private static extern void CheckVersionNative64(int Version);
    [DllImport(NativeDLL64, CharSet = CharSet.Unicode)]
    private static extern void SetSettingsNative64(Int64 Pointer, int PrevVersion, bool UseHotkeys, int HotKeyModifer1, int HotKey1, int HotKeyModifer2, int HotKey2, int MaxContents, int FixedVisibleContents, bool UseGlass, bool UseAnimation, bool UseNumpadHotkey, bool UseForeground, String UseSave, bool UseSound, String SoundFile, String Browser, bool MonitoringClipboard);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void NewSizeProc(int size);  
    Object jsNewSize; //global, permanent zuweißen.
    /// <summary>
    /// Kept in a field so the delegate stays reachable while the native object holds its function
    /// pointer; a local would be collectable once Init returns.
    /// </summary>
    NewSizeProc NewSizeCallback;

    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    private delegate void LocalizedProc(string Name, IntPtr Local); 
    Object jsLocalized; //global, permanent zuweißen.
    LocalizedProc LocalizedCallback;

    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private delegate void WriteSettingProc(string Var, string Val);
    Object jsWriteSetting; //global, permanent zuweißen.
    WriteSettingProc WriteSettingCallback;



    //Init
    public void Init(Object jsNewSize, Object jsLocalized, Object jsWriteSetting, String GadgetPath)
    {
      {
        this.jsNewSize = jsNewSize;
        NewSizeCallback = new NewSizeProc(NewSize);
      }
      {
        this.jsLocalized = jsLocalized;
        LocalizedCallback = new LocalizedProc(Localized);
      }
      {
        this.jsWriteSetting = jsWriteSetting;
        WriteSettingCallback = new WriteSettingProc(WriteSetting);
      }

      // If CheckVersion was never called, Is64 is still false and the 32-bit DLL is used.
      if (Is64)
      {
        Pointer = CreateNative64(NewSizeCallback, LocalizedCallback, WriteSettingCallback, GadgetPath);
      } else
      {
        Pointer = CreateNative32(NewSizeCallback, LocalizedCallback, WriteSettingCallback, GadgetPath);
      }
    }

    /// <summary>
    /// Pointer is not cleared, so the native release function would receive the same handle again
    /// on a second call.
    /// </summary>
    public void Dispose()
    {
      if (Is64)
      {
        ReleaseNative64(Pointer);
      } else
      {
        ReleaseNative32(Pointer);
      }
    }

    public void CheckVersion(int Version)
    {
      if (ClipboarderNet200.Version != Version)
      {
        // A mismatch only shows a warning; loading continues.
        MessageBox.Show("Version " + Version + " (Javascript) ungleich " + ClipboarderNet200.Version + " (.NET)", "Clipboarder");
      }

      try
      {
        // Any exception, such as DllNotFoundException or BadImageFormatException when the process
        // bitness does not match, switches to the 64-bit DLL; an exception from that call reaches
        // the caller.
        CheckVersionNative32(ClipboarderNet200.Version);
      }
      catch (Exception)
      {
        Is64 = true;
        CheckVersionNative64(ClipboarderNet200.Version);
      }
    }

    public String GetSoundFile(String SoundFile, String SoundFileTitle)
    {
      using (var d = new OpenFileDialog())
      {
        // Opens in the folder of the current sound file, and RestoreDirectory resets the working
        // directory after the dialog closes.
        d.InitialDirectory = Path.GetDirectoryName(SoundFile);
        d.Filter = "*.wav|*.wav|*.*|*.*";
        d.RestoreDirectory = true;
        d.Title = SoundFileTitle;
        if (d.ShowDialog() == DialogResult.OK)
        {
          return d.FileName;
        }
        else
        {
          // Cancelling keeps the previous file.
          return SoundFile;
        }
      }
    }


    public void SetSettings(int prevVersion, int UseHotkeys, int HotKeyModifer1, String HotKey1, int HotKeyModifer2, String HotKey2, int MaxContents, int FixedVisibleContents, int UseGlass, int UseAnimation, int UseNumpadHotkey, int UseForeground, String UseSave, int UseSound, String SoundFile, String Browser, int MonitoringClipboard)
    {
      // Only the first character is read, and only uppercase A–Z, digits and space map to a key;
      // A–Z and 0–9 character codes equal their Windows virtual-key codes. For example "Q" gives
      // 81, "7" gives 55, " " gives Keys.Space (32), "F1" gives 70, and "q" gives 0.
      int Key1 = 0;
      if (!String.IsNullOrEmpty(HotKey1))
      {
        if ((HotKey1[0] >= 'A' && HotKey1[0] <= 'Z') || (HotKey1[0] >= '0' && HotKey1[0] <= '9'))
        {
          Key1 = HotKey1[0];
        } else if (HotKey1[0] == ' ')
        {
          Key1 = (int)Keys.Space;
        }
      }

      int Key2 = 0;
      if (!String.IsNullOrEmpty(HotKey2))
      {
        if ((HotKey2[0] >= 'A' && HotKey2[0] <= 'Z') || (HotKey2[0] >= '0' && HotKey2[0] <= '9'))
        {
          Key2 = HotKey2[0];
        } else if (HotKey2[0] == ' ')
        {
          Key2 = (int)Keys.Space;
        }
      }
      // Script passes flags as integers, and any nonzero value becomes true.
      if (Is64)
      {
        SetSettingsNative64(Pointer, prevVersion, UseHotkeys != 0, HotKeyModifer1, Key1, HotKeyModifer2, Key2,
          MaxContents, FixedVisibleContents, UseGlass != 0, UseAnimation != 0, UseNumpadHotkey != 0, UseForeground != 0, UseSave, UseSound != 0, SoundFile, Browser, MonitoringClipboard != 0);
      } else
      {
        SetSettingsNative32(Pointer, prevVersion, UseHotkeys != 0, HotKeyModifer1, Key1, HotKeyModifer2, Key2,
          MaxContents, FixedVisibleContents, UseGlass != 0, UseAnimation != 0, UseNumpadHotkey != 0, UseForeground != 0, UseSave, UseSound != 0, SoundFile, Browser, MonitoringClipboard != 0);
      }
    }

    internal void NewSize(int size)
    {
      var t = jsNewSize.GetType();
      // The empty member name invokes the object's default member, which for a script function
      // object calls it with the new size.
      t.InvokeMember("", System.Reflection.BindingFlags.InvokeMethod, null, jsNewSize, new Object[] { size });
    }

    internal void Localized(string Name, IntPtr Local)
    {
      String s;
      try
      {
        var t = jsNewSize.GetType();
        // Any failure, including a result that is not a string, becomes error text instead of
        // propagating into the native caller.
        s = (String)t.InvokeMember("", System.Reflection.BindingFlags.InvokeMethod, null, jsLocalized, new Object[] { Name });
      }
      catch (Exception ex)
      {
        s = "Error: " + Name + ": " + ex.Message;
      }

      if (s != null)
      {
        // Copies UTF-16 characters, capped at 3071; a 5000-character text is cut to its first
        // 3071. A null result leaves the buffer untouched.
        Marshal.Copy(s.ToCharArray(), 0, Local, Math.Min(s.Length, 3071));
      }
    }

    internal void WriteSetting(String Var, String Val)
    {
      var t = jsWriteSetting.GetType();
      // Forwards the setting name and value to the script object's default member.
      t.InvokeMember("", System.Reflection.BindingFlags.InvokeMethod, null, jsWriteSetting, new Object[] { Var, Val });
    }
  }
}
