/*
 * Runs Workshop's Create through Harness on real media from Harness.Movie and checks the Engine
 * arithmetic it depends on. The tests cover cue/bin authoring and the burner hand-off, the
 * black-and-quiet break search, disc capacity, XVCD padding removal, segment validation, and
 * refusal and cancellation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class CreateTests
{
    [Fact]
    public void CreateConvertsAuthorsImagesAndHandsTheCueToTheBurner()
    {
        // The space in "media files" makes the source paths need quoting by Engine.Args.
        string media = Harness.Folder("media files"), output = Harness.Folder("out");
        using (Workshop workshop = Harness.Open(output, Harness.Movie(media, "a.mkv", 4), Harness.Movie(media, "b.mkv", 3)))
        {
            string job = Harness.Create(workshop);
            foreach (string name in new[] { "clip-000.mpg", "clip-001.mpg", "clips.txt", "DISC-PLAN.txt", "disc-001.mpg", "disc-001.bin", "disc-001.cue", "COMPLETE.txt", "PLAYBACK.txt", "job.log" })
                Assert.True(File.Exists(Path.Combine(job, name)), name);
            // 4 s + 3 s fit on one disc, so no break is planned and no second disc file may
            // appear.
            Assert.False(File.Exists(Path.Combine(job, "disc-002.mpg")));
            Assert.Equal(new[] { Path.Combine(job, "disc-001.cue") }, Harness.Field<ListBox>(workshop, "images").Items.Cast<string>());
            Assert.InRange(Engine.Duration(Harness.Probe, "disc-001.mpg", job, CancellationToken.None, s => { }), 6.5, 7.5);
            Assert.StartsWith("Ready to burn • 1 CD image(s)", Harness.Field<Label>(workshop, "status").Text);
            // The working encoder path is remembered as the first line of tools.txt under the
            // local application data folder.
            Assert.Equal(Harness.Ffmpeg, File.ReadAllLines(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DiscWorkshop", "tools.txt"))[0]);
            Harness.Call(workshop, "Burn");
            Assert.StartsWith("ImgBurn opened", Harness.Field<Label>(workshop, "status").Text);
        }
    }

    [Fact]
    public void BreakFallsOnBlackAndQuietThenQuietThenBlackThenTheLimit()
    {
        string folder = Harness.Folder("breaks");
        // Twelve seconds where one pattern covers 2–3 s and 8–9 s and the other covers 2–3 s and
        // 5–6 s. The expected reasons show the first as black and the second as quiet.
        Harness.Movie(folder, "movie.mkv", 12, "between(t,2,3)+between(t,8,9)", "between(t,2,3)+between(t,5,6)");
        File.WriteAllText(Path.Combine(folder, "clips.txt"), "file 'movie.mkv'\n");
        // With 10 s per disc the target is 10 and the search starts at 10 minus the window. Window
        // 9 sees both at 2–3 and cuts at 2.5. Window 6 sees quiet at 5–6 and black at 8–9 apart,
        // so quiet wins at 5.5. Window 3 sees only black and cuts at 8.5. Window 1 sees nothing
        // and falls back to 10.
        foreach (var expected in new[] { Tuple.Create(9, 2.5, "black and quiet"), Tuple.Create(6, 5.5, "quiet"), Tuple.Create(3, 8.5, "black"), Tuple.Create(1, 10.0, "no black or quiet moment; disc limit") })
        {
            // Only one break results, since every cut plus 10 s reaches the 12 s total.
            List<Engine.DiscCut> cuts = Engine.AnalyzeCuts(Harness.Ffmpeg, Harness.Probe, "clips.txt", folder, 12, CancellationToken.None, s => { }, (p, s) => { }, 10, expected.Item1, 0);
            Assert.Single(cuts); Assert.Equal(expected.Item3, cuts[0].Reason); Assert.InRange(cuts[0].Time, expected.Item2 - 0.1, expected.Item2 + 0.1);
        }
        // When one disc holds all 12 s, 0 + 12 is not under the total, so no break is searched.
        Assert.Empty(Engine.AnalyzeCuts(Harness.Ffmpeg, Harness.Probe, "clips.txt", folder, 12, CancellationToken.None, s => { }, (p, s) => { }, 12, 300, 0));
    }

    [Fact]
    public void AFullDiscOfPayloadMeetsTheCapacityThatWorkshopChecks()
    {
        foreach (int minutes in new[] { 74, 80 })
            foreach (var format in new[] { Tuple.Create("VCD", 174300.0), Tuple.Create("XVCD", (1800 + 224) * 125 * 1.02), Tuple.Create("SVCD", (2040 + 224) * 125 * 1.02) })
            {
                // VolumeSeconds times the stream's byte rate gives the payload back. Scaled to
                // 2352-byte sectors, plus the 1200 reserved sectors (2822400 bytes), it must equal
                // the raw capacity.
                double bytes = Engine.VolumeSeconds(format.Item1, format.Item1 == "SVCD" ? 2040 : 1800, minutes, 224) * format.Item2;
                Assert.Equal(Engine.DiscCapacity(minutes), bytes / 2324d * 2352d + 2822400d, 3);
            }
        Assert.Equal(74 * 60 * 75 * 2352L, Engine.DiscCapacity(74));
    }

    [Fact]
    public void XvcdLeavesOutTheMuxersEmptySectors()
    {
        string media = Harness.Folder("media"), output = Harness.Folder("out");
        using (Workshop workshop = Harness.Open(output, Harness.Movie(media, "a.mkv", 5)))
        {
            // Index 2 must select XVCD, since only that format writes padded-001.mpg. With
            // authoring off, the job ends at the MPEG files.
            Harness.Field<ComboBox>(workshop, "outputFormat").SelectedIndex = 2; Harness.Field<NumericUpDown>(workshop, "customRate").Value = 800;
            Harness.Field<CheckBox>(workshop, "author").Checked = false;
            string job = Harness.Create(workshop);
            Assert.StartsWith("MPEG files created", Harness.Field<Label>(workshop, "status").Text);
            Func<string, int> empty = name => { byte[] data = File.ReadAllBytes(Path.Combine(job, name)); return Enumerable.Range(0, data.Length / 2324).Count(i => data.Skip(i * 2324).Take(2324).All(b => b == 0)); };
            long padded = new FileInfo(Path.Combine(job, "padded-001.mpg")).Length, disc = new FileInfo(Path.Combine(job, "disc-001.mpg")).Length;
            Assert.True(empty("padded-001.mpg") > 0); Assert.Equal(0, empty("disc-001.mpg"));
            // Exactly the all-zero sectors are dropped, so the disc file is the padded size less
            // 2324 bytes for each of them.
            Assert.Equal(padded - empty("padded-001.mpg") * 2324L, disc);
            Assert.InRange(Engine.Duration(Harness.Probe, "disc-001.mpg", job, CancellationToken.None, s => { }), 4.5, 5.5);
        }
    }

    [Fact]
    public void ValidateCutsRefusesADriftedOrMiscountedSplit()
    {
        string folder = Harness.Folder("segments");
        // The second segment starts at 5.9 s. A planned 5.2 is 0.7 s off and passes, 4.8 is 1.1 s
        // off and fails, and two cuts plan three discs for only two rows.
        File.WriteAllText(Path.Combine(folder, "segments.csv"), "disc-001.mpg,0.000000,5.900000\ndisc-002.mpg,5.900000,10.000000\n");
        Engine.ValidateCuts(folder, new List<Engine.DiscCut> { new Engine.DiscCut { Time = 5.2 } });
        Assert.Contains("planned", Assert.Throws<Exception>(() => Engine.ValidateCuts(folder, new List<Engine.DiscCut> { new Engine.DiscCut { Time = 4.8 } })).Message);
        Assert.Throws<Exception>(() => Engine.ValidateCuts(folder, new List<Engine.DiscCut> { new Engine.DiscCut { Time = 5.9 }, new Engine.DiscCut { Time = 8 } }));
    }

    [Fact]
    public void CreateRefusesBadInputAndStopsWhenCancelled()
    {
        string media = Harness.Folder("media"), output = Harness.Folder("out");
        using (Workshop workshop = Harness.Open(output))
        {
            Harness.Messages.Clear(); Harness.Create(workshop);
            Harness.Field<ListBox>(workshop, "sources").Items.Add(Harness.Movie(media, "long.mkv", 300));
            Harness.Field<TextBox>(workshop, "destination").Text = "relative"; Harness.Create(workshop);
            Assert.Equal(new[] { "Add the movie's video files first.", "Choose an absolute output folder." }, Harness.Messages);
            Harness.Field<TextBox>(workshop, "destination").Text = output;
            System.Threading.Tasks.Task run = (System.Threading.Tasks.Task)Harness.Call(workshop, "Create");
            // Pumps up to 1200 × 50 until the 300-second clip's conversion has begun, so the
            // cancel lands during an encoder run.
            for (int i = 0; i < 1200 && !Harness.Field<Label>(workshop, "status").Text.StartsWith("Converting clip"); i++) Harness.Pump(50);
            Harness.Field<Button>(workshop, "cancel").PerformClick(); Harness.Wait(run, 60);
            Assert.StartsWith("Cancelled", Harness.Field<Label>(workshop, "status").Text);
            Assert.False(Harness.Field<bool>(workshop, "busy")); Assert.Equal("Create Video CDs", Harness.Field<Button>(workshop, "create").Text);
        }
    }
}
