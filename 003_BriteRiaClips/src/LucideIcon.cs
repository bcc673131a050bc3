/*
 * A WPF icon control that draws one named line glyph from a fixed table of path-data strings.
 * Setting Kind looks up the name and swaps the geometry on a single stroked Path held inside a
 * 24-unit Canvas. The Viewbox this class extends scales that canvas to the control's size. The
 * first request for a name parses its string once through Geo, freezes the result and caches it,
 * so every icon showing that glyph shares one Geometry. Stroke, and optionally Fill, are bound to
 * Foreground, so any brush set or inherited from above recolours the glyph with no extra code.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace BriteRia.Clips;

/// <summary>Bundled Lucide-style glyphs: fill=none stroke=currentColor stroke-width=2, 24-unit viewBox.
/// Frozen geometry shared by every instance of a glyph; the colour is bound to the host's Foreground so
/// :hover / :checked retints them with zero per-control code.</summary>
public sealed class LucideIcon : Viewbox
{
    /// <summary>
    /// The change callback sets the inner Path's Data. A name missing from Paths, or a non-string
    /// value, clears Data to null, so the icon draws nothing. Checking ContainsKey first matters
    /// because Geo indexes Paths directly and would throw KeyNotFoundException for an unknown name.
    /// The "" default is not a key, so a fresh icon shows nothing until Kind is set.
    /// </summary>
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(nameof(Kind),
        typeof(string), typeof(LucideIcon), new("", (d, e) =>
            ((LucideIcon)d)._path.Data = e.NewValue is string k && Paths.ContainsKey(k) ? Geo(k) : null));

    /// <summary>
    /// This is the same property as TextElement.Foreground, registered here with Inherits. A
    /// Foreground set on any ancestor, for example a button restyled on hover, therefore flows down
    /// into the icon. White is used only when nothing above sets it.
    /// </summary>
    public static readonly DependencyProperty ForegroundProperty =
        TextElement.ForegroundProperty.AddOwner(typeof(LucideIcon),
            new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>
    /// Static and shared by every LucideIcon. It holds the frozen, parsed form of each Paths entry,
    /// keyed by glyph name, and is filled lazily by Geo.
    /// </summary>
    static readonly Dictionary<string, Geometry> Cache = new();

    // Written straight, 24-unit viewBox:
    // record = twin concentric circles; clips = 2x2 tile grid; analyze = corner brackets + loupe;
    // settings = three slider lines with knobs; arrow = register pointer; check = ack tick.
    static readonly Dictionary<string, string> Paths = new()
    {
        ["record"] = C(12, 12, 10) + C(12, 12, 1),
        ["clips"] = "M4,3 h5 a1,1 0 0 1 1,1 v5 a1,1 0 0 1 -1,1 h-5 a1,1 0 0 1 -1,-1 v-5 a1,1 0 0 1 1,-1 z"
                  + " M15,3 h5 a1,1 0 0 1 1,1 v5 a1,1 0 0 1 -1,1 h-5 a1,1 0 0 1 -1,-1 v-5 a1,1 0 0 1 1,-1 z"
                  + " M15,14 h5 a1,1 0 0 1 1,1 v5 a1,1 0 0 1 -1,1 h-5 a1,1 0 0 1 -1,-1 v-5 a1,1 0 0 1 1,-1 z"
                  + " M4,14 h5 a1,1 0 0 1 1,1 v5 a1,1 0 0 1 -1,1 h-5 a1,1 0 0 1 -1,-1 v-5 a1,1 0 0 1 1,-1 z",
        ["analyze"] = "M3,7 V5 a2,2 0 0 1 2,-2 h2 M17,3 h2 a2,2 0 0 1 2,2 v2 M21,17 v2 a2,2 0 0 1 -2,2 h-2 M7,21 H5 a2,2 0 0 1 -2,-2 v-2 "
                    + C(12, 12, 3) + "M16,16 L14.1,14.1",
        ["settings"] = "M21,4 h-7 M10,4 H3 M21,12 h-9 M8,12 H3 M21,20 h-5 M12,20 H3"
                     + " M14,2 v4 M8,10 v4 M16,18 v4",
        ["play"] = "M6,3 L20,12 L6,21 Z",
        ["stop"] = "M5,3 h14 a2,2 0 0 1 2,2 v14 a2,2 0 0 1 -2,2 H5 a2,2 0 0 1 -2,-2 V5 a2,2 0 0 1 2,-2 z",
        ["folder"] = "M20,20 a2,2 0 0 0 2,-2 V8 a2,2 0 0 0 -2,-2 h-7.9 a2,2 0 0 1 -1.69,-0.9 L9.6,3.9 A2,2 0 0 0 7.93,3 H4 a2,2 0 0 0 -2,2 v13 a2,2 0 0 0 2,2 Z",
        ["folder-plus"] = "M12,10 v6 M9,13 h6 M20,20 a2,2 0 0 0 2,-2 V8 a2,2 0 0 0 -2,-2 h-7.9"
                        + " a2,2 0 0 1 -1.69,-0.9 L9.6,3.9 A2,2 0 0 0 7.93,3 H4 a2,2 0 0 0 -2,2 v13 a2,2 0 0 0 2,2 Z",
        ["film"] = "M5,3 h14 a2,2 0 0 1 2,2 v14 a2,2 0 0 1 -2,2 H5 a2,2 0 0 1 -2,-2 V5 a2,2 0 0 1 2,-2 z"
                 + " M7,3 v18 M3,7.5 h4 M3,12 h18 M3,16.5 h4 M17,3 v18 M17,7.5 h4 M17,16.5 h4",
        ["arrow"] = "M5,12 h14 M12,5 l7,7 -7,7",
        ["check"] = "M20,6 L9,17 L4,12",
        // share & upload arrows, save, trash, the empty-state camera
        ["share"]    = "M4,12 v8 a2,2 0 0 0 2,2 h12 a2,2 0 0 0 2,-2 v-8 M16,6 l-4,-4 -4,4 M12,2 v13",
        ["save"]     = "M5,3 h11 l5,5 v11 a2,2 0 0 1 -2,2 H5 a2,2 0 0 1 -2,-2 V5 a2,2 0 0 1 2,-2 z M7,3 v5 h8 M7,21 v-7 h10 v7",
        ["upload"]   = "M21,15 v4 a2,2 0 0 1 -2,2 H5 a2,2 0 0 1 -2,-2 v-4 M17,8 l-5,-5 -5,5 M12,3 v12",
        ["trash"]    = "M3,6 h18 M19,6 v14 c0,1 -1,2 -2,2 H7 c-1,0 -2,-1 -2,-2 V6 M8,6 V4"
                     + " c0,-1 1,-2 2,-2 h4 c1,0 2,1 2,2 v2 M10,11 v6 M14,11 v6",
        ["x"]        = "M18,6 L6,18 M6,6 l12,12",
        ["chevron-down"] = "M6,9 l6,6 6,-6",
        ["camera"]   = "M14.5,4 h-5 L7,7 H4 a2,2 0 0 0 -2,2 v9 a2,2 0 0 0 2,2 h16 a2,2 0 0 0 2,-2"
                     + " V9 a2,2 0 0 0 -2,-2 h-3 l-2.5,-3 z " + C(12, 13, 3),
        // empty states: an empty folder, a library with no video, a cleared search
        ["image"]    = "M5,3 h14 a2,2 0 0 1 2,2 v14 a2,2 0 0 1 -2,2 H5 a2,2 0 0 1 -2,-2 V5 a2,2 0 0 1 2,-2 z "
                     + C(9, 9, 2) + "M21,15 l-3.09,-3.09 a2,2 0 0 0 -2.82,0 L6,21",
        ["video"]    = "M16,13 l5.22,3.48 a0.5,0.5 0 0 0 0.78,-0.42 V7.87 a0.5,0.5 0 0 0 -0.75,-0.43 L16,10.5"
                     + " M4,6 h10 a2,2 0 0 1 2,2 v8 a2,2 0 0 1 -2,2 H4 a2,2 0 0 1 -2,-2 V8 a2,2 0 0 1 2,-2 z",
        ["external"] = "M15,3 h6 v6 M10,14 L21,3 M18,13 v6 a2,2 0 0 1 -2,2 H5 a2,2 0 0 1 -2,-2 V8 a2,2 0 0 1 2,-2 h6",
        // input settings
        ["crosshair"] = C(12, 12, 10) + "M22,12 h-4 M6,12 H2 M12,6 V2 M12,22 v-4",
        ["keyboard"] = "M4,4 h16 a2,2 0 0 1 2,2 v12 a2,2 0 0 1 -2,2 H4 a2,2 0 0 1 -2,-2 V6"
                     + " a2,2 0 0 1 2,-2 z M10,8 h0.01 M12,12 h0.01 M14,8 h0.01 M16,12 h0.01 M18,8 h0.01"
                     + " M6,8 h0.01 M7,16 h10 M8,12 h0.01",
        ["history"] = "M3,12 a9,9 0 1 0 9,-9 a9.75,9.75 0 0 0 -6.74,2.74 L3,8"
                    + " M3,3 v5 h5 M12,7 v5 l4,2",
        // review ribbon
        ["eye"] = "M2.062,12.348 a1,1 0 0 1 0,-0.696 a10.75,10.75 0 0 1 19.876,0 a1,1 0 0 1 0,0.696"
                + " a10.75,10.75 0 0 1 -19.876,0 z " + C(12, 12, 3),
        // rescan: corner brackets
        ["scan"] = "M3,7 V5 a2,2 0 0 1 2,-2 h2 M17,3 h2 a2,2 0 0 1 2,2 v2 M21,17 v2 a2,2 0 0 1 -2,2"
                 + " h-2 M7,21 H5 a2,2 0 0 1 -2,-2 v-2",
        // headshot fallback: round, currentColor, the chips' own weight
        ["skull"] = "M12.5,17 l-0.5,-1 l-0.5,1 z M15,22 a1,1 0 0 0 1,-1 v-1.7"
                  + " a8,8 0 1 0 -8,0 V21 a1,1 0 0 0 1,1 z M8,22 v-3 M12,22 v-3 M16,22 v-3 "
                  + C(9, 12, 1) + C(15, 12, 1),
        // favourite
        ["star"] = "M12,2 L15.09,8.26 L22,9.27 L17,14.14 L18.18,21.02 L12,17.77 L5.82,21.02"
                 + " L7,14.14 L2,9.27 L8.91,8.26 Z",
        // kill causes
        ["ricochet"] = "M3,5 L11,19 L21,7 M16,7 h5 v5",
        ["sword"] = "M14.5,17.5 L3,6 V3 h3 l11.5,11.5 M13,19 l6,-6 M16,16 l4,4 M19,21 l2,-2",
            ["penetration"] = "M2,12 h20 M17,7 l5,5 -5,5 M11,4 v16",
        ["bomb"]     = C(11, 13, 9) + "M14.35,4.65 L16.3,2.7 a2.41,2.41 0 0 1 3.4,0 l1.6,1.6 a2.4,2.4 0 0 1 0,3.4"
                     + " l-1.95,1.95 M22,2 l-1.5,1.5",
        // Transport controls.
        ["pause"] = "M7,4 h3 v16 h-3 z M14,4 h3 v16 h-3 z",
        ["rotate-ccw"] = "M3,12 a9,9 0 1 0 9,-9 a9.75,9.75 0 0 0 -6.74,2.74 L3,8 M3,3 v5 h5",
        // Trimming controls: scissors for split; chevrons for nudge.
        ["scissors"] = C(6, 6, 3) + C(6, 18, 3) + "M20,4 L8.12,15.88 M14.47,14.48 L20,20 M8.12,8.12 L12,12",
        ["chevron-up"] = "M18,15 l-6,-6 -6,6",
        ["chevron-left"] = "M15,18 l-6,-6 6,-6",
        ["chevron-right"] = "M9,18 l6,-6 -6,-6",
        // Trim marks.
        ["mark-in"]  = "M4,4 v16 M20,12 H9 M13,8 l-4,4 4,4",
        ["mark-out"] = "M20,4 v16 M4,12 h11 M11,8 l4,4 -4,4",
        // Minimal-mode: arrows converging inward; full screen: arrows out to the corners.
        ["minimize"] = "M8,3 v3 a2,2 0 0 1 -2,2 H3 M21,8 h-3 a2,2 0 0 1 -2,-2 V3"
                     + " M3,16 h3 a2,2 0 0 1 2,2 v3 M16,21 v-3 a2,2 0 0 1 2,-2 h3",
        ["maximize-2"] = "M15,3 h6 v6 M9,21 H3 v-6 M21,3 l-7,7 M3,21 l7,-7",
        ["sparkles"] = "M9.937,15.5 A2,2 0 0 0 8.5,14.063 l-6.135,-1.582 a0.5,0.5 0 0 1 0,-0.962"
                     + " L8.5,9.936 A2,2 0 0 0 9.937,8.5 l1.582,-6.135 a0.5,0.5 0 0 1 0.963,0"
                     + " L14.063,8.5 A2,2 0 0 0 15.5,9.937 l6.135,1.581 a0.5,0.5 0 0 1 0,0.964"
                     + " L15.5,14.063 a2,2 0 0 0 -1.437,1.437 l-1.582,6.135 a0.5,0.5 0 0 1 -0.963,0 z"
                     + " M20,3 v4 M22,5 h-4 M4,17 v2 M5,18 H3",
        ["volume"] = "M11,4.702 a0.705,0.705 0 0 0 -1.203,-0.498 L6.413,7.587 A1.4,1.4 0 0 1 5.416,8 H3"
                   + " a1,1 0 0 0 -1,1 v6 a1,1 0 0 0 1,1 h2.416 a1.4,1.4 0 0 1 0.997,0.413"
                   + " l3.383,3.384 A0.705,0.705 0 0 0 11,19.298 z M16,9 a5,5 0 0 1 0,6"
                   + " M19.364,18.364 a9,9 0 0 0 0,-12.728",
        ["bell"] = "M10.268,21 a2,2 0 0 0 3.464,0 M3.262,15.326 A1,1 0 0 0 4,17 h16"
                 + " a1,1 0 0 0 0.74,-1.673 C19.41,13.956 18,12.499 18,8 A6,6 0 0 0 6,8"
                 + " c0,4.499 -1.411,5.956 -2.738,7.326",
        ["monitor"] = "M4,3 h16 a2,2 0 0 1 2,2 v10 a2,2 0 0 1 -2,2 H4 a2,2 0 0 1 -2,-2 V5"
                    + " a2,2 0 0 1 2,-2 z M8,21 h8 M12,17 v4",
        ["languages"] = "M5,8 l6,6 M4,14 l6,-6 2,-3 M2,5 h12 M7,2 h1 M22,22 l-5,-10 -5,10 M14,18 h6",
        ["link"] = "M10,13 a5,5 0 0 0 7.54,0.54 l3,-3 a5,5 0 0 0 -7.07,-7.07 l-1.72,1.71"
                 + " M14,11 a5,5 0 0 0 -7.54,-0.54 l-3,3 a5,5 0 0 0 7.07,7.07 l1.71,-1.71",
        ["unplug"] = "M19,5 l3,-3 M2,22 l3,-3 M6.3,20.3 a2.4,2.4 0 0 0 3.4,0 L12,18 l-6,-6"
                   + " -2.3,2.3 a2.4,2.4 0 0 0 0,3.4 Z M7.5,13.5 L10,11 M10.5,16.5 L13,14"
                   + " M12,6 l6,6 2.3,-2.3 a2.4,2.4 0 0 0 0,-3.4 l-2.6,-2.6 a2.4,2.4 0 0 0 -3.4,0 Z",
        ["alert"] = "M21.73,18 l-8,-14 a2,2 0 0 0 -3.48,0 l-8,14 A2,2 0 0 0 4,21 h16 a2,2 0 0 0 1.73,-3"
                  + " M12,9 v4 M12,17 h0.01",
        ["user"] = C(12, 7, 4) + "M19,21 v-2 a4,4 0 0 0 -4,-4 H9 a4,4 0 0 0 -4,4 v2",
        ["timer"] = "M10,2 h4 M12,14 l3,-3 " + C(12, 14, 8),
        ["list"] = "M3,6 h0.01 M3,12 h0.01 M3,18 h0.01 M8,6 h13 M8,12 h13 M8,18 h13",
        ["layers"] = "M12.83,2.18 a2,2 0 0 0 -1.66,0 L2.6,6.08 a1,1 0 0 0 0,1.83"
                   + " l8.58,3.91 a2,2 0 0 0 1.66,0 l8.58,-3.9 a1,1 0 0 0 0,-1.83 z"
                   + " M2,12 a1,1 0 0 0 0.58,0.91 l8.6,3.91 a2,2 0 0 0 1.65,0 l8.58,-3.9 A1,1 0 0 0 22,12"
                   + " M2,17 a1,1 0 0 0 0.58,0.91 l8.6,3.91 a2,2 0 0 0 1.65,0 l8.58,-3.9 A1,1 0 0 0 22,17",
        ["shield"] = "M20,13 c0,5 -3.5,7.5 -7.66,8.95 a1,1 0 0 1 -0.67,-0.01"
                   + " C7.5,20.5 4,18 4,13 V6 a1,1 0 0 1 1,-1"
                   + " c2,0 4.5,-1.2 6.24,-2.72 a1.17,1.17 0 0 1 1.52,0"
                   + " C14.51,3.81 17,5 19,5 a1,1 0 0 1 1,1 z",
        ["support"] = C(12, 12, 10) + C(12, 12, 4)
                    + "M4.93,4.93 l4.24,4.24 M14.83,9.17 l4.24,-4.24 M14.83,14.83 l4.24,4.24 M9.17,14.83 l-4.24,4.24",
        ["message"] = "M21,15 a2,2 0 0 1 -2,2 H7 l-4,4 V5 a2,2 0 0 1 2,-2 h14 a2,2 0 0 1 2,2 z",
        ["bug"]     = "M8,2 l1.88,1.88 M14.12,3.88 L16,2 M9,7.13 v-1 a3,3 0 1 1 6,0 v1"
                    + " M12,20 c-3.3,0 -6,-2.7 -6,-6 v-3 a4,4 0 0 1 4,-4 h4 a4,4 0 0 1 4,4 v3 c0,3.3 -2.7,6 -6,6"
                    + " M12,20 v-9 M6.53,9 C4.6,8.8 3,7.1 3,5 M6,13 H2 M3,21 c0,-2.1 1.7,-3.9 3.8,-4"
                    + " M20.97,5 c0,2.1 -1.6,3.8 -3.5,4 M22,13 h-4 M17.2,17 c2.1,0.1 3.8,1.9 3.8,4",
        ["idea"]    = "M15,14 c0.2,-1 0.7,-1.7 1.5,-2.5 c1,-0.9 1.5,-2.2 1.5,-3.5 A6,6 0 0 0 6,8"
                    + " c0,1 0.2,2.2 1.5,3.5 c0.7,0.7 1.3,1.5 1.5,2.5 M9,18 h6 M10,22 h4",
        ["help"]    = C(12, 12, 10) + "M9.09,9 a3,3 0 0 1 5.83,1 c0,2 -3,3 -3,3 M12,17 h0.01",
        ["send"] = "M22,2 L15,22 L11,13 L2,9 Z M22,2 L11,13",
        ["hard-drive"] = "M22,12 L2,12 M5.45,5.11 L2,12 v6 a2,2 0 0 0 2,2 h16 a2,2 0 0 0 2,-2 v-6"
                       + " l-3.45,-6.89 A2,2 0 0 0 16.76,4 H7.24 a2,2 0 0 0 -1.79,1.11 z M6,16 h0.01 M10,16 h0.01"
    };

    /// <summary>
    /// Builds a full circle as two half-circle arcs, because an SVG arc whose start and end points
    /// are the same draws nothing. For example, C(12, 12, 10) gives "M2,12 a10,10 0 1 0 20,0 a10,10
    /// 0 1 0 -20,0 ", which starts on the left edge, sweeps to the right edge and back.
    /// InvariantCulture keeps decimals such as 0.5 from becoming "0,5" in comma locales, which
    /// Geometry.Parse would misread. The trailing space lets the next segment be appended directly.
    /// </summary>
    static string C(double cx, double cy, double r) => string.Create(CultureInfo.InvariantCulture,
        $"M{cx - r},{cy} a{r},{r} 0 1 0 {2 * r},0 a{r},{r} 0 1 0 {-2 * r},0 ");

    /// <summary>
    /// Returns the shared frozen geometry for a glyph name, parsing it on first use. Unlike the
    /// Kind callback, this method does not check the name, so an unknown kind throws from the Paths
    /// indexer.
    /// </summary>
    public static Geometry Geo(string kind)
    {
        if (!Cache.TryGetValue(kind, out var geo))
        {
            // The strings use path mini-language. Lowercase commands are relative to the current
            // point and uppercase ones are absolute, so each glyph stays within the 0–24 grid.
            geo = Geometry.Parse(Paths[kind]);
            // Freezing makes the geometry immutable, which is what allows one instance to be set
            // as Data on many Path elements at once.
            geo.Freeze();
            Cache[kind] = geo;
        }
        return geo;
    }

    /// <summary>
    /// The only drawn element. Its Data is replaced whenever Kind changes, and its Stroke and Fill
    /// follow Foreground through bindings.
    /// </summary>
    readonly Path _path;

    public LucideIcon()
    {
        // Round caps and joins with a 2-unit stroke match the glyph style. Width, Height and
        // Stretch.None keep path coordinates 1:1 with the 24-unit grid. With stretching, each
        // glyph would be scaled to its own bounds and icons would differ in size and position.
        _path = new()
        {
            StrokeThickness = 2, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round, Width = 24, Height = 24, Stretch = Stretch.None
        };
        // The Viewbox scales the 24-unit canvas by 18/24 = 0.75, so the 2-unit stroke renders at
        // 1.5 device-independent units. A caller can still override Width and Height.
        Width = Height = 18;                  // the icon size everywhere except the play glyph
        // A fixed 24×24 Canvas gives the Viewbox a constant box to scale. A glyph that uses only
        // part of the grid keeps its place and proportions instead of being enlarged to fill the
        // icon.
        Child = new Canvas { Width = 24, Height = 24, Children = { _path } };
        // The binding source is the control itself, so the stroke follows Foreground whether it is
        // set directly, by a style trigger or by inheritance.
        _path.SetBinding(Shape.StrokeProperty, new Binding(nameof(Foreground)) { Source = this });
    }

    /// <summary>
    /// CLR wrapper over KindProperty. Assigning a value runs the change callback, which loads or
    /// clears the geometry.
    /// </summary>
    public string Kind { get => (string)GetValue(KindProperty); set => SetValue(KindProperty, value); }
    /// <summary>
    /// CLR wrapper over the inherited Foreground property that drives the stroke and, when enabled,
    /// the fill.
    /// </summary>
    public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

    /// <summary>A solid interior in the foreground colour.</summary>
    public bool Filled
    {
        // Setter only. True binds Fill to Foreground in the same way as Stroke, so closed shapes
        // such as star or play render solid. False replaces that binding with one to a null
        // source, so Foreground no longer drives the fill.
        set => _path.SetBinding(Shape.FillProperty,
            value ? new Binding(nameof(Foreground)) { Source = this } : new Binding { Source = null });
    }
}
