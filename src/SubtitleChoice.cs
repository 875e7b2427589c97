/*
 * Describes one subtitle selection (an embedded stream index, an external file, or neither) along
 * with its codec and display label.
 */
using System;

public sealed class SubtitleChoice
{
    public int Stream = -1;
    public string FilePath;
    public string Codec;
    public string Description = "No subtitles";

    public bool Bitmap
    {
        get { return Codec == "dvd_subtitle" || Codec == "hdmv_pgs_subtitle" || Codec == "dvb_subtitle"; }
    }

    public bool Enabled
    {
        // The defaults (stream -1, no file path) mean the no-subtitles choice.
        get { return Stream >= 0 || !String.IsNullOrEmpty(FilePath); }
    }

    public override string ToString()
    {
        return Description;
    }
}
