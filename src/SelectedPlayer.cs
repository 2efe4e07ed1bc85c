using System.Windows;
using System.Windows.Controls;

namespace TalriRel.Windows;

/// <summary>
/// The paused, hidden system player that opens an announced video before its cast arrives, so
/// the cast can start from it.
/// </summary>
sealed class SelectedPlayer(TalriRelNode.ReceivedOpening opening, MediaElement player)
{
    public TalriRelNode.ReceivedOpening Opening { get; } = opening;
    public MediaElement Player { get; } = player;
    public bool Ready { get; private set; }
    public bool Failed { get; private set; }

    public void Opened(object sender, RoutedEventArgs e) => Ready = true;

    public void Unavailable(object? sender, ExceptionRoutedEventArgs e) => Failed = true;

    /// <summary>Unhooks the handlers, so a player handed over to a tile no longer reports here.</summary>
    public void Detach()
    {
        Player.MediaOpened -= Opened;
        Player.MediaFailed -= Unavailable;
    }
}
