namespace TalriRel.Windows;

/// <summary>
/// One display's part of a wall, in the wall's own coordinate space: where the whole picture lies
/// (Content), where this display lies (Screen), and how the display is turned.
/// </summary>
sealed record WallTile(WallRect Content, WallRect Screen, int Rotation = 0);

readonly record struct WallRect(double X, double Y, double W, double H);
