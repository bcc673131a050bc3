using System.Globalization;
using System.Text.RegularExpressions;

namespace BriteRia.Clips.Core;

public sealed partial class Recorder
{
   /// <summary>Stderr lines kept for the error shown when ffmpeg stops.</summary>
   const int ErrTailLines = 8;

   /// <summary>A -progress line: "key=value", the value maybe padded ("speed=   1x").</summary>
   [GeneratedRegex(@"^(\w+)= *(\S*)$", RegexOptions.CultureInvariant)]
   private static partial Regex ProgressLine();

   /// <summary>The GPU went away under the capture: DXGI device removed, hung or reset.</summary>
   [GeneratedRegex(@"device[ _-]?(lost|removed|hung|reset)|887a000[567]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
   private static partial Regex DeviceLost();

   /// <summary>Drains ffmpeg's stderr: the -progress lines give the output fps, every other line
   /// is kept in the tail, and a lost GPU device is noted.</summary>
   void ReadErr()
   {
      var p = _proc!;
      try
      {
         // ffmpeg blocks once the pipe fills, so this reads until ffmpeg closes it
         while (p.StandardError.ReadLine() is { } line)
         {
            if (ProgressLine().Match(line) is { Success: true } m)
            {
               // "fps=59.94" every StatsSecs; the other progress keys are not used
               if (m.Groups[1].Value == "fps" && double.TryParse(m.Groups[2].Value, NumberStyles.Float,
                     CultureInfo.InvariantCulture, out var fps))
                  CaptureFps = fps;
               continue;
            }
            if (line.Trim().Length == 0) continue;
            if (DeviceLost().IsMatch(line)) _gpuLost = true;
            lock (_errTail)
            {
               _errTail.Add(line.Trim());
               if (_errTail.Count > ErrTailLines) _errTail.RemoveAt(0);
            }
         }
      }
      catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException) { }
   }
}
