using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Drives the program's own forms under Xvfb: a fresh settings folder, lavfi test media, private
/// fields and methods reached by name, and message boxes answered and recorded.
/// </summary>
static class Harness
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "DiscWorkshopTests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
    public static readonly List<string> Messages = new List<string>();
    /// <summary>What the next modal break editor is made to do, once.</summary>
    public static Action<Form> Dialog;
    public static readonly string Ffmpeg = Engine.Find("ffmpeg.exe"), Probe = Engine.Find("ffprobe.exe");

    static Harness() { Directory.CreateDirectory(Root); Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "settings")); }

    public static T Field<T>(object owner, string name) { return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner); }
    public static void SetField(object owner, string name, object value) { owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(owner, value); }
    public static object Call(object owner, string name, params object[] args) { return owner.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, args); }

    /// <summary>A new folder under the test root.</summary>
    public static string Folder(string name) { string path = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 6)); Directory.CreateDirectory(path); return path; }

    /// <summary>
    /// A clip from lavfi: a small test picture with a tone; the picture is black where the black
    /// expression of t is non-zero and the sound silent where the quiet one is.
    /// </summary>
    public static string Movie(string folder, string name, double seconds, string black = "0", string quiet = "0")
    {
        string graph = "testsrc=s=160x120:r=25:d=" + Engine.Number(seconds) + "[v];color=black:s=160x120:r=25[b];[v][b]overlay=enable='" + black + "':shortest=1[out0];sine=f=440:d=" + Engine.Number(seconds) + ",volume=volume=0:enable='" + quiet + "'[out1]";
        Engine.Run(Ffmpeg, new[] { "-hide_banner", "-nostdin", "-y", "-f", "lavfi", "-i", graph, "-c:v", "mpeg2video", "-q:v", "4", "-c:a", "mp2", name }, folder, CancellationToken.None, s => { });
        return Path.Combine(folder, name);
    }

    /// <summary>The mean luma of the picture at a time of a file, from ffmpeg's signalstats.</summary>
    public static double Brightness(string file, double time)
    {
        double luma = -1;
        Engine.Run(Ffmpeg, new[] { "-hide_banner", "-nostdin", "-i", file, "-frames:v", "1", "-vf", "trim=start=" + Engine.Number(time) + ",signalstats,metadata=print:key=lavfi.signalstats.YAVG", "-f", "null", "-" }, Path.GetDirectoryName(file), CancellationToken.None,
            s => { int at = s.IndexOf("YAVG="); if (at >= 0) luma = double.Parse(s.Substring(at + 5), System.Globalization.CultureInfo.InvariantCulture); });
        return luma;
    }

    /// <summary>
    /// Opens a Workshop with stubs/ tools found on PATH and the output folder under the test root.
    /// </summary>
    public static Workshop Open(string output, params string[] clips)
    {
        Workshop workshop = new Workshop(); Answer(workshop); workshop.Show(); Pump(300);
        Field<TextBox>(workshop, "destination").Text = output;
        foreach (string clip in clips) Field<ListBox>(workshop, "sources").Items.Add(clip);
        return workshop;
    }

    /// <summary>Runs the message loop until the task ends, answering any message box.</summary>
    public static void Wait(Task task, int seconds = 600)
    {
        DateTime limit = DateTime.Now.AddSeconds(seconds);
        while (!task.IsCompleted) { if (DateTime.Now > limit) throw new TimeoutException(); Pump(50); }
        task.GetAwaiter().GetResult();
    }

    public static void Pump(int milliseconds) { DateTime end = DateTime.Now.AddMilliseconds(milliseconds); do { Application.DoEvents(); Thread.Sleep(10); } while (DateTime.Now < end); }

    /// <summary>Runs Workshop.Create through the message loop; returns the job folder.</summary>
    public static string Create(Workshop workshop) { Wait((Task)Call(workshop, "Create")); return Field<string>(workshop, "job"); }

    /// <summary>
    /// Message boxes run their own loop, where a timer of this thread still ticks: it records their
    /// text and closes them.
    /// </summary>
    static void Answer(Form owner)
    {
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += delegate
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                if (form is BreakEditor && Dialog != null) { Action<Form> act = Dialog; Dialog = null; act(form); }
                else if (form.GetType().Name.Contains("MessageBox")) { Messages.Add((string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)); form.Close(); }
        };
        owner.Disposed += delegate { timer.Dispose(); }; timer.Start();
    }
}
