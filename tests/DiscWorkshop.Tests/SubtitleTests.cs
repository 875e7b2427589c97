/*
 * A movie with two subtitle streams is built by muxing two SRT files into a lavfi clip. The first
 * stream is kept as SubRip with a language and a title, and the second is stored as ASS with no
 * metadata. One test scans the tracks in the Workshop, burns the first into the picture and checks
 * the messages for wrong source selections. The other test composes ffmpeg arguments with the
 * Engine subtitle helpers directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class SubtitleTests
{
    static string WithTracks(string media)
    {
        Harness.Movie(media, "plain.mkv", 3);
        File.WriteAllText(Path.Combine(media, "main.srt"), "1\n00:00:00,000 --> 00:00:03,000\nHELLO SUBTITLES\n");
        File.WriteAllText(Path.Combine(media, "notes.srt"), "1\n00:00:00,000 --> 00:00:03,000\nNOTES\n");
        // The three -map options keep the clip's streams and both SRT inputs. Video and audio are
        // copied, and only subtitle stream 0 gets metadata, which yields the labels checked later.
        Engine.Run(Harness.Ffmpeg, new[] { "-hide_banner", "-nostdin", "-y", "-i", "plain.mkv", "-i", "main.srt", "-i", "notes.srt", "-map", "0", "-map", "1", "-map", "2", "-c:v", "copy", "-c:a", "copy", "-c:s:0", "srt", "-c:s:1", "ass",
            "-metadata:s:s:0", "language=eng", "-metadata:s:s:0", "title=Main", "movie.mkv" }, media, CancellationToken.None, s => { });
        return Path.Combine(media, "movie.mkv");
    }
    /// <summary>
    /// A single gray raw frame at 1 s uses one byte per pixel, so two such frames can be compared
    /// byte by byte.
    /// </summary>
    static byte[] Frame(string job)
    {
        Engine.Run(Harness.Ffmpeg, new[] { "-hide_banner", "-nostdin", "-y", "-ss", "1", "-i", "disc-001.mpg", "-frames:v", "1", "-f", "rawvideo", "-pix_fmt", "gray", "frame.raw" }, job, CancellationToken.None, s => { });
        return File.ReadAllBytes(Path.Combine(job, "frame.raw"));
    }

    [Fact]
    public void ScannedTextTrackIsBurnedIntoThePicture()
    {
        string media = Harness.Folder("media"), output = Harness.Folder("out"), movie = WithTracks(media);
        using (Workshop workshop = Harness.Open(output, movie))
        {
            Harness.Field<CheckBox>(workshop, "author").Checked = false;
            ComboBox tracks = Harness.Field<ComboBox>(workshop, "subtitleTracks");
            // The scan must finish before a track can be chosen; Create checks it against the
            // current movie.
            Harness.Wait((Task)Harness.Call(workshop, "ScanSubtitles"));
            // Entry 0 means no subtitles, so track numbers start at 1 and match the item index.
            Assert.Equal(new[] { "No subtitles", "Track 1 • eng • Main • subrip", "Track 2 • ass" }, tracks.Items.Cast<object>().Select(i => i.ToString()));
            Assert.StartsWith("2 subtitle track(s) found.", Harness.Field<Label>(workshop, "status").Text);
            // With the default "No subtitles" entry this job gives an unsubtitled frame to compare
            // against.
            byte[] plain = Frame(Harness.Create(workshop));
            tracks.SelectedIndex = 1;
            string job = Harness.Create(workshop);
            // The chosen SubRip track is first written out as subtitle-000.ass and then burned in
            // from that file.
            Assert.True(File.Exists(Path.Combine(job, "subtitle-000.ass")));
            byte[] burned = Frame(job);
            // More than 200 pixels differing by over 40 gray levels is taken as proof that caption
            // text was drawn.
            Assert.Equal(plain.Length, burned.Length); Assert.True(plain.Zip(burned, (a, b) => Math.Abs(a - b) > 40).Count(d => d) > 200, "no words in the picture");
            Harness.Field<ListBox>(workshop, "sources").Items.Add(Harness.Movie(media, "other.mkv", 2)); Harness.Messages.Clear();
            // With two sources, Create refuses to burn and then the scan refuses to run; after the
            // first clip is removed, the earlier scan no longer belongs to the movie, giving the
            // third message.
            Harness.Create(workshop); Harness.Wait((Task)Harness.Call(workshop, "ScanSubtitles"));
            Harness.Field<ListBox>(workshop, "sources").Items.RemoveAt(0); Harness.Create(workshop);
            Assert.Equal(new[] { "For subtitle burning, select one assembled movie file so caption times and track selection stay aligned.", "Choose one assembled movie file to scan its subtitle tracks.", "Scan subtitle tracks for the current movie first." }, Harness.Messages);
            // An empty ffmpeg path makes the scan stop with exactly one message.
            Harness.Field<TextBox>(workshop, "ff").Text = ""; Harness.Messages.Clear(); Harness.Wait((Task)Harness.Call(workshop, "ScanSubtitles"));
            Assert.Single(Harness.Messages);
        }
    }

    [Fact]
    public void TrackNumbersCountSubtitleStreamsAndBitmapTracksAreOverlaid()
    {
        string media = Harness.Folder("media");
        var tracks = Engine.SubtitleTracks(Harness.Probe, WithTracks(media), CancellationToken.None);
        // Stream numbers count only subtitle streams, so they are 0 and 1 even though the video
        // and audio streams come first in the file.
        Assert.Equal(new[] { 0, 1 }, tracks.Select(t => t.Stream));
        string[] args = Engine.ConvertArgs("movie.mkv", "clip-000.mpg", false, false, 0, true, 1150, false, "VCD", null);
        // A text track prepends a subtitles filter to the existing -vf chain.
        string[] text = Engine.WithSubtitles(args, tracks[1], "subtitle-000.ass");
        Assert.Equal("subtitles=subtitle-000.ass," + args[Array.IndexOf(args, "-vf") + 1], text[Array.IndexOf(text, "-vf") + 1]);
        string[] bitmap = Engine.WithSubtitles(args, new SubtitleChoice { Stream = 1, Codec = "dvd_subtitle" }, null);
        Assert.DoesNotContain("-vf", bitmap); Assert.DoesNotContain("0:v:0", bitmap); Assert.Contains("[v]", bitmap);
        // A bitmap track swaps -vf for -filter_complex, which overlays subtitle stream 1 on the
        // first video stream, runs the old chain and labels the result [v] in place of the plain
        // video map.
        Assert.Equal("[0:v:0][0:s:1]overlay," + args[Array.IndexOf(args, "-vf") + 1] + "[v]", bitmap[Array.IndexOf(bitmap, "-filter_complex") + 1]);
        // A bitmap codec needs no prepared file, so PrepareSubtitle gives null.
        Assert.Null(Engine.PrepareSubtitle(Harness.Ffmpeg, "movie.mkv", new SubtitleChoice { Stream = 0, Codec = "hdmv_pgs_subtitle" }, media, 0, CancellationToken.None, s => { }));
        // With no track chosen, WithSubtitles returns the same array instance, not a copy.
        Assert.Same(args, Engine.WithSubtitles(args, new SubtitleChoice(), null));
    }
}
