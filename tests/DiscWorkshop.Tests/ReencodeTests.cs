/*
 * Each test opens a Workshop through Harness on lavfi clips, runs Create, and then checks the job
 * folder it returns: job.log, DISC-PLAN.txt, DISC-BITRATES.csv and the disc files. The disc files
 * are also checked through ffprobe or ffmpeg. The last test calls Engine.MaximumRate and
 * Engine.VolumeSeconds directly, with no window.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class ReencodeTests
{
    /// <summary>
    /// Probe passes default=noprint_wrappers=1, so ffprobe prints each value as a bare key=value
    /// line, and lines.Add collects them in order; tests then match whole lines such as
    /// bit_rate=2500000.
    /// </summary>
    static string[] Probe(string file, string entries)
    {
        var lines = new System.Collections.Generic.List<string>();
        Engine.Run(Harness.Probe, new[] { "-v", "error", "-show_entries", entries, "-of", "default=noprint_wrappers=1", file }, Path.GetDirectoryName(file), CancellationToken.None, lines.Add);
        return lines.ToArray();
    }

    [Fact]
    public void OneCdEncodesTheWholeMovieAtTheComputedRate()
    {
        string media = Harness.Folder("media"), output = Harness.Folder("out");
        // The clips last 3 s and 2 s, so the film that One-CD must fit is 5 s long.
        using (Workshop workshop = Harness.Open(output, Harness.Movie(media, "a.mkv", 3), Harness.Movie(media, "b.mkv", 2)))
        {
            Harness.Field<CheckBox>(workshop, "oneCD").Checked = true;
            string job = Harness.Create(workshop);
            Assert.Contains("One-CD XVCD enabled", File.ReadAllText(Path.Combine(job, "job.log")));
            // The clip file and disc-001.bin must exist but disc-002.mpg must not, so the whole
            // film landed on one disc.
            Assert.True(File.Exists(Path.Combine(job, "clip-000.mkv")) && File.Exists(Path.Combine(job, "disc-001.bin")) && !File.Exists(Path.Combine(job, "disc-002.mpg")));
            // The measured Seconds column (index 2) of the disc-1 row is rounded before comparing,
            // e.g. 4.98 becomes 5, while the header is kept as it is; 2500 is the same value
            // MaximumRate gives a 600-second XVCD below.
            Assert.Equal(new[] { "Disc,Start,Seconds,Video kb/s", "1,0,5,2500" }, File.ReadAllLines(Path.Combine(job, "DISC-BITRATES.csv")).Select(l => l.Contains(",") && l[0] == '1' ? String.Join(",", l.Split(',').Select((v, i) => i == 2 ? Math.Round(double.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToString() : v)) : l));
            // ffprobe reports bit_rate in bits per second, so 2500 kb/s appears as 2500000.
            Assert.Contains("bit_rate=2500000", Probe(Path.Combine(job, "disc-001.mpg"), "stream=bit_rate"));
        }
    }

    [Fact]
    public void MaximumRateSplitsByDiscCountAtBlackAndQuietMoments()
    {
        string media = Harness.Folder("media"), output = Harness.Folder("out");
        // Picture and sound are both black and silent only from 3.5 s to 4.5 s of the 12-second
        // clip, which gives the splitter one break point.
        using (Workshop workshop = Harness.Open(output, Harness.Movie(media, "a.mkv", 12, "between(t,3.5,4.5)", "between(t,3.5,4.5)")))
        {
            Harness.Field<CheckBox>(workshop, "maxRate").Checked = true; Harness.Field<NumericUpDown>(workshop, "discCount").Value = 3;
            string job = Harness.Create(workshop);
            string plan = File.ReadAllText(Path.Combine(job, "DISC-PLAN.txt"));
            // Disc 1 ends at about 3.7 s, inside the black and quiet window, and the plan names
            // that reason.
            Assert.Contains("Disc 1: 00:00:00.000 to 00:00:03.7", plan); Assert.Contains("break: black and quiet", plan);
            // Disc 2 starts where disc 1 ended and ends at 8.0 s, where no quiet moment exists, so
            // the plan falls back to the disc limit as its reason.
            Assert.Contains("Disc 2: 00:00:03.7", plan); Assert.Contains("to 00:00:08.0", plan); Assert.Contains("break: no black or quiet moment; disc limit", plan);
            Assert.Equal(3, Directory.GetFiles(job, "disc-*.cue").Length);
            // The CSV has one header line plus one row for each of the three discs.
            Assert.Equal(4, File.ReadAllLines(Path.Combine(job, "DISC-BITRATES.csv")).Length);
        }
    }

    [Fact]
    public void FadesFallOnlyAtBreaksAndEveryDiscHasItsBlackScreens()
    {
        string media = Harness.Folder("media"), output = Harness.Folder("out");
        using (Workshop workshop = Harness.Open(output, Harness.Movie(media, "a.mkv", 8)))
        {
            Harness.Field<CheckBox>(workshop, "maxRate").Checked = true; Harness.Field<NumericUpDown>(workshop, "discCount").Value = 2;
            Harness.Field<CheckBox>(workshop, "fadeBreaks").Checked = true; Harness.Field<NumericUpDown>(workshop, "fadeDuration").Value = 1;
            foreach (string name in new[] { "blackBefore", "blackAfter" }) Harness.Field<CheckBox>(workshop, name).Checked = true;
            foreach (string name in new[] { "beforeSeconds", "afterSeconds" }) Harness.Field<NumericUpDown>(workshop, name).Value = 1;
            Harness.Field<CheckBox>(workshop, "author").Checked = false;
            string job = Harness.Create(workshop), first = Path.Combine(job, "disc-001.mpg"), second = Path.Combine(job, "disc-002.mpg");
            string plan = File.ReadAllText(Path.Combine(job, "DISC-PLAN.txt"));
            Assert.Contains("Disc-break picture/audio fades", plan); Assert.Contains("Every disc: 1 seconds of silent black before video", plan);
            // Each disc holds about 4 s of the 8-second film plus 1 s of black before and 1 s
            // after, so about 6 s; the range allows for encoder rounding.
            foreach (string disc in new[] { first, second }) Assert.InRange(Engine.Duration(Harness.Probe, disc, job, CancellationToken.None, s => { }), 5.8, 6.3);
            // At 1.3 s the film has just begun after the 1-second opening black; fades fall only
            // at breaks, so this is unfaded picture and is used as the reference.
            double bright = Harness.Brightness(first, 1.3);
            Assert.True(bright > 60, "film start is not faded: " + bright);
            Assert.True(Harness.Brightness(first, 0.5) < 20, "opening black");
            // On disc 1 the film runs from 1 s to 5 s, so 4.9 s lies in the 1-second fade-out
            // before the break.
            Assert.True(Harness.Brightness(first, 4.9) < bright / 2, "fade out before the break");
            // On disc 2, 1.05 s is just after the opening black, at the start of the fade-in after
            // the break.
            Assert.True(Harness.Brightness(second, 1.05) < bright / 2, "fade in after the break");
            // 4.8 s is near the film's real end, which is not a break, so it stays at least 90% as
            // bright as the reference.
            Assert.True(Harness.Brightness(second, 4.8) > bright * 0.9, "film end is not faded");
            Assert.True(Harness.Brightness(second, 5.6) < 20, "ending black");
        }
    }

    [Fact]
    public void EncodingParametersReachTheDisc()
    {
        string media = Harness.Folder("media"), output = Harness.Folder("out");
        using (Workshop workshop = Harness.Open(output, Harness.Movie(media, "a.mkv", 3)))
        {
            Harness.Field<ComboBox>(workshop, "outputFormat").SelectedIndex = 1;
            // The options and identity are written straight into private fields rather than
            // through the dialog; checking useAdvanced makes Create use them.
            Harness.SetField(workshop, "advancedOptions", new EncodingOptions { Width = 320, Height = 240, VideoRate = 1500, AudioRate = 128, Channels = 1, Gop = 12, FrameRate = "25", Aspect = "16:9", SampleRate = 48000 });
            Harness.SetField(workshop, "advancedIdentity", "SVCD:0"); Harness.Field<CheckBox>(workshop, "useAdvanced").Checked = true;
            string job = Harness.Create(workshop);
            string[] streams = Probe(Path.Combine(job, "disc-001.mpg"), "stream=codec_name,width,height,display_aspect_ratio,r_frame_rate,sample_rate,channels");
            foreach (string value in new[] { "codec_name=mpeg2video", "width=320", "height=240", "display_aspect_ratio=16:9", "r_frame_rate=25/1", "sample_rate=48000", "channels=1" }) Assert.Contains(value, streams);
            int[] intra = Probe(Path.Combine(job, "disc-001.mpg"), "frame=pict_type").Select((type, i) => type == "pict_type=I" ? i : -1).Where(i => i >= 0).ToArray();
            // The gaps between consecutive keyframes must all be 12, the GOP; e.g. keyframes at 0,
            // 12 and 24 give the single gap 12.
            Assert.Equal(new[] { 12 }, intra.Zip(intra.Skip(1), (a, b) => b - a).Distinct());
            Assert.Contains("Custom encoding: 320x240, 25 fps, 16:9, audio 128 kb/s / 48000 Hz / 1 channel(s), GOP 12.", File.ReadAllText(Path.Combine(job, "DISC-PLAN.txt")));
            Assert.True(File.Exists(Path.Combine(job, "disc-001.cue")));
        }
    }

    [Fact]
    public void AFilmTooLongForOneCdStopsWithTheRateMessage()
    {
        string media = Harness.Folder("media"), output = Harness.Folder("out");
        // A 16x16 clip at 1 fps encodes quickly, yet its 30000 s are far longer than a 74-minute
        // CD.
        Engine.Run(Harness.Ffmpeg, new[] { "-hide_banner", "-nostdin", "-y", "-f", "lavfi", "-i", "color=s=16x16:r=1:d=30000", "-c:v", "mpeg2video", "long.mkv" }, media, CancellationToken.None, s => { });
        using (Workshop workshop = Harness.Open(output, Path.Combine(media, "long.mkv")))
        {
            // Messages are cleared so Assert.Single sees only the box raised by this Create.
            Harness.Field<CheckBox>(workshop, "oneCD").Checked = true; Harness.Messages.Clear();
            string job = Harness.Create(workshop);
            Assert.Contains("do not fit one 74-minute CD even at 200 kb/s", Assert.Single(Harness.Messages));
            // The run stops after the message, so the job never gets its COMPLETE.txt.
            Assert.False(File.Exists(Path.Combine(job, "COMPLETE.txt")));
        }
    }

    [Fact]
    public void MaximumRateFillsADiscWithoutPassingItUnderItsCeiling()
    {
        foreach (int seconds in new[] { 3600, 4700 })
        {
            // MaximumRate must be the highest kb/s whose VolumeSeconds on a 74-minute XVCD, with
            // 224 kb/s audio, still covers the film; one kb/s more must fall short.
            int rate = Engine.MaximumRate(seconds, 74, "XVCD", null);
            Assert.True(Engine.VolumeSeconds("XVCD", rate, 74, 224) >= seconds); Assert.True(Engine.VolumeSeconds("XVCD", rate + 1, 74, 224) < seconds);
        }
        Assert.Equal(2500, Engine.MaximumRate(600, 74, "XVCD", null));
        // A MaximumRate in EncodingOptions caps the result, here at 1900.
        Assert.Equal(1900, Engine.MaximumRate(600, 80, "SVCD", new EncodingOptions { MaximumRate = 1900 }));
    }
}
