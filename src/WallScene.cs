namespace TalriRel.Windows;

/// <summary>
/// The wall editor's document: where each selected display lies and where the picture lies, in
/// the displays' own pixels. It holds no WPF types, so its rules test anywhere.
/// </summary>
sealed class WallScene
{
    private readonly int sourceWidth, sourceHeight;
    private WallRect[] screens;
    private WallRect content;
    private readonly Stack<(WallRect[] Screens, WallRect Content)> undo = new(), redo = new();
    // The target of the last edit when it was a move; further moves of the same target join that
    // undo step, so a held or dragged arrow undoes at once rather than one step per tick.
    private object? moving;
    private object? selected;

    public WallScene(Peer[] displays, int sourceWidth, int sourceHeight)
    {
        Displays = displays;
        (this.sourceWidth, this.sourceHeight) = (sourceWidth, sourceHeight);
        screens = new WallRect[displays.Length];
        Arrange(false);
    }

    public Peer[] Displays { get; }
    public bool CanUndo => undo.Count > 0;
    public bool CanRedo => redo.Count > 0;

    /// <summary>The selected display (one of Displays), or null when the picture is the target.</summary>
    public object? Selected
    {
        get => selected;
        // A new selection starts a new undo step.
        set { selected = value; moving = null; }
    }

    /// <summary>Where each display lies; the canvas reads it to draw and hit-test.</summary>
    public IReadOnlyList<WallRect> Screens => screens;
    public WallRect Content => content;

    public IReadOnlyDictionary<string, WallTile> Assignments() =>
        Displays.Select((display, i) => (display.Node, Tile: new WallTile(content, screens[i])))
            .ToDictionary(a => a.Node, a => a.Tile);

    /// <summary>Moves the selected display, or the picture when no display is selected.</summary>
    public void Move(double dx, double dy)
    {
        if (dx == 0 && dy == 0) return;
        object target = selected ?? this;
        if (!ReferenceEquals(moving, target)) Record();
        moving = target;
        int i = Array.IndexOf(Displays, selected);
        if (i >= 0) screens[i] = screens[i] with { X = screens[i].X + dx, Y = screens[i].Y + dy };
        else content = content with { X = content.X + dx, Y = content.Y + dy };
    }

    /// <summary>Resizes the picture about its centre.</summary>
    public void Scale(double factor)
    {
        Record();
        Resize(content.W * factor, content.H * factor);
    }

    /// <summary>Shows the picture at its source size, one source pixel to one display pixel.</summary>
    public void ActualPixels()
    {
        Record();
        Resize(sourceWidth, sourceHeight);
    }

    public void Reset(bool vertical)
    {
        Record();
        Arrange(vertical);
    }

    public void Undo() => Step(undo, redo);
    public void Redo() => Step(redo, undo);

    private void Record()
    {
        undo.Push(((WallRect[])screens.Clone(), content));
        redo.Clear();
        moving = null;
    }

    private void Step(Stack<(WallRect[] Screens, WallRect Content)> from, Stack<(WallRect[] Screens, WallRect Content)> to)
    {
        if (from.Count == 0) return;
        to.Push((screens, content));
        (screens, content) = from.Pop();
        moving = null;
    }

    private void Resize(double width, double height) =>
        content = new WallRect(content.X + (content.W - width) / 2, content.Y + (content.H - height) / 2, width, height);

    // Displays side by side (or stacked), centred across the row, and the whole picture fitted
    // into their bounds and centred there.
    private void Arrange(bool vertical)
    {
        double across = Displays.Max(d => (double)(vertical ? d.Width : d.Height)), along = 0;
        var placed = new WallRect[Displays.Length];
        for (int i = 0; i < Displays.Length; i++)
        {
            var (w, h) = ((double)Displays[i].Width, (double)Displays[i].Height);
            placed[i] = vertical ? new WallRect((across - w) / 2, along, w, h) : new WallRect(along, (across - h) / 2, w, h);
            along += vertical ? h : w;
        }
        screens = placed;
        var (width, height) = vertical ? (across, along) : (along, across);
        double scale = Math.Min(width / sourceWidth, height / sourceHeight);
        content = new WallRect((width - sourceWidth * scale) / 2, (height - sourceHeight * scale) / 2, sourceWidth * scale, sourceHeight * scale);
    }
}
