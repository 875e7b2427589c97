/*
 * The tests cover the window's defaults with the stub tools and the low-vision setting that
 * persists between windows. They also cover the --assets output of Program.Main, moving and
 * removing sources, and Engine.Find's search order. The rest check which saved tool paths are
 * restored, Engine.Run's failure and cancel behaviour, and Engine.Duration. Settings written by
 * one Workshop stay in the test's settings folder and are read back by the next.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class ToolTests
{
    [Fact]
    public void WindowOpensWithTheStubToolsAndLowVisionIsRemembered()
    {
        using (Workshop workshop = Harness.Open(Harness.Folder("out")))
        {
            TableLayoutPanel root = Harness.Field<TableLayoutPanel>(workshop, "movieRoot");
            // The top row is 88 pixels high in normal mode and 130 in low vision, which also sets
            // a 15-point font.
            Assert.Equal(88, root.RowStyles[0].Height);
            foreach (string box in new[] { "ff", "vcd", "burn" }) Assert.Contains("stubs", Harness.Field<TextBox>(workshop, box).Text);
            // Pumping the message loop lets the check handler resize the layout before the
            // assertions.
            Harness.Field<CheckBox>(workshop, "lowVision").Checked = true; Harness.Pump(200);
            Assert.Equal(130, root.RowStyles[0].Height); Assert.Equal(15f, workshop.Font.Size);
        }
        using (Workshop again = Harness.Open(Harness.Folder("out")))
        {
            CheckBox lowVision = Harness.Field<CheckBox>(again, "lowVision");
            // The second window restores the saved setting; unchecking it stores normal vision
            // again for later tests.
            Assert.True(lowVision.Checked); lowVision.Checked = false;
        }
    }

    [Fact]
    public void AssetsWriteA256PngAndTheIconInSevenSizes()
    {
        string folder = Harness.Folder("assets"), png = Path.Combine(folder, "DiscWorkshop.png"), ico = Path.Combine(folder, "DiscWorkshop.ico");
        typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { "--assets", folder } });
        Assert.True(File.Exists(png) && File.Exists(ico));
        using (System.Drawing.Image image = System.Drawing.Image.FromFile(png)) Assert.Equal(new System.Drawing.Size(256, 256), image.Size);
        byte[] icon = File.ReadAllBytes(ico);
        // An ICO header is three little-endian shorts: reserved 0, type 1 for an icon, and the
        // image count, 7.
        Assert.Equal(new byte[] { 0, 0, 1, 0, 7, 0 }, icon.Take(6));
        // Each 16-byte directory entry begins with width and height bytes; in the ICO format a 0
        // there means 256.
        Assert.Equal(new[] { 16, 24, 32, 48, 64, 128, 0 }.SelectMany(size => new[] { size, size }), Enumerable.Range(0, 7).SelectMany(i => new[] { (int)icon[6 + 16 * i], icon[7 + 16 * i] }));
    }

    [Fact]
    public void MoveDownMoveUpAndRemoveKeepTheSourceOrderAndSelection()
    {
        using (Workshop workshop = Harness.Open(Harness.Folder("out"), "a.mkv", "b.mkv", "c.mkv"))
        {
            ListBox sources = Harness.Field<ListBox>(workshop, "sources");
            // Moving the last item down leaves the order and selection unchanged.
            sources.SelectedIndex = 2; Harness.Call(workshop, "MoveClip", 1);
            Assert.Equal(new[] { "a.mkv", "b.mkv", "c.mkv" }, sources.Items.Cast<string>()); Assert.Equal(2, sources.SelectedIndex);
            // Moving up swaps c with b, and the selection follows c to index 1.
            Harness.Call(workshop, "MoveClip", -1);
            Assert.Equal(new[] { "a.mkv", "c.mkv", "b.mkv" }, sources.Items.Cast<string>()); Assert.Equal(1, sources.SelectedIndex);
            Harness.Field<FlowLayoutPanel>(workshop, "actions").Controls.Cast<Button>().Single(button => button.Text == "Remove").PerformClick();
            // After Remove nothing is selected.
            Assert.Equal(new[] { "a.mkv", "b.mkv" }, sources.Items.Cast<string>()); Assert.Equal(-1, sources.SelectedIndex);
        }
    }

    [Fact]
    public void FindTakesCandidateThenToolsFolderThenPathThenTheBareName()
    {
        // The random file name cannot match any real tool, so each hit comes only from the files
        // this test creates.
        string name = "find-" + Guid.NewGuid().ToString("N") + ".exe", onPath = Harness.Folder("on path"), other = Harness.Folder("candidate"), path = Environment.GetEnvironmentVariable("PATH");
        string tools = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools", name);
        try
        {
            // With no file anywhere, Find falls back to the bare name.
            Assert.Equal(name, Engine.Find(name, Path.Combine(other, name)));
            File.WriteAllText(Path.Combine(onPath, name), ""); Environment.SetEnvironmentVariable("PATH", onPath + Path.PathSeparator + path);
            Assert.Equal(Path.Combine(onPath, name), Engine.Find(name, Path.Combine(other, name)));
            Directory.CreateDirectory(Path.GetDirectoryName(tools)); File.WriteAllText(tools, "");
            // A copy in the program's tools folder takes precedence over PATH.
            Assert.Equal(tools, Engine.Find(name, Path.Combine(other, name)));
            File.WriteAllText(Path.Combine(other, name), "");
            // An existing candidate path wins over every other place.
            Assert.Equal(Path.Combine(other, name), Engine.Find(name, Path.Combine(other, name)));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); File.Delete(tools); }
    }

    [Fact]
    public void SavedToolPathsComeBackOnlyWhereTheFileExists()
    {
        string folder = Harness.Folder("saved tools"), ffmpeg = Path.Combine(folder, "ffmpeg.exe"), burner = Path.Combine(folder, "ImgBurn.exe");
        File.Copy(Harness.Ffmpeg, ffmpeg); File.Copy(Engine.Find("ImgBurn.exe"), burner);
        string settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DiscWorkshop", "tools.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(settings));
        // tools.txt holds the ffmpeg, vcdimager and burner paths in that order; no vcdimager is
        // copied into the folder.
        File.WriteAllLines(settings, new[] { ffmpeg, Path.Combine(folder, "vcdimager.exe"), burner });
        try
        {
            using (Workshop workshop = Harness.Open(folder))
            {
                Assert.Equal(ffmpeg, Harness.Field<TextBox>(workshop, "ff").Text);
                // The saved vcdimager path points to no file, so the box gets Find's result
                // instead.
                Assert.Equal(Engine.Find("vcdimager.exe"), Harness.Field<TextBox>(workshop, "vcd").Text);
                Assert.Equal(burner, Harness.Field<TextBox>(workshop, "burn").Text);
            }
        }
        finally { File.Delete(settings); }
    }

    [Fact]
    public void RunReportsAFailingToolAndStopsWhenCancelled()
    {
        string folder = Harness.Folder("run");
        Exception failure = Assert.Throws<Exception>(() => Engine.Run(Harness.Ffmpeg, new[] { "-hide_banner", "-i", "missing clip.mkv" }, folder, CancellationToken.None, s => { }));
        // The failure message names the tool, its exit code and the arguments passed.
        Assert.Contains("ffmpeg.exe", failure.Message); Assert.Contains("exit code 1", failure.Message); Assert.Contains("missing clip.mkv", failure.Message);
        // The token cancels after one second, so the hour-long encode must stop early; 0.5 to 20
        // seconds allows for process shutdown.
        using (CancellationTokenSource cancel = new CancellationTokenSource(1000))
        {
            Stopwatch clock = Stopwatch.StartNew();
            Assert.Throws<OperationCanceledException>(() => Engine.Run(Harness.Ffmpeg, new[] { "-hide_banner", "-nostdin", "-f", "lavfi", "-i", "testsrc=d=3600", "-f", "null", "-" }, folder, cancel.Token, s => { }));
            Assert.InRange(clock.Elapsed.TotalSeconds, 0.5, 20);
        }
    }

    [Fact]
    public void DurationReadsALavfiClip()
    {
        string folder = Harness.Folder("duration");
        // The 3-second clip must measure within 2.95 to 3.1 seconds.
        Assert.InRange(Engine.Duration(Harness.Probe, Harness.Movie(folder, "clip one.mkv", 3), folder, CancellationToken.None, s => { }), 2.95, 3.1);
    }
}
