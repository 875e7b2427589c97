/*
 * Lets the user pick disc break times along several source files played as one continuous movie,
 * whose total length is the sum of the given durations. The scrub bar, the time input and the
 * break list all drive one shared position, and code that sets them itself raises syncing so their
 * change handlers skip Seek, which would stop playback and queue a still render. Stills come from
 * RenderFrame running the encoder on a single clip, while live playback goes through
 * PreviewPlayback, polled by an 80 ms timer. A shared generation counter, bumped by renders,
 * schedules, playback starts and closing, makes any slower render drop its result. Breaks gives
 * the chosen times in ascending order once the dialog is saved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class BreakEditor : Form
{
    private readonly string ff;
    /// <summary>
    /// Source files in playback order; durations[i] is the length in seconds of inputs[i].
    /// </summary>
    private readonly string[] inputs;
    private readonly double[] durations;
    private readonly double total;
    private readonly PictureBox picture = new PictureBox();
    private readonly TrackBar scrub = new TrackBar();
    private readonly MovieTimeInput position = new MovieTimeInput();
    private readonly PreviewPlayback playback;
    private readonly Button play = new Button();
    private readonly Label timeDisplay = new Label();
    private readonly System.Windows.Forms.Timer playbackTick = new System.Windows.Forms.Timer();
    /// <summary>
    /// Stays true while playback runs, so the tick handler reacts once when playback goes from
    /// active to stopped.
    /// </summary>
    private bool wasPlaying;
    /// <summary>
    /// Movie time at which the clip now playing ends; the tick handler resumes from here in the
    /// next clip.
    /// </summary>
    private double playbackEnd;
    private readonly ListBox list = new ListBox();
    private readonly Label state = new Label();
    private CancellationTokenSource preview;
    /// <summary>
    /// True while code sets the scrub bar or time input itself, so their ValueChanged handlers
    /// return without seeking.
    /// </summary>
    private bool syncing;
    /// <summary>
    /// An async render keeps its result only if this still holds the value it captured at its
    /// start.
    /// </summary>
    private int generation;

    public List<double> Breaks
    {
        // Items are stored as doubles; sorting here lets existing breaks be loaded in any order.
        get { return list.Items.Cast<double>().OrderBy(x => x).ToList(); }
    }

    public BreakEditor(string encoder, string[] files, double[] lengths, List<double> existing, bool contrast)
    {
        AutoScaleMode = AutoScaleMode.None;
        ff = encoder;
        inputs = files;
        durations = lengths;
        total = durations.Sum();
        Text = "Choose disc breaks • source preview";
        Size = new Size(1000, 850);
        MinimumSize = new Size(760, 640);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", contrast ? 15 : 10, contrast ? FontStyle.Bold : FontStyle.Regular);
        BackColor = contrast ? Color.Black : Color.White;
        ForeColor = contrast ? Color.White : Color.Black;
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, Padding = new Padding(16) };
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // Fixed heights, in add order, for the scrub bar, time controls, break list, status and
        // bottom buttons; the picture takes the rest.
        foreach (int height in new[] { 60, 155, 110, 75, 60 })
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        Controls.Add(root);
        picture.Dock = DockStyle.Fill;
        picture.SizeMode = PictureBoxSizeMode.Zoom;
        picture.BackColor = Color.Black;
        picture.AccessibleName = "Source frame preview";
        root.Controls.Add(picture);
        scrub.Dock = DockStyle.Fill;
        // A wide range gives fine steps: in a 7200 s movie one step is 0.0072 s.
        scrub.Maximum = 1000000;
        scrub.TickStyle = TickStyle.None;
        scrub.AccessibleName = "Scrub movie timeline";
        root.Controls.Add(scrub);
        var time = new FlowLayoutPanel { Dock = DockStyle.Fill };
        root.Controls.Add(time);
        time.Controls.Add(new Label { Text = "Movie time (HH:MM:SS)", AutoSize = true });
        position.AccessibleName = "Exact break time in hours minutes seconds";
        time.Controls.Add(position);
        timeDisplay.AutoSize = true;
        timeDisplay.Text = MovieTimeInput.Stamp(0) + " / " + MovieTimeInput.Stamp(total);
        time.Controls.Add(timeDisplay);
        // Ends the line after the time readout so the buttons start on a new one.
        time.SetFlowBreak(timeDisplay, true);
        play.Text = "Play / pause (Space)";
        play.AutoSize = true;
        play.Click += (s, e) => TogglePlayback();
        time.Controls.Add(play);
        var add = new Button { Text = "Add break here", AutoSize = true };
        time.Controls.Add(add);
        var remove = new Button { Text = "Remove selected break", AutoSize = true };
        time.Controls.Add(remove);
        list.Dock = DockStyle.Fill;
        list.AccessibleName = "Selected disc break times";
        list.FormattingEnabled = true;
        // Shows each stored double as a time stamp instead of a raw number of seconds.
        list.Format += (s, e) => e.Value = MovieTimeInput.Stamp((double)e.ListItem);
        foreach (double b in existing) list.Items.Add(b);
        root.Controls.Add(list);
        state.Dock = DockStyle.Fill;
        state.Text = "Space: play/pause. Enter HH:MM:SS or scrub the timeline, then add breaks.";
        root.Controls.Add(state);
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Fill };
        root.Controls.Add(bottom);
        var save = new Button { Text = "Save breaks", AutoSize = true };
        save.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
        bottom.Controls.Add(save);
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        bottom.Controls.Add(cancel);
        CancelButton = cancel;
        if (contrast)
            foreach (Control panel in new Control[] { time, bottom })
                foreach (Control control in panel.Controls)
                {
                    control.BackColor = Color.Black;
                    control.ForeColor = control is Button ? Color.Yellow : Color.White;
                    if (control is Button) ((Button)control).FlatStyle = FlatStyle.Flat;
                }
        add.Click += (s, e) =>
        {
            // Pausing first makes the break match the frame and time on screen.
            if (playback.Active)
            {
                playback.Pause();
                UpdatePlaybackTime();
            }
            double t = position.Value;
            // In a 7200 s movie with a break at 3600, the times 0.5, 7199.5 and 3600.4 are refused
            // and 3601 is accepted.
            if (t < 1 || total - t < 1 || Breaks.Any(x => Math.Abs(x - t) < 1))
            {
                state.Text = "Leave at least one second on each side of every break.";
                return;
            }
            // Breaks builds a new list, so the list box is refilled from it to stay sorted.
            List<double> points = Breaks;
            points.Add(t);
            list.Items.Clear();
            foreach (double point in points.OrderBy(x => x)) list.Items.Add(point);
            state.Text = "Break added at " + MovieTimeInput.Stamp(t) + ".";
        };
        remove.Click += (s, e) => { if (list.SelectedIndex >= 0) list.Items.RemoveAt(list.SelectedIndex); };
        list.SelectedIndexChanged += (s, e) => { if (list.SelectedItem != null) { position.Value = (double)list.SelectedItem; Seek(); } };
        // Scrub value 500000 of 1000000 in a 7200 s movie sets the time to 3600 s.
        scrub.ValueChanged += (s, e) => { if (syncing) return; syncing = true; position.Value = total * scrub.Value / scrub.Maximum; syncing = false; Seek(); };
        // Typed times beyond the end are clamped to total, then mirrored onto the scrub bar: 3600
        // s of 7200 gives 500000.
        position.ValueChanged += (s, e) => { if (syncing) return; if (position.Value > total) position.Value = total; syncing = true; scrub.Value = Math.Min(scrub.Maximum, (int)(position.Value / total * scrub.Maximum)); syncing = false; Seek(); };
        Shown += async (s, e) => await RenderFrame();
        playback = new PreviewPlayback(ff, picture);
        playbackTick.Interval = 80;
        playbackTick.Tick += (s, e) =>
        {
            if (playback.Active)
            {
                playback.Attach();
                UpdatePlaybackTime();
                wasPlaying = true;
            }
            else if (wasPlaying)
            {
                wasPlaying = false;
                // Stopping more than 0.1 s before the movie end without an error means one clip
                // ran out, so playback jumps to that clip's end and restarts in the next clip.
                // StartPlayback bumps generation, which makes any render queued by that position
                // change stale.
                if (playbackEnd < total - 0.1 && string.IsNullOrEmpty(playback.ErrorText))
                {
                    position.Value = playbackEnd;
                    StartPlayback();
                }
                else
                {
                    state.Text = string.IsNullOrEmpty(playback.ErrorText)
                        ? "Playback ended. Space starts playback from the current time."
                        : "Playback error: " + playback.ErrorText;
                    playback.Stop();
                    Schedule();
                }
            }
        };
        playbackTick.Start();
        // Bumping generation and cancelling makes a running render drop its result instead of
        // touching a closing form.
        FormClosing += (s, e) => { playbackTick.Stop(); playback.Stop(); generation++; if (preview != null) preview.Cancel(); };
        FormClosed += (s, e) => { playbackTick.Dispose(); playback.Dispose(); if (picture.Image != null) picture.Image.Dispose(); };
    }

    /// <summary>
    /// Debounces stills: each call takes a new generation and cancels the running render, and after
    /// 250 ms only the newest call renders, and only if nothing is playing.
    /// </summary>
    private async void Schedule()
    {
        int request = ++generation;
        if (preview != null) preview.Cancel();
        await Task.Delay(250);
        if (request == generation && !IsDisposed && !playback.Active) await RenderFrame();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Space)
        {
            // Bit 30 of the key message is set for auto-repeat, so holding Space toggles only
            // once; returning true keeps the focused control from acting on Space too.
            if ((msg.LParam.ToInt64() & (1L << 30)) == 0) TogglePlayback();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private void TogglePlayback()
    {
        try
        {
            if (playback.Active) playback.Toggle();
            else StartPlayback();
            state.Text = playback.Paused ? "Paused • Space resumes playback." : "Playing • Space pauses playback.";
        }
        catch (Exception error) { state.Text = error.Message; }
    }

    private void StartPlayback()
    {
        ++generation;
        if (preview != null) preview.Cancel();
        // Clamping 0.1 s before the end keeps the start inside the last clip.
        double target = Math.Min(position.Value, Math.Max(0, total - 0.1));
        double inClip = target;
        int clip = 0;
        // With durations 1800, 2400 and 3000 and a position of 2000, clip becomes 1 with inClip
        // 200, and playbackEnd becomes 4200.
        while (clip < durations.Length - 1 && inClip >= durations[clip]) { inClip -= durations[clip]; clip++; }
        playbackEnd = durations.Take(clip + 1).Sum();
        playback.Start(inputs[clip], inClip, target);
        wasPlaying = true;
    }

    private void Seek()
    {
        timeDisplay.Text = MovieTimeInput.Stamp(position.Value) + " / " + MovieTimeInput.Stamp(total);
        // Any seek ends live playback, and a still of the new time is then scheduled.
        playback.Stop();
        wasPlaying = false;
        Schedule();
    }

    private void UpdatePlaybackTime()
    {
        // Syncing stops these updates from calling Seek, which would end the playback being
        // tracked.
        syncing = true;
        position.Value = Math.Min(total, playback.Position);
        scrub.Value = Math.Min(scrub.Maximum, (int)(position.Value / total * scrub.Maximum));
        syncing = false;
        timeDisplay.Text = MovieTimeInput.Stamp(position.Value) + " / " + MovieTimeInput.Stamp(total);
    }

    private async Task RenderFrame()
    {
        int request = ++generation; var cancel = new CancellationTokenSource(); preview = cancel;
        double target = Math.Min(position.Value, Math.Max(0, total - 0.1));
        // Turns the movie time into a clip index and an offset within that clip, clamping and
        // searching the same way as StartPlayback.
        int clip = 0; while (clip < durations.Length - 1 && target >= durations[clip]) { target -= durations[clip]; clip++; }
        double clipStart = durations.Take(clip).Sum();
        // Moving half a millisecond earlier, never below zero, puts the trim start just before a
        // frame that sits exactly at the asked time.
        target = Math.Max(0, target - .0005);
        // Seeks up to 2 s early and trims the rest: a target of 199.9995 gives seek 197.9995 and
        // trim 2.
        double seek = Math.Max(0, target - 2), trim = target - seek, decodedPts = -1;
        // A unique folder per render keeps overlapping renders from sharing an output file.
        string folder = Path.Combine(Path.GetTempPath(), "DiscWorkshop-preview-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            await Task.Run(() =>
            {
                // The trim filter drops frames before the target, setpts moves the first kept
                // frame near time zero, showinfo prints its timestamp and scale fits it inside
                // 800x450 keeping its aspect ratio.
                Engine.Run(ff, new[] { "-hide_banner", "-nostdin", "-v", "info", "-ss", Engine.Number(seek), "-i", inputs[clip],
                    "-map", "0:v:0", "-frames:v", "1", "-vf", "trim=start=" + Engine.Number(trim) + ",setpts=PTS-" + Engine.Number(trim) + "/TB,showinfo,scale=800:450:force_original_aspect_ratio=decrease",
                    "-y", "preview.jpg" }, folder, cancel.Token, s =>
                {
                    // Takes pts_time from the showinfo line of frame n:0, the one written to the
                    // file.
                    Match m = Regex.Match(s, @"n:\s*0\s+pts:\s*-?\d+\s+pts_time:([\d.eE+-]+)");
                    double value;
                    if (m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) decodedPts = value;
                });
            });
            // A newer render, schedule, playback start or closing has taken over, so this result
            // is dropped.
            if (request != generation || IsDisposed) return;
            // Copying into a new Bitmap and disposing the loaded image frees the file so the
            // folder can be deleted.
            using (Image image = Image.FromFile(Path.Combine(folder, "preview.jpg")))
            {
                Image old = picture.Image; picture.Image = new Bitmap(image); if (old != null) old.Dispose();
            }
            if (decodedPts >= 0)
            {
                syncing = true;
                // Snaps the position to the frame actually shown: clip start 1800, target 199.9995
                // and pts 0.0415 give 2000.041.
                position.Value = Math.Min(total, clipStart + target + decodedPts);
                scrub.Value = Math.Min(scrub.Maximum, (int)(position.Value / total * scrub.Maximum));
                syncing = false;
                timeDisplay.Text = MovieTimeInput.Stamp(position.Value) + " / " + MovieTimeInput.Stamp(total);
            }
            state.Text = "Source frame at " + TimeSpan.FromSeconds(position.Value).ToString(@"hh\:mm\:ss\.fff") + " • Add break here to select it.";
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            if (request == generation && !IsDisposed) state.Text = "Preview unavailable: " + error.Message;
        }
        finally
        {
            // Clears the field only if no newer render has already replaced it.
            if (preview == cancel) preview = null;
            cancel.Dispose();
            // Cleanup failures are ignored so they cannot hide the preview result.
            try { Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
