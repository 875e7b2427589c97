/*
 * Tests manual disc breaks in two ways. The first drives the break editor through Harness.Dialog
 * and then creates a job. The second calls Engine.ManualCuts directly with frame-snapping numbers
 * worked out.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class BreakTests
{
    /// <summary>
    /// Searches the control tree depth-first for the first Button with this text. It gives null
    /// when none matches, so PerformClick on a missing button throws a NullReferenceException.
    /// </summary>
    static Button Button(Control parent, string text) { return parent.Controls.Cast<Control>().Select(c => c as Button != null && c.Text == text ? (Button)c : Button(c, text)).FirstOrDefault(b => b != null); }

    [Fact]
    public void BreaksChosenInTheEditorSplitTheDiscs()
    {
        string media = Harness.Folder("media"), output = Harness.Folder("out");
        string[] clips = { Harness.Movie(media, "a.mkv", 3), Harness.Movie(media, "b.mkv", 4) };
        using (Workshop workshop = Harness.Open(output, clips))
        {
            bool framed = false; string refusal = null;
            Harness.Dialog = editor =>
            {
                PictureBox picture = Harness.Field<PictureBox>(editor, "picture"); MovieTimeInput position = Harness.Field<MovieTimeInput>(editor, "position");
                for (int i = 0; i < 100 && picture.Image == null; i++) Harness.Pump(100);
                framed = picture.Image != null;
                // The movie lasts 3 + 4 = 7 s, so the break at 0.5 is refused for standing under a
                // second from the start, while 4.5 is kept.
                position.Value = 0.5; Button(editor, "Add break here").PerformClick(); refusal = Harness.Field<Label>(editor, "state").Text;
                position.Value = 4.5; Button(editor, "Add break here").PerformClick();
                Button(editor, "Save breaks").PerformClick();
            };
            Harness.Wait((Task)Harness.Call(workshop, "EditBreaks"));
            Assert.True(framed); Assert.Equal("Leave at least one second on each side of every break.", refusal);
            Assert.True(Harness.Field<CheckBox>(workshop, "manualBreaks").Checked);
            Assert.Equal("1 manual disc break(s) selected.", Harness.Field<Label>(workshop, "status").Text);
            Harness.Field<CheckBox>(workshop, "author").Checked = false;
            string job = Harness.Create(workshop);
            // Only the break at 4.5 was saved, so disc 1 runs from zero to 4.5 and the movie lands
            // on two discs.
            Assert.Contains("Disc 1: 00:00:00.000 to 00:00:04.5", File.ReadAllText(Path.Combine(job, "DISC-PLAN.txt")));
            Assert.Contains("break: manual", File.ReadAllText(Path.Combine(job, "DISC-PLAN.txt")));
            Assert.Equal(2, Directory.GetFiles(job, "disc-*.mpg").Length);
            // With b.mkv removed, the saved breaks belong to another source list, so Create
            // refuses instead of reusing them.
            Harness.Field<ListBox>(workshop, "sources").Items.RemoveAt(1); Harness.Messages.Clear(); Harness.Create(workshop);
            Assert.Equal(new[] { "Choose disc breaks for the current source files first." }, Harness.Messages);
            Harness.Field<TextBox>(workshop, "ff").Text = ""; Harness.Messages.Clear(); Harness.Wait((Task)Harness.Call(workshop, "EditBreaks"));
            Assert.Single(Harness.Messages);
        }
    }

    [Fact]
    public void ManualCutsAreSortedSnappedToFramesAndKeptASecondApart()
    {
        // NTSC snaps to 30000/1001 fps: 5.03 × 29.97 = 150.75 rounds to frame 151 (5.038 s), and
        // 2.0 gives frame 60 (2.002 s). The results come back sorted.
        var cuts = Engine.ManualCuts(new[] { 5.03, 2.0 }, 10, false, 0);
        Assert.Equal(new[] { 2.002, 5.038 }, cuts.Select(c => Math.Round(c.Time, 3)));
        Assert.All(cuts, c => Assert.Equal("manual", c.Reason));
        // At PAL, 2.01 × 25 = 50.25 rounds to frame 50, which is 2.0 s. At 50 fps, 1.99 × 50 =
        // 99.5 rounds to even 100, also 2.0 s.
        Assert.Equal(2.0, Engine.ManualCuts(new[] { 2.01 }, 10, true, 0)[0].Time, 6);
        Assert.Equal(2.0, Engine.ManualCuts(new[] { 1.99 }, 10, false, 50)[0].Time, 6);
        // 0.5 is too near the start and 9.5 and 12 too near or past the 10 s end. 3 and 3.5 snap
        // to 3.003 and 3.504, only half a second apart.
        foreach (double[] refused in new[] { new[] { 0.5 }, new[] { 9.5 }, new[] { 3, 3.5 }, new[] { 12.0 } })
            Assert.Throws<Exception>(() => Engine.ManualCuts(refused, 10, false, 0));
    }
}
