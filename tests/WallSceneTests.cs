/*
 * Tests WallScene's layout arithmetic with two 1920×1080 displays. It covers the side-by-side
 * start, a stacked reset, moving, scaling and actual-pixel edits, and how these build the undo and
 * redo history.
 */
using System.Net;
using Xunit;

namespace TalriRel.Windows;

public class WallSceneTests
{
    /// <summary>
    /// The displays differ only by node id. Port and tick values are not read by the layout.
    /// </summary>
    private static Peer Display(string node) =>
        new(node, "00", 1, 1, IPAddress.Loopback, 1, node, 1920, 1080, null, false, false, 0);

    private static readonly Peer First = Display("aa"), Second = Display("bb");

    [Fact]
    public void ResetArrangesDisplaysAndFitsThePictureAcrossThem()
    {
        // A 3840×1080 picture exactly covers two side-by-side screens, so both share one content
        // rect.
        var wall = new WallScene([First, Second], 3840, 1080);
        Assert.Equal(new WallTile(new(0, 0, 3840, 1080), new(0, 0, 1920, 1080)), wall.Assignments()["aa"]);
        Assert.Equal(new WallTile(new(0, 0, 3840, 1080), new(1920, 0, 1920, 1080)), wall.Assignments()["bb"]);
        // For the stacked layout, the scale is 1920/3840 = 0.5, giving 1920×540, with Y =
        // (2160−540)/2 = 810.
        wall.Reset(true);
        // Stacked 1920×2160: the wide picture fits the width and is centred down the wall.
        Assert.Equal(new WallTile(new(0, 810, 1920, 540), new(0, 1080, 1920, 1080)), wall.Assignments()["bb"]);
        // Reset is itself an undoable step, so Undo brings back the side-by-side screens.
        wall.Undo();
        Assert.Equal(new WallRect(1920, 0, 1920, 1080), wall.Assignments()["bb"].Screen);
    }

    [Fact]
    public void EditsUndoAndRedo()
    {
        var wall = new WallScene([First, Second], 1920, 1080);
        var start = wall.Assignments();
        // The picture is centred across a 3840-wide wall: (3840−1920)/2 = 960.
        Assert.Equal(new WallRect(960, 0, 1920, 1080), start["aa"].Content);
        Assert.False(wall.CanUndo);

        // With no display selected the picture moves; with one selected only that display does.
        wall.Move(10, 0);
        Assert.Equal(970, wall.Assignments()["aa"].Content.X);
        wall.Selected = Second;
        wall.Move(0, 6);
        wall.Move(0, 6);
        Assert.Equal(new WallRect(1920, 12, 1920, 1080), wall.Assignments()["bb"].Screen);
        Assert.Equal(start["aa"].Screen, wall.Assignments()["aa"].Screen);
        // Scaling keeps the picture's centre.
        wall.Scale(.5);
        // The centre was (970+960, 540) = (1930, 540). Halving the size to 960×540 gives X =
        // 1930−480 = 1450 and Y = 540−270 = 270.
        Assert.Equal(new WallRect(1450, 270, 960, 540), wall.Assignments()["aa"].Content);
        wall.ActualPixels();
        // Back to 1920×1080 around the same centre: 1930−960 = 970, and Y = 0.
        Assert.Equal(new WallRect(970, 0, 1920, 1080), wall.Assignments()["aa"].Content);

        // These two undos remove actual pixels, then the scale.
        wall.Undo();
        wall.Undo();
        // Repeated moves of one display are one step.
        wall.Undo();
        Assert.Equal(start["bb"].Screen, wall.Assignments()["bb"].Screen);
        wall.Undo();
        Assert.Equal(start, wall.Assignments());
        Assert.False(wall.CanUndo);
        // Redo reapplies the picture's first move.
        wall.Redo();
        Assert.Equal(970, wall.Assignments()["aa"].Content.X);
        Assert.True(wall.CanRedo);
        wall.Scale(2);
        // Any new edit discards what could be redone.
        Assert.False(wall.CanRedo);
    }
}
