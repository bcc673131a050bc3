namespace BriteRia.Clips.Core;

/// <summary>
/// The licence texts of what this app ships (FFmpeg, the Onest font and the other third-party parts), compiled in as
/// resources, and the source offer for the app's FFmpeg.
/// </summary>
public static class Licences
{
    /// <summary>What the source offer for this app's FFmpeg is and how to use your own FFmpeg instead; the first part of
    /// <see cref="Text"/>.</summary>
    public static string SourceOffer => @"Source code. BriteRia Clips runs FFmpeg as a separate program; FFmpeg is free software under the GNU Lesser General
Public License version 3 or later. The complete corresponding source of the FFmpeg build inside this app (the
FFmpeg 9.0.2 release, the overlay_d3d11 filter BriteRia added to it, the build script and configure arguments,
and every library linked into it at the exact revision listed below) is available at no charge from
https://source.example/clips-ffmpeg
The filter's source (vf_overlay_d3d11.c, LGPL v3 or later like FFmpeg), the patch script and the configure
arguments are also in the source\ folder next to ffmpeg.exe.

Replacing FFmpeg. You may replace that FFmpeg with your own build (for example one built from that source): close
the app and put your ffmpeg.exe, ffprobe.exe and DLLs, under the same file names, into
" + Dir + @"
The app keeps and runs the files it finds there and never unpacks over them; it unpacks its own build again only
if ffmpeg.exe, ffprobe.exe or one of the files it unpacked is missing, or files.txt in that folder is deleted.
";

    /// <summary>
    /// Dir is a property, so SourceOffer and Text read FfmpegSetup.Dir again each time they are
    /// used.
    /// </summary>
    private static string Dir => FfmpegSetup.Dir;

    /// <summary>The source offer and every embedded licence text, in full, as one piece of text.</summary>
    public static string Text()
    {
        var sb = new System.Text.StringBuilder();
        void Section(string title)
        {
            // A blank line separates sections, and the first one gets none. The underline matches
            // the title's length: the 38-character Onest title gets 38 '='.
            if (sb.Length > 0) sb.Append('\n');
            sb.Append(title).Append('\n').Append(new string('=', title.Length)).Append("\n\n");
        }

        Section("FFmpeg 9.0.2 (briteria-slim-lgpl) - GNU LGPL v3 or later");
        sb.Append(SourceOffer).Append('\n');
        // Trimming and then adding one '\n' leaves each text with exactly one trailing newline,
        // whatever the resource ends with.
        sb.Append(Resource("licenses/FFmpeg-NOTICE.txt").Trim()).Append('\n');
        sb.Append($"\nThe GPL v3 text the LGPL builds on (COPYING.GPLv3.txt) and each library's licence (licenses\\) are also in\n{FfmpegSetup.Dir} once the app has unpacked its ffmpeg.\n");

        Section("FFmpeg licence - GNU Lesser General Public License v3");
        sb.Append(Resource("licenses/FFmpeg-LGPL-3.0.txt").Trim()).Append('\n');

        Section("Onest font - SIL Open Font License 1.1");
        sb.Append(Resource("licenses/Onest-OFL.txt").Trim()).Append('\n');

        // The third-party text goes in without a generated heading, after one blank line.
        sb.Append('\n').Append(Resource("licenses/ThirdParty.txt").Trim()).Append('\n');
        // The resource texts and the verbatim string may carry \n or \r\n, and all of them become
        // Environment.NewLine.
        return sb.ToString().ReplaceLineEndings();
    }

    // An embedded licence text, or a note that it is missing from this build.
    private static string Resource(string name)
    {
        using var stream = typeof(Licences).Assembly.GetManifestResourceStream(name);
        // A missing resource yields a placeholder line instead of an exception, so the report is
        // still built.
        if (stream is null) return "(" + name + " missing from this build)";
        // This StreamReader overload still detects a byte-order mark, so a BOM doesn't reach the
        // text.
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        return reader.ReadToEnd();
    }
}
