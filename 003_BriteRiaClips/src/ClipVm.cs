using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BriteRia.Clips.Core;

namespace BriteRia.Clips;

/// <summary>
/// One row in the library. Favourite is a real notification property; its write-back goes through
/// <see cref="SetFavourite"/>.
/// </summary>
public sealed class ClipVm : INotifyPropertyChanged
{
    public ClipVm(Clip clip) => Clip = clip;

    public event PropertyChangedEventHandler? PropertyChanged;

    public Clip Clip { get; }

    public string Kind => Tags.Name(Clip.Tag);

    public string Weapon
        => string.Join(" · ", new[] { Clip.Weapon, Clip.Meters > 0 ? Loc.T("unit.meters", Clip.Meters) : "" }
            .Where(x => x.Length > 0));

    public Visibility WeaponVisible => Weapon.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>The card footer's icon/text swap. Where the CS2 icon exists it stands in for the text,
    /// not alongside it — the name is already on screen above.</summary>
    public string WeaponName => Clip.Weapon;

    /// <summary>
    /// Uses a " · " separator after a weapon name, a single space when there is none, and "" for a
    /// distance of 0 or less.
    /// </summary>
    public string DistanceText => Clip.Meters > 0 ? (Clip.Weapon.Length > 0 ? " · " : " ")
        + Loc.T("unit.meters", Clip.Meters) : "";

    /// <summary>CS2's own kill-feed art, decoded once and kept: a weapon's icon doesn't change, so
    /// everything that shows it reads the cached bitmap. Null when no art is available.</summary>
    static readonly Dictionary<string, BitmapSource> IconCache = new();

    /// <summary>Drop every cached icon.</summary>
    public static void ForgetIcons()
    {
        // The next read of each key decodes its PNG again.
        lock (IconCache) IconCache.Clear();
    }

    /// <summary>
    /// Every read goes through the locked cache. IconVisible and CrosshairVisible each read it
    /// again, and they always agree because they test the same result.
    /// </summary>
    public BitmapSource? WeaponIcon => Clip.Weapon.Length == 0 ? null
        : Decoded(Clip.Weapon, () => KillFeed.IconPng(Clip.Weapon));

    public Visibility IconVisible => WeaponIcon is null ? Visibility.Collapsed : Visibility.Visible;
    public Visibility CrosshairVisible => WeaponIcon is null ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>A kill-feed modifier's icon, by CS2's own name for it.</summary>
    public static BitmapSource? ModifierIcon(string modifier)
        => Decoded($"mod:{modifier}", () => KillFeed.ModifierPng(modifier));

    public BitmapSource? HeadshotIcon => Clip.Headshot ? ModifierIcon("headshot") : null;
    public Visibility HeadshotIconVisible => HeadshotIcon is null ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>Whether the fallback skull glyph shows: no art, headshot on the clip.</summary>
    public Visibility HeadshotGlyphVisible
        => Clip.Headshot && HeadshotIcon is null ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The lock also covers png() and the decode, so two callers can't decode the same key twice. A
    /// null result isn't cached, so png() runs again on every read until art turns up.
    /// </summary>
    static BitmapSource? Decoded(string key, Func<byte[]?> png)
    {
        lock (IconCache)
        {
            if (IconCache.TryGetValue(key, out var hit)) return hit;
            var bytes = png();
            if (bytes is null) return null;
            var src = new BitmapImage();
            src.BeginInit();
            src.StreamSource = new MemoryStream(bytes);
            // OnLoad reads the whole stream during EndInit, so the MemoryStream isn't needed
            // afterwards. Freeze then makes the bitmap read-only and usable from any thread.
            src.CacheOption = BitmapCacheOption.OnLoad;
            src.EndInit();
            src.Freeze();
            IconCache[key] = src;
            return src;
        }
    }

    public bool Favourite
    {
        get => Clip.Favourite;
        set
        {
            // Setting the current value does nothing: there is no write-back and no notification.
            if (value == Clip.Favourite) return;
            // The notification comes after the write-back, so if SetFavourite throws, bound views
            // keep the old state.
            SetFavourite(Clip, value);
            PropertyChanged?.Invoke(this, new(nameof(Favourite)));
        }
    }

    /// <summary>
    /// The star in the corner of a tile. A ListBox absorbs left-clicks on its items, so the star has
    /// to answer on PREVIEW or it never fires — and a click that lands on it must not also open the clip.
    /// PreviewMouseLeftButtonDown doesn't carry Handled up to the ListBoxItem, so the tunnel is refused
    /// here instead: true tells the caller to swallow the press. Keyed on the control's type, not its
    /// name, so renaming the template part can't silently reopen it.
    /// </summary>
    public static bool OnStar(DependencyObject d)
    {
        // Climbs from the pressed element to its tile. It stops at the ListBoxItem or at the root,
        // so a press outside any tile returns false. Any ToggleButton inside the tile counts, not
        // only the star.
        while (d is not null && d is not System.Windows.Controls.ListBoxItem)
        {
            if (d is System.Windows.Controls.Primitives.ToggleButton) return true;
            // Content elements such as a Run are not Visuals, and VisualTreeHelper rejects them,
            // so they are walked through the logical tree instead.
            d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        }
        return false;
    }

    /// <summary>
    /// A clip Analyze couldn't read. Shown where the chip sits, because otherwise the card just looks
    /// empty. Hidden, not removed, when a re-analyze clears it.
    /// </summary>
    public Visibility PendingVisible => Clip.Pending ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// A clip that is not pending gives "", which is why RefreshPending only raises the change for
    /// pending clips.
    /// </summary>
    public string PendingText => Clip.Pending ? PendingLabel(Clip) : "";

    /// <summary>Language changed: the label has to be read again.</summary>
    public void RefreshPending()
    {
        if (Clip.Pending) PropertyChanged?.Invoke(this, new(nameof(PendingText)));
    }

    /// <summary>Wired to the real label in MainWindow.</summary>
    public static Func<Clip, string> PendingLabel = _ => Loc.T("clips.pending");

    /// <summary>Wired to the real write-back in MainWindow.</summary>
    public static Action<Clip, bool> SetFavourite = (c, on) => c.Favourite = on;

    public Visibility HeadshotVisible => Clip.Headshot ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Only an explicit false shows the marker.
    /// </summary>
    public Visibility UnfocusedVisible => Clip.GameFocused == false ? Visibility.Visible : Visibility.Collapsed;

    public string Length => Fmt.Duration(Clip.Duration);
    public string When => Fmt.When(Clip.CreatedLocal);
    public string Size => Loc.T("size.mb", Clip.SizeMb);

    /// <summary>
    /// Multi-kill chips read brighter than single ones. Exposed as brushes so XAML can't drift;
    /// frozen, because the tiles bind straight from here.
    /// </summary>
    static readonly Brush MultiFill   = Frozen(Color.FromArgb(82, 255, 255, 255));
    static readonly Brush MultiEdge   = Frozen(Color.FromArgb(128, 255, 255, 255));
    static readonly Brush PlainFill   = Frozen(Color.FromArgb(200, 11, 11, 13));
    static readonly Brush PlainEdge   = Frozen(Color.FromArgb(31, 255, 255, 255));
    static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

    /// <summary>
    /// A chip counts as multi-kill at two kills or more. One kill or fewer uses the plain brushes.
    /// </summary>
    public Brush ChipFill   => Clip.Kills >= 2 ? MultiFill : PlainFill;
    public Brush ChipEdge   => Clip.Kills >= 2 ? MultiEdge : PlainEdge;

    // Exact text an automation client reads as the tile's accessible name.
    public string Accessible => Loc.T("clip.a11y", Kind, When, Clip.Duration, Clip.SizeMb);

    // Thumbnails are decoded on demand and kept: a library is dozens of tiny JPEGs, and
    // re-decoding on every scroll is what makes a list thousands of items long stutter.
    static readonly Dictionary<string, BitmapSource?> ThumbCache = new();

    public BitmapSource? Thumb
    {
        get
        {
            lock (ThumbCache)
            {
                // Null is cached as well, so a thumbnail that fails to load is not tried again
                // until the cache is cleared.
                if (!ThumbCache.TryGetValue(Clip.Thumb, out var cached))
                {
                    // The cache is cleared in one go once it passes 600 entries, so it never holds
                    // more than 601. After a clear, the tiles still on screen decode again.
                    if (ThumbCache.Count > 600) ThumbCache.Clear();
                    ThumbCache[Clip.Thumb] = cached = Fmt.Thumb(Clip.Thumb, 480);
                }
                return cached;
            }
        }
    }

    /// <summary>
    /// Returns the same text as Accessible, so anything that falls back to the item's string gets
    /// the tile's accessible name.
    /// </summary>
    public override string ToString() => Accessible;
}
