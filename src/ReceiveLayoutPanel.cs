/*
 * Lays out visible children as a grid, or with main presets as a left-half lead tile beside a
 * grid, lets a focused tile fill the panel, and draws pixel-snapped dividers from an extra
 * DrawingVisual. Cells gives each tile's rectangle using GridSize; measure and arrange both walk
 * it. Tiles passed to FirstPicture are queued and animated one at a time: each first covers the
 * whole panel, holds for a second, then shrinks into its cell over 360 ms inside a fading glow.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TalriRel.Windows;

public sealed class ReceiveLayoutPanel : Panel
{
    private readonly DrawingVisual dividers = new();
    /// <summary>
    /// Tiles waiting for their arrival animation, in order.
    /// </summary>
    private readonly List<UIElement> arrivals = [];
    private readonly System.Windows.Threading.DispatcherTimer hold = new()
    {
        Interval = TimeSpan.FromSeconds(1)
    };
    private readonly Stopwatch transition = new();
    private UIElement? arriving;
    /// <summary>
    /// Where the arriving tile was last arranged; dividers are clipped out of it and the glow drawn
    /// around it. Empty when no tile is arriving.
    /// </summary>
    private Rect arrivalBounds = Rect.Empty;
    /// <summary>
    /// 0 places the arriving tile over the whole panel, 1 in its cell.
    /// </summary>
    private double progress;
    private bool holdStarted;

    public ReceiveLayoutPanel()
    {
        AddVisualChild(dividers);
        // After the hold, the shrink is driven once per rendered frame by Settle.
        hold.Tick += (_, _) =>
        {
            hold.Stop();
            transition.Restart();
            CompositionTarget.Rendering += Settle;
        };
        Unloaded += (_, _) => ClearArrivals();
    }

    public void FirstPicture(UIElement tile)
    {
        // Tiles skipped here are laid out in their cell with no animation.
        if (!SystemParameters.ClientAreaAnimation || FocusedTile != null || !InternalChildren.Contains(tile))
            return;
        arrivals.Add(tile);
        StartNext();
    }

    public void RemoveArrival(UIElement tile)
    {
        arrivals.Remove(tile);
        // Removing the tile that is animating ends its arrival at once and lets the next queued
        // tile start.
        if (ReferenceEquals(arriving, tile))
        {
            EndArrival();
            StartNext();
        }
    }

    public void ClearArrivals()
    {
        arrivals.Clear();
        EndArrival();
    }

    private void StartNext()
    {
        if (arriving != null || arrivals.Count == 0)
        {
            return;
        }
        arriving = arrivals[0];
        arrivals.RemoveAt(0);
        // Z-index 2 keeps the arriving tile above the others while it covers their cells.
        SetZIndex(arriving, 2);
        holdStarted = false;
        progress = 0;
        InvalidateMeasure();
    }

    private void Settle(object? sender, EventArgs e)
    {
        // Ease-out over 360 ms: progress = 1 - remaining², e.g. 180 ms gives remaining 0.5 and
        // progress 0.75.
        double remaining = Math.Max(0, 1 - transition.Elapsed.TotalMilliseconds / 360);
        progress = 1 - remaining * remaining;
        if (remaining == 0)
        {
            EndArrival();
            StartNext();
        }
        else
        {
            InvalidateMeasure();
        }
    }

    private void EndArrival()
    {
        if (arriving == null)
        {
            return;
        }
        hold.Stop();
        transition.Reset();
        CompositionTarget.Rendering -= Settle;
        SetZIndex(arriving, 0);
        arriving = null;
        arrivalBounds = Rect.Empty;
        InvalidateMeasure();
    }

    /// <summary>
    /// Interpolates from the whole panel at progress 0 to the cell at progress 1; the origin moves
    /// toward the cell's corner from the panel's top left.
    /// </summary>
    private Rect DisplayBounds(UIElement tile, Rect cell, Size size) => !ReferenceEquals(tile, arriving)
        ? cell
        : new(cell.X * progress, cell.Y * progress,
            size.Width + (cell.Width - size.Width) * progress,
            size.Height + (cell.Height - size.Height) * progress);

    /// <summary>
    /// The divider visual is the last visual child, so it renders above all tiles.
    /// </summary>
    protected override int VisualChildrenCount => base.VisualChildrenCount + 1;
    protected override Visual GetVisualChild(int index) => index == base.VisualChildrenCount ? dividers : base.GetVisualChild(index);

    public UIElement? FocusedTile
    {
        get; set { field = value; InvalidateMeasure(); }
    }

    public string Preset
    {
        get; set { field = value; InvalidateMeasure(); }
    } = "auto";

    public UIElement? MainTile
    {
        get; set { field = value; InvalidateMeasure(); }
    }

    private IEnumerable<(UIElement Tile, Rect Cell)> Cells(Size size)
    {
        var tiles = InternalChildren.Cast<UIElement>().Where(c => c.Visibility != Visibility.Collapsed).ToList();
        int n = tiles.Count;
        if (n == 0)
        {
            yield break;
        }
        double w = size.Width, h = size.Height;
        bool lead = Preset.StartsWith("main", StringComparison.Ordinal);
        // With a main preset, MainTile moves to the front and takes the left half; if it is unset
        // or not visible, the first visible child takes it.
        if (lead && MainTile != null && tiles.Remove(MainTile))
        {
            tiles.Insert(0, MainTile);
        }
        var (columns, rows) = GridSize(size, n, lead);
        for (int i = 0; i < n; i++)
        {
            // A focused tile fills the panel while the other tiles keep their grid cells.
            if (ReferenceEquals(tiles[i], FocusedTile))
            {
                yield return (tiles[i], new Rect(0, 0, w, h));
            }
            else if (lead && i == 0)
            {
                yield return (tiles[i], new Rect(0, 0, w / 2, h));
            }
            else
            {
                // Grid slots skip the lead tile and fill rows left to right, inside the right half
                // when there is a lead.
                int slot = lead ? i - 1 : i;
                double x = lead ? w / 2 : 0, cw = (w - x) / columns, ch = h / rows;
                yield return (tiles[i], new Rect(x + (slot % columns) * cw, slot / columns * ch, cw, ch));
            }
        }
    }

    private (int Columns, int Rows) GridSize(Size size, int count, bool lead)
    {
        // Named presets fix the cell count, the lead cell included for main presets; any other
        // value, such as the default auto, gives 0, and columns then come from the square root of
        // the tile count, rounded up when landscape and down when portrait.
        int cells = Preset switch { "two" => 2, "four" => 4, "six" => 6, "nine" => 9,
            "main2" => 3, "main4" => 5, "main6" => 7, _ => 0 };
        int columns = cells == 0
            ? Math.Max(1, (int)(size.Width >= size.Height ? Math.Ceiling(Math.Sqrt(count)) : Math.Floor(Math.Sqrt(count))))
            : Preset switch { "two" or "four" or "main4" => 2, "six" or "nine" or "main6" => 3, _ => 1 };
        // Rows round up, and tiles beyond a preset's cells add rows. E.g. auto, landscape, 5
        // tiles: 3 columns, 2 rows; main4 with 3 tiles: 5 cells, 2 columns, (5 - 1 + 1) / 2 = 2
        // rows.
        int rows = (Math.Max(count, cells) - (lead ? 1 : 0) + columns - 1) / columns;
        return (columns, rows);
    }

    private void DrawDividers(Size size)
    {
        using var dc = dividers.RenderOpen();
        // Collapsed tiles take no cell in Cells, so they count for no divider either.
        int count = InternalChildren.Cast<UIElement>().Count(c => c.Visibility != Visibility.Collapsed);
        // RenderOpen has already emptied the visual, so returning here leaves no dividers.
        if (FocusedTile != null || count == 0) return;
        bool lead = Preset.StartsWith("main", StringComparison.Ordinal);
        var (columns, rows) = GridSize(size, count, lead);
        var dpi = VisualTreeHelper.GetDpi(this);
        double line = 1 / dpi.DpiScaleX, x = lead ? size.Width / 2 : 0;
        if (!arrivalBounds.IsEmpty)
        {
            dc.PushClip(new CombinedGeometry(GeometryCombineMode.Exclude,
                new RectangleGeometry(new Rect(size)), new RectangleGeometry(arrivalBounds)));
        }
        // With a lead tile the loop starts at 0 to draw the line between the lead half and the
        // grid.
        for (int c = lead ? 0 : 1; c < columns; c++)
        {
            // Snapped to whole device pixels: at scale 1.25, x = 333.33 DIP is 416.67 px, rounds
            // to 417 and maps back to 333.6 DIP.
            double px = Math.Round((x + c * (size.Width - x) / columns) * dpi.DpiScaleX) * line;
            dc.DrawRectangle(DividerBrush, null, new Rect(px, 0, line, size.Height));
        }
        for (int r = 1; r < rows; r++)
        {
            double py = Math.Round(r * size.Height / rows * dpi.DpiScaleY) / dpi.DpiScaleY;
            // Horizontal lines span only the grid, not the lead half.
            dc.DrawRectangle(DividerBrush, null, new Rect(x, py, size.Width - x, 1 / dpi.DpiScaleY));
        }
        if (!arrivalBounds.IsEmpty)
        {
            dc.Pop();
            // The glow band is at most 12 DIP and a quarter of the tile's shorter side wide; ten
            // rings of pen width thickness/10 fill it from the edge inward, fading inward and as
            // progress nears 1.
            double thickness = Math.Min(12, Math.Min(arrivalBounds.Width, arrivalBounds.Height) / 4);
            for (int ring = 0; ring < 10 && thickness > 0; ring++)
            {
                double inset = (ring + .5) * thickness / 10;
                Rect rect = arrivalBounds;
                rect.Inflate(-inset, -inset);
                double eased = 1 - ring / 10.0;
                var colour = Color.FromArgb((byte)(224 * (1 - progress) * eased * eased),
                    (byte)(ring < 2 ? 94 : 42), (byte)(ring < 2 ? 194 : 131), 255);
                dc.DrawRectangle(null, new Pen(new SolidColorBrush(colour), thickness / 10), rect);
            }
        }
    }

    protected override Size MeasureOverride(Size available)
    {
        // An infinite available dimension is taken as 0, so the panel asks for no size there.
        var size = new Size(double.IsFinite(available.Width) ? available.Width : 0,
            double.IsFinite(available.Height) ? available.Height : 0);
        foreach (var (tile, cell) in Cells(size))
        {
            tile.Measure(DisplayBounds(tile, cell, size).Size);
        }
        return size;
    }

    protected override Size ArrangeOverride(Size size)
    {
        foreach (var (tile, cell) in Cells(size))
        {
            Rect bounds = DisplayBounds(tile, cell, size);
            tile.Arrange(bounds);
            if (ReferenceEquals(tile, arriving))
            {
                arrivalBounds = bounds;
                // The one-second hold starts at the first arrange that gives the arriving tile a
                // non-empty area, not when it is queued.
                if (!holdStarted && bounds.Width > 0 && bounds.Height > 0)
                {
                    holdStarted = true;
                    hold.Start();
                }
            }
        }
        DrawDividers(size);
        return size;
    }

    private static readonly Brush DividerBrush = new SolidColorBrush(Color.FromRgb(113, 135, 156));
}
