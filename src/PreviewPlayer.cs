/*
 * Runs a preview by starting ffplay as a child process and embedding its window inside a host
 * control. The playback clock is read from ffplay's stderr stats, and play, pause and volume are
 * driven by posting keystrokes to its window. Start launches the process. Attach must then be
 * called repeatedly until the window exists, and again on resize. Stop or Dispose ends it.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Calls are expected from the UI thread. The stderr handler runs on a worker thread, which is why
/// clock goes through Interlocked and stale output is filtered by generation.
/// </summary>
internal sealed class PreviewPlayback : IDisposable
{
    private readonly string executable;
    private readonly Control surface;
    private Process player;
    private IntPtr window;
    private bool paused;
    /// <summary>
    /// Bumped by Start and by Stop. Output from a process whose captured number no longer matches
    /// is ignored, so an old ffplay cannot move the clock of a new preview.
    /// </summary>
    private int generation;
    private double start;
    private double clock;
    private int volumeSteps;
    [DllImport("user32.dll", SetLastError=true)] private static extern IntPtr SetParent(IntPtr child, IntPtr parent);
    [DllImport("user32.dll")] private static extern bool MoveWindow(IntPtr h, int x, int y, int width, int height, bool repaint);
    [DllImport("user32.dll", SetLastError=true)] private static extern bool PostMessage(IntPtr h, uint msg, IntPtr w, IntPtr l);
    [DllImport("user32.dll", EntryPoint="GetWindowLongW")] private static extern int GetWindowLong(IntPtr h, int index);
    [DllImport("user32.dll", EntryPoint="SetWindowLongW")] private static extern int SetWindowLong(IntPtr h, int index, int value);
    [DllImport("user32.dll", EntryPoint="GetWindowLongPtrW")] private static extern IntPtr GetWindowLongPtr(IntPtr h, int index);
    [DllImport("user32.dll", EntryPoint="SetWindowLongPtrW")] private static extern IntPtr SetWindowLongPtr(IntPtr h, int index, IntPtr value);
    public int VolumeSteps { get { return volumeSteps; } }
    public bool Active { get { try { return player != null && !player.HasExited; } catch (InvalidOperationException) { return false; } } }
    public bool Paused { get { return paused; } }
    /// <summary>
    /// CompareExchange with equal arguments acts as an atomic read of the double. The value adds
    /// the globalStart offset to ffplay's clock.
    /// </summary>
    public double Position { get { return start + Interlocked.CompareExchange(ref clock, 0, 0); } }
    public string ErrorText = "";

    public PreviewPlayback(string ffmpeg, Control host)
    {
        executable = Engine.Find("ffplay.exe", Path.Combine(Path.GetDirectoryName(ffmpeg), "ffplay.exe"));
        surface = host;
    }

    public void Start(string source, double localStart, double globalStart)
    {
        Stop(); if (!File.Exists(executable)) throw new Exception("Playback needs ffplay.exe beside ffmpeg.exe (or in tools / PATH).");
        // localStart seeks inside the file, while globalStart only offsets Position. The filters
        // reset timestamps to zero after the seek, so ffplay's clock counts from 0 and Position
        // starts at globalStart.
        start = globalStart; clock = 0; paused = false; ErrorText = ""; int version = ++generation;
        player = new Process { StartInfo = new ProcessStartInfo(executable, Engine.Args("-hide_banner","-loglevel","info","-stats","-autoexit","-window_title","Disc Workshop preview","-x",Math.Max(100,surface.Width).ToString(),"-y",Math.Max(100,surface.Height).ToString(),"-ss",Engine.Number(localStart),"-vf","setpts=PTS-STARTPTS","-af","asetpts=PTS-STARTPTS","-i",source))
        { UseShellExecute=false, CreateNoWindow=true, RedirectStandardError=true } };
        player.ErrorDataReceived += delegate(object s,DataReceivedEventArgs e)
        {
            // Matches stats lines that start with a time followed by A-V, M-V or M-A. For example,
            // "  3.52 A-V: 0.001" sets clock to 3.52, and negative times are clamped to 0. Other
            // lines containing "error" or "Failed" are kept in ErrorText.
            if (version!=generation || e.Data==null) return; Match m=Regex.Match(e.Data,"^\\s*(-?\\d+(?:\\.\\d+)?)\\s+(?:A-V|M-V|M-A):"); double position;
            if (m.Success && double.TryParse(m.Groups[1].Value,NumberStyles.Float,CultureInfo.InvariantCulture,out position))Interlocked.Exchange(ref clock,Math.Max(0,position));
            else if(e.Data.IndexOf("error",StringComparison.OrdinalIgnoreCase)>=0 || e.Data.Contains("Failed"))ErrorText=e.Data;
        };
        player.Start(); player.BeginErrorReadLine();
    }
    public void Attach()
    {
        if (!Active) return;
        if (window == IntPtr.Zero) {
            // The handle stays zero until ffplay has created its window, so this returns early and
            // a later call tries again.
            player.Refresh(); window = player.MainWindowHandle; if (window == IntPtr.Zero) return;
            // Uses index -16, the window style, and rewrites a fixed set of style bits so the
            // player window can live as a child inside the host.
            long style = GetStyle(window).ToInt64(); style = (style & ~(long)0x80C40000) | 0x48000000;
            SetParent(window, surface.Handle); SetStyle(window, new IntPtr(style));
            // Pause and volume changes made before the window existed only updated the fields, so
            // they are replayed here once, as keystrokes.
            if (paused) SendSpace(); for (int i=0;i<Math.Abs(volumeSteps);i++) SendVolume(volumeSteps>0);
        }
        MoveWindow(window, 0, 0, Math.Max(1, surface.Width), Math.Max(1, surface.Height), true);
    }
    /// <summary>
    /// Flips the flag even without a window, and Attach sends the matching space keystroke later.
    /// </summary>
    public void Toggle() { if (!Active) return; paused = !paused; if (window!=IntPtr.Zero) SendSpace(); }
    public void Pause() { if (!paused) Toggle(); }
    /// <summary>
    /// Moves one step per call whatever the magnitude of direction, clamped to -50..50. A step that
    /// hits the limit is not sent.
    /// </summary>
    public void ChangeVolume(int direction)
    { int next = Math.Max(-50, Math.Min(50, volumeSteps + Math.Sign(direction))); if (next==volumeSteps) return; volumeSteps=next; if (window!=IntPtr.Zero && Active) SendVolume(direction>0); }
    private void SendVolume(bool up) { SendKey(up ? 0x30 : 0x39, up ? 0x0B : 0x0A); }
    /// <summary>
    /// Posts a key-down and a key-up message. lParam carries a repeat count of 1 and the scan code
    /// in bits 16-23, and key-up also sets the top two bits.
    /// </summary>
    private void SendKey(int key,int scan) { PostMessage(window,0x100,(IntPtr)key,(IntPtr)((scan<<16)|1)); PostMessage(window,0x101,(IntPtr)key,(IntPtr)(unchecked((int)0xC0000001)|(scan<<16))); }
    private void SendSpace() { PostMessage(window,0x100,(IntPtr)0x20,(IntPtr)0x390001); PostMessage(window,0x101,(IntPtr)0x20,(IntPtr)unchecked((int)0xC0390001)); }

    /// <summary>
    /// Safe to call repeatedly. It invalidates callbacks first, then kills and waits up to one
    /// second. Process errors are swallowed, and the process is always disposed and cleared.
    /// </summary>
    public void Stop()
    {
        generation++; window=IntPtr.Zero;
        if (player != null)
        {
            try { if (!player.HasExited) { player.Kill(); player.WaitForExit(1000); } }
            catch (InvalidOperationException) { }
            finally { player.Dispose(); player = null; }
        }
    }
    public void Dispose() { Stop(); }
    /// <summary>
    /// On 64-bit the Ptr entry points are needed to read the full style value. On 32-bit the plain
    /// Long versions are used.
    /// </summary>
    private static IntPtr GetStyle(IntPtr h) { return IntPtr.Size == 8 ? GetWindowLongPtr(h, -16) : new IntPtr(GetWindowLong(h, -16)); }
    private static void SetStyle(IntPtr h, IntPtr value) { if (IntPtr.Size == 8) SetWindowLongPtr(h, -16, value); else SetWindowLong(h, -16, value.ToInt32()); }
}

/// <summary>
/// Time editor with hours, minutes and seconds fields. Value keeps the exact double that was set,
/// while the fields show it rounded to milliseconds.
/// </summary>
internal sealed class MovieTimeInput : FlowLayoutPanel
{
    private bool updating; private NumericUpDown hours = new NumericUpDown(), minutes = new NumericUpDown(), seconds = new NumericUpDown();
    private double exactValue;
    public event System.EventHandler ValueChanged;
    public double Value
    {
        get { return exactValue; }
        // The updating flag stops the field ValueChanged handlers from recomputing exactValue and
        // raising the event while this setter writes them. 359999.999 s is 99:59:59.999, the most
        // the fields can show. For example, 3723.5 gives 1 h, 2 min and 3.500 s. The 59.999 cap
        // covers rounding such as 59.9996 up to 60.000, which would exceed the seconds maximum.
        set { updating=true; value=Math.Max(0,Math.Min(359999.999,value)); exactValue=value;hours.Value=(decimal)Math.Floor(value/3600);minutes.Value=(decimal)Math.Floor((value%3600)/60);seconds.Value=(decimal)Math.Min(59.999,Math.Round(value%60,3));updating=false; }
    }
    public MovieTimeInput()
    {
        AutoSize=true;WrapContents=false;hours.Maximum=99;minutes.Maximum=59;seconds.Maximum=59.999M;seconds.DecimalPlaces=3;seconds.Increment=.04M;
        NumericUpDown[] parts={hours,minutes,seconds};foreach(NumericUpDown part in parts)
        {
            part.Width=part==seconds?110:65;part.Margin=new Padding(0,0,2,0);
            // A user edit to any field rebuilds exactValue from all three fields and raises
            // ValueChanged.
            part.ValueChanged+=delegate{ if(!updating){ exactValue=(double)hours.Value*3600+(double)minutes.Value*60+(double)seconds.Value; if(ValueChanged!=null)ValueChanged(this,EventArgs.Empty); } };
        }
        hours.AccessibleName="Movie hours";minutes.AccessibleName="Movie minutes";seconds.AccessibleName="Movie seconds and milliseconds";
        Controls.Add(hours);Controls.Add(new Label{Text=":",AutoSize=true});Controls.Add(minutes);Controls.Add(new Label{Text=":",AutoSize=true});Controls.Add(seconds);
    }
    /// <summary>
    /// Negative input is shown as zero. For example, 3723.5 formats as "01:02:03.500".
    /// </summary>
    public static string Stamp(double seconds) { return TimeSpan.FromSeconds(Math.Max(0,seconds)).ToString(@"hh\:mm\:ss\.fff"); }
}
