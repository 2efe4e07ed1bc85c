/*
 * Wires the window's title bar, back navigation, manual address entry and hidden diagnostics tap,
 * and builds one tile for each incoming cast. Buttons recomputes which controls are enabled from
 * the shared flags ready, sending, stopping and OutgoingBlockedByTile. ShowIncoming registers a
 * tile and then picks a rendering path: a web view, a mirror stream, a file player, an image, or a
 * live decoder. A video preview that PrepareSelectedVideo loads while an opening is pending is
 * kept in selectedFrames or selectedPlayer. StartFilePlayer later hands that preview over to the
 * tile, and RetireSelectedVideo disposes it otherwise. Player callbacks are dispatched with a
 * generation, and each one rechecks that the tile still owns that player and has not been
 * cancelled.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace TalriRel.Windows;

public partial class MainWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
{
	/// <summary>
	/// Runs after state changes; it does nothing until the window is initialized.
	/// </summary>
	private void Buttons()
	{
		if (!IsInitialized)
		{
			return;
		}
		DisplayRow[] selected = rows.Where(r => selectedIds.Contains(r.Peer.Node)).ToArray();
		// A live source counts as ready once the prepared capture task has succeeded or the node
		// already shares a capture. Any other kind only needs a chosen file.
		bool sourceReady = kind == "live" ? ((preparedCapture?.IsCompletedSuccessfully ?? false) || node?.SharedCapture != null) : (@file != null);
		bool canSend;
		// Sending needs at least one selected row, and every selected row must be able to receive.
		if ((ready && !sending && !stopping && !OutgoingBlockedByTile) && sourceReady && selected.Length != 0 && selected.All(r => r.CanReceive))
		{
			if (kind != "live")
			{
				// A file also needs known positive dimensions, so details with Width 0 keep
				// sending disabled.
				canSend = details is { Width: > 0, Height: > 0 };
			}
			else
			{
				canSend = true;
			}
		}
		else
		{
			canSend = false;
		}
		// The share buttons stay disabled while an outgoing cast is blocked by a tile, but Pull
		// and QuickDevices only need ready and not stopping.
		ScreenButton.IsEnabled = MultipleButton.IsEnabled = MediaButton.IsEnabled = (ready && !stopping && !OutgoingBlockedByTile);
		PullButton.IsEnabled = (ready && !stopping);
		QuickDevices.IsEnabled = (ready && !stopping);
		// DockPlay stays enabled during sending even when ready is false.
		DockPlay.IsEnabled = (!stopping && (sending || ready));
		UpdateDockFace();
		PlaceDockPreview();
		// WallPlayButton requires the full send check plus an existing wall.
		WallPlayButton.IsEnabled = (canSend && wall != null);
	}

	private void ShowAddress(object sender, RoutedEventArgs e)
	{
		// The menu is anchored below AddressButton and offers manual entry and a device refresh.
		ContextMenu contextMenu = ChoiceMenu(null, above: false);
		MenuItem addByIp = new MenuItem { Header = L("按 IP 添加", "Add by IP") };
		addByIp.Click += delegate
		{
			AddressEntry.Visibility = Visibility.Visible;
			AddressText.Focus();
		};
		contextMenu.Items.Add(addByIp);
		MenuItem refresh = new MenuItem { Header = T("finding_devices") };
		// The refresh is awaited, and nothing happens when there is no node.
		refresh.Click += async delegate
		{
			if (node != null)
			{
				await node.Refresh();
			}
		};
		contextMenu.Items.Add(refresh);
		contextMenu.PlacementTarget = AddressButton;
		contextMenu.IsOpen = true;
	}

	private async void ConnectAddress(object sender, RoutedEventArgs e)
	{
		await AddAddress();
	}

	private async void AddressKeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key == Key.Return)
		{
			// The key is marked handled before the await, so Return does not travel further while
			// the connection is pending.
			e.Handled = true;
			await AddAddress();
		}
	}

	private async Task AddAddress()
	{
		string address = AddressText.Text.Trim();
		// A disabled ConnectButton means an earlier attempt is still awaiting, so this guard also
		// blocks overlapping attempts.
		if (!(ready && ConnectButton.IsEnabled) || node == null)
		{
			return;
		}
		// Text that does not parse shows the same notice as a connection that fails.
		if (!LanAddress.TryParse(address, out var host))
		{
			Notice("not_connected");
			return;
		}
		// The button is re-enabled in finally, so it recovers even if AddDisplay throws.
		ConnectButton.IsEnabled = false;
		try
		{
			if (await node.AddDisplay(host))
			{
				AddressEntry.Visibility = Visibility.Collapsed;
				RefreshUi();
			}
			else
			{
				Notice("not_connected");
			}
		}
		finally
		{
			ConnectButton.IsEnabled = true;
		}
	}

	private void Back(object sender, RoutedEventArgs e)
	{
		BackPage();
	}

	/// <summary>
	/// The checks run in order of priority: an open live panel, then a pending web request, then
	/// nothing on the number page or while stopping, then one step per page.
	/// </summary>
	private void BackPage()
	{
		if (LiveToolsHost.IsVisible)
		{
			CloseLivePanel();
			return;
		}
		if (WebCastHost.IsVisible)
		{
			DeclineWebRequest();
			return;
		}
		if (NumberPage.Visibility == Visibility.Visible || stopping)
		{
			return;
		}
		if (page == "PLAYING")
		{
			// On the playing page, Back stops when a reply is pending and otherwise minimizes.
			if (replyPending)
			{
				Stop(this, new RoutedEventArgs());
			}
			else
			{
				MinimizeWindow(this, new RoutedEventArgs());
			}
			return;
		}
		if (page == "WALL")
		{
			// The field is cleared before CloseNumbers is called; it may pass null when no
			// numbering exists.
			TalriRelNode.Numbering numbering = this.numbering;
			this.numbering = null;
			node?.CloseNumbers(numbering);
			ShowPage("DEVICES");
			return;
		}
		if (page == "DEVICES")
		{
			// Leaving the device page drops the selection, so the quick page starts with nothing
			// selected.
			selectedIds.Clear();
			ShowPage("QUICK");
			RefreshUi();
			return;
		}
		if (page == "QUICK")
		{
			// The quick page only resets its mode and does not change page; the receiving check
			// below cannot match it.
			ResetQuickMode();
		}
		if (page == "RECEIVING")
		{
			// While receiving, a focused tile first returns to all views, and otherwise the window
			// shrinks to the small view.
			if (focusedTile != null)
			{
				ShowAllViews(this, new RoutedEventArgs());
			}
			else
			{
				SmallView(this, new RoutedEventArgs());
			}
		}
	}

	private void WindowKeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key == Key.Escape)
		{
			BackPage();
			e.Handled = true;
		}
	}

	private void BrandPressed(object sender, MouseButtonEventArgs e)
	{
		brandPressed = true;
		// brandLongPress is reset on each press and checked on release, so a long press is not
		// counted as a tap.
		brandLongPress = false;
		brandHold.Start();
	}

	private void BrandPointerLeft(object sender, MouseEventArgs e)
	{
		// Leaving the brand cancels the press, so a release elsewhere does not count as a tap.
		brandHold.Stop();
		brandPressed = false;
	}

	private void BrandTapped(object sender, MouseButtonEventArgs e)
	{
		brandHold.Stop();
		if (!brandPressed)
		{
			return;
		}
		brandPressed = false;
		if (brandLongPress)
		{
			return;
		}
		// When the label shows something other than the version, the first tap restores it and
		// starts a fresh count.
		if (VersionLabel.Text != TalriRelText.Version)
		{
			VersionLabel.Text = TalriRelText.Version;
			brandTaps = 0;
			return;
		}
		long tickCount = Environment.TickCount64;
		// Taps more than 1700 ms apart restart the count. Taps at 0, 1000, 2000, 3000 and 4000 ms
		// open the diagnostics on the fifth; a tap at 6000 ms after 4000 ms counts as the first
		// again.
		if (tickCount - lastBrandTap > 1700)
		{
			brandTaps = 0;
		}
		lastBrandTap = tickCount;
		if (++brandTaps != 5)
		{
			return;
		}
		brandTaps = 0;
		// Counts sender displays whose state is "Playing"; it is 0 without a node.
		int playing = (node == null) ? 0 : node.SenderDisplays.Count(s => s.State == "Playing");
		string[] lines = new string[4]
		{
			TalriRelText.FullVersion,
			$"{T("diagnostics_resolution")}  {screenWidth} × {screenHeight}",
			T("diagnostics_playing_devices", playing),
			T("diagnostics_unknown")
		};
		MessageBox.Show(this, string.Join(Environment.NewLine, lines), T("advanced_diagnostics"));
	}

	private static void AssignTitleButtonName(Button button, string name)
	{
		// The tooltip and the automation name always carry the same text.
		button.ToolTip = name;
		AutomationProperties.SetName(button, name);
	}

	private void UpdateTitleControls()
	{
		UpdateWindowInsets();
		bool maximized = WindowState == WindowState.Maximized;
		TitleResizeGlyph.Data = maximized ? RestoreGlyph : MaximizeGlyph;
		nint handle = new WindowInteropHelper(this).Handle;
		// Before the window handle exists the handle is 0, so no menu is read and every label uses
		// its fallback.
		nint systemMenu = ((handle != 0) ? GetSystemMenu(handle, reset: false) : 0);
		// Each title button takes the text of the matching system menu command, so labels follow
		// the system language; the localized string is only the fallback.
		AssignTitleButtonName(TitleMinimize, CaptionLabel(systemMenu, 61472u, L("最小化", "Minimize")));
		AssignTitleButtonName(TitleResize, maximized ? CaptionLabel(systemMenu, 61728u, L("还原", "Restore")) : CaptionLabel(systemMenu, 61488u, L("最大化", "Maximize")));
		AssignTitleButtonName(TitleClose, CaptionLabel(systemMenu, 61536u, L("关闭", "Close")));
		// Maximizing leaves small-window mode: Topmost is dropped, the normal minimum size
		// returns, and tile focus is reapplied.
		if (maximized && smallWindow)
		{
			smallWindow = false;
			Topmost = false;
			MinWidth = normalMinimum.Width;
			MinHeight = normalMinimum.Height;
			SetTileFocus(focusedTile);
		}
	}

	private void UpdateWindowInsets()
	{
		nint handle = new WindowInteropHelper(this).Handle;
		// Insets apply only to a maximized window that has a handle; otherwise the margin is zero.
		Thickness thickness = ((WindowState != WindowState.Maximized || handle == 0) ? default(Thickness) : DesktopWindowSize.MaximizedInsets(handle, VisualTreeHelper.GetDpi(this)));
		// The margin is assigned only when it changes, which avoids needless layout passes.
		if (WindowContent.Margin != thickness)
		{
			WindowContent.Margin = thickness;
		}
	}

	/// <summary>
	/// Reads a menu item's text into a 128-character buffer and removes the accelerator text after
	/// a tab, a trailing "(&amp;X)" mnemonic and any remaining '&amp;'. For example
	/// "&amp;Close\tAlt+F4" becomes "Close". The fallback is returned for a null menu, a failed
	/// read or an empty result.
	/// </summary>
	private static string CaptionLabel(nint menu, uint command, string fallback)
	{
		if (menu == 0)
		{
			return fallback;
		}
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder(128);
		if (GetMenuString(menu, command, stringBuilder, stringBuilder.Capacity, 0u) <= 0)
		{
			return fallback;
		}
		string text = stringBuilder.ToString().Split('\t')[0];
		int accelerator = text.LastIndexOf("(&", StringComparison.Ordinal);
		// Requiring a closing ')' means "(&" is only cut when it forms a trailing suffix.
		if (accelerator >= 0 && text.EndsWith(')'))
		{
			text = text[..accelerator];
		}
		text = text.Replace("&", "").Trim();
		return (text.Length == 0) ? fallback : text;
	}

	private void MinimizeWindow(object sender, RoutedEventArgs e)
	{
		// With tiles open, the first minimize switches to the small view; a second one minimizes
		// the window.
		if (tiles.Count > 0 && !smallWindow)
		{
			SmallView(sender, e);
		}
		else
		{
			WindowState = WindowState.Minimized;
		}
	}

	private void ToggleWindowSize(object sender, RoutedEventArgs e)
	{
		if (WindowState == WindowState.Maximized)
		{
			SystemCommands.RestoreWindow(this);
		}
		else
		{
			SystemCommands.MaximizeWindow(this);
		}
	}

	private void CloseWindow(object sender, RoutedEventArgs e)
	{
		SystemCommands.CloseWindow(this);
	}

	private static MediaElement CreateFilePlayer()
	{
		// Manual load and unload behavior leaves Play, Pause and Close to the calling code.
		// ScrubbingEnabled lets a paused seek show a frame, and players start muted.
		return new MediaElement
		{
			LoadedBehavior = MediaState.Manual,
			UnloadedBehavior = MediaState.Manual,
			Stretch = Stretch.Uniform,
			ScrubbingEnabled = true,
			IsMuted = true
		};
	}

	private void PrepareSelectedVideo(TalriRelNode.ReceivedOpening opening)
	{
		// Preloads only an opening the node reports as pending, and only one that neither preview
		// slot already holds.
		if (node?.IsPendingOpening(opening) == true && (selectedPlayer?.Opening != opening && selectedFrames?.Opening != opening))
		{
			// Only one preview is kept at a time, so any preview for an earlier opening is
			// released first.
			SelectedPlayer previous = selectedPlayer;
			if (previous != null)
			{
				RetireSelectedVideo(previous.Opening);
			}
			if (selectedFrames is (TalriRelNode.ReceivedOpening previousOpening, FileFramePlayer _))
			{
				RetireSelectedVideo(previousOpening);
			}
			// A frame player is tried first; its stream factory wraps the opening's media with the
			// cancellation token it is given.
			FileFramePlayer fileFramePlayer = FileFramePlayer.TryOpen(opening.PlayerUri, (CancellationToken token) => new CachedFileStream(opening.OpenMedia(), token, opening.AllowReadAhead));
			if (fileFramePlayer != null)
			{
				selectedFrames = (opening, fileFramePlayer);
				fileFramePlayer.Prepared += delegate
				{
					// The Prepared callback is dispatched with the opening's generation and
					// rechecks that the opening is still pending before preparing the display and
					// taking the last bottom-edge brush as the background.
					Dispatch(opening.Generation, delegate
					{
						if (node?.IsPendingOpening(opening) == true)
						{
							fileFramePlayer.PrepareDisplay();
							Brush lastBottomEdgeBrush = fileFramePlayer.LastBottomEdgeBrush;
							if (lastBottomEdgeBrush != null)
							{
								SelectedVideoHost.Background = lastBottomEdgeBrush;
							}
						}
					});
				};
				SelectedVideoHost.Child = fileFramePlayer;
			}
			else
			{
				MediaElement mediaElement = CreateFilePlayer();
				SelectedPlayer player = selectedPlayer = new SelectedPlayer(opening, mediaElement);
				mediaElement.MediaOpened += player.Opened;
				mediaElement.MediaFailed += player.Unavailable;
				SelectedVideoHost.Child = mediaElement;
				// Source is set after the handlers are attached so open and fail events are not
				// missed, and Pause loads the media without playing it.
				mediaElement.Source = opening.PlayerUri;
				mediaElement.Pause();
			}
		}
	}

	private void RetireSelectedVideo(TalriRelNode.ReceivedOpening opening)
	{
		// Each preview slot is checked on its own and released only when it belongs to the given
		// opening.
		if (selectedFrames is (TalriRelNode.ReceivedOpening framesOpening, FileFramePlayer frames) && framesOpening == opening)
		{
			selectedFrames = null;
			frames.Dispose();
			SelectedVideoHost.Child = null;
		}
		SelectedPlayer player = selectedPlayer;
		if (player != null && player.Opening == opening)
		{
			selectedPlayer = null;
			player.Detach();
			player.Player.Close();
			SelectedVideoHost.Child = null;
		}
	}

	/// <summary>
	/// Hands the MediaElement preview over to the caller and clears the slot. A failed preview is
	/// retired instead and null is returned.
	/// </summary>
	private SelectedPlayer TakeSelectedPlayer(Incoming cast)
	{
		SelectedPlayer player = selectedPlayer;
		if (player == null || player.Opening != cast.SelectedOpening)
		{
			return null;
		}
		if (player.Failed)
		{
			RetireSelectedVideo(player.Opening);
			return null;
		}
		selectedPlayer = null;
		player.Detach();
		// Removing the element from the preview host lets the tile host it, since a WPF element
		// can have only one parent.
		SelectedVideoHost.Child = null;
		return player;
	}

	private void ShowIncoming(Incoming cast)
	{
		// Duplicate casts and casts the node no longer treats as current are ignored.
		if (tiles.ContainsKey(cast) || node?.IsCurrent(cast) != true)
		{
			return;
		}
		Border canvas = new Border
		{
			Background = Brushes.Black
		};
		canvas.ClipToBounds = true;
		ReceivedTile tile = new ReceivedTile(cast, canvas);
		tile.NativeFirstPicture = delegate
		{
			FirstPicture(tile);
		};
		if (cast.Kind == "video" && !cast.Play)
		{
			// A video that is not playing starts invisible.
			tile.Media.Opacity = 0.0;
		}
		if (cast.Kind == "live")
		{
			// A live tile clears its observation whenever its canvas becomes hidden.
			canvas.IsVisibleChanged += delegate
			{
				if (!canvas.IsVisible)
				{
					ClearLiveObservation(cast);
				}
			};
		}
		AttachReceiverControls(tile);
		// The tile is registered before its media path starts; ReceiveImage and
		// ShowPrivateLiveOpening later check this entry to detect a removed tile.
		tiles.Add(cast, tile);
		MediaTiles.Children.Add(canvas);
		EnterReceiver(cast);
		tile.Media.SizeChanged += delegate
		{
			Place(tile);
			tile.FileFrames?.PrepareDisplay();
		};
		// The current web cast moves its web view into the tile, sends the tile's mute state and
		// needs no other path.
		if (cast.Protocol == "WebCast" && cast == webIncoming)
		{
			MoveWeb(null, tile.Media);
			WebCommand("webCastSetMuted", webSession, tile.Muted);
			return;
		}
		DesktopMirrorStream mirrorStream = cast.MirrorStream;
		if (mirrorStream != null)
		{
			mirrorStream.Mute(tile.Muted);
			Image picture = new Image
			{
				Stretch = Stretch.Uniform
			};
			if (mirrorStream.AudioOnly)
			{
				SetPicture(tile, new TextBlock
				{
					Text = (cast.Protocol + "  ♪"),
					Foreground = Brushes.White,
					HorizontalAlignment = HorizontalAlignment.Center,
					VerticalAlignment = VerticalAlignment.Center
				});
			}
			else
			{
				SetPicture(tile, picture);
			}
			mirrorStream.Viewer = delegate(int width, int height, byte[] pixels)
			{
				// The lock lets frames from the stream coalesce: while one render is queued, newer
				// frames are dropped rather than piled up. The pending flag is cleared in finally
				// even if the render throws.
				lock (tile)
				{
					if (tile.LiveUpdatePending || tile.Work.IsCancellationRequested)
					{
						return;
					}
					tile.LiveUpdatePending = true;
				}
				Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(delegate
				{
					try
					{
						if (tile.Work.IsCancellationRequested)
						{
							return;
						}
						if (tile.Picture != picture)
						{
							SetPicture(tile, picture);
						}
						// The bitmap is recreated only when the frame size changes. The stride is
						// width × 4 bytes for Bgra32, so a 1280-pixel row is 5120 bytes.
						if (!(picture.Source is WriteableBitmap shown) || shown.PixelWidth != width || shown.PixelHeight != height)
						{
							picture.Source = new WriteableBitmap(width, height, 96.0, 96.0, PixelFormats.Bgra32, null);
						}
						((WriteableBitmap)picture.Source).WritePixels(new Int32Rect(0, 0, width, height), pixels, width * 4, 0);
						FirstPicture(tile);
						cast.Prepared = (cast.Moving = true);
						Interlocked.Increment(ref cast.LiveFrames);
					}
					finally
					{
						lock (tile)
						{
							tile.LiveUpdatePending = false;
						}
					}
				}));
			};
			// Replaying runs after Viewer is set, so a frame that arrived before the tile existed
			// is still shown.
			mirrorStream.ReplayParkedFrame();
		}
		else if (cast.Kind == "video")
		{
			StartFilePlayer(tile);
		}
		else if (cast.Kind == "image")
		{
			tile.LiveTask = ReceiveImage(tile);
		}
		else
		{
			tile.DecoderAudio = new ReceiverAudio();
			// Live and remaining kinds decode into a fixed 960×540 bitmap. A private opening
			// picture may be shown into it while the live stream starts; that task is not awaited.
			WriteableBitmap bitmap = new WriteableBitmap(960, 540, 96.0, 96.0, PixelFormats.Bgra32, null);
			SetPicture(tile, new Image
			{
				Source = bitmap,
				Stretch = Stretch.Uniform
			});
			if (cast.PrivateOpening != null || cast.NextPrivateOpening != null)
			{
				ShowPrivateLiveOpening(tile, bitmap);
			}
			tile.LiveTask = ReceiveLive(tile, bitmap);
		}
	}

	private void StartFilePlayer(ReceivedTile tile)
	{
		Incoming cast = tile.Cast;
		// Sources are tried in order: the MediaElement preview, the frame-player preview for the
		// same opening (disposed if it failed), a new frame player, and finally the system player.
		SelectedPlayer selected = TakeSelectedPlayer(cast);
		FileFramePlayer frames = null;
		if (selectedFrames is (TalriRelNode.ReceivedOpening previewOpening, FileFramePlayer preview) && previewOpening == cast.SelectedOpening)
		{
			selectedFrames = null;
			SelectedVideoHost.Child = null;
			if (preview.Failed)
			{
				preview.Dispose();
			}
			else
			{
				frames = preview;
			}
		}
		// A new frame player is opened only for a group file without a protocol. Without a file
		// cache, no stream factory is passed.
		if (frames == null && selected == null && cast.GroupFile && cast.Protocol == null)
		{
			Uri uri = TalriRelNode.RenderingUri(cast);
			IncomingVideoCache cache = cast.FileCache;
			frames = FileFramePlayer.TryOpen(uri, (cache != null) ? new Func<CancellationToken, CachedFileStream>((CancellationToken token) => new CachedFileStream(cache, token)) : null);
		}
		if (frames == null)
		{
			StartSystemFilePlayer(tile, selected);
			return;
		}
		tile.FileFrames = frames;
		// While the frame player is in use, sample refreshes wait for a file picture;
		// RestoreSystemFilePlayer clears this.
		Volatile.Write(ref cast.RefreshFileSample, cast.WaitForFilePicture);
		void OnPrepared()
		{
			FileFramePlayer f = frames;
			Dispatch(cast.MediaFile?.Generation, delegate
			{
				if (tile.FileFrames == f && !tile.Work.IsCancellationRequested)
				{
					f.PrepareDisplay();
					// Duration is passed in nanoseconds, so 2500 ms becomes 2,500,000,000. The
					// flag is true when the player has a source or the cast is not video.
					cast.MediaFile.MediaInformation(f.DurationMs * 1_000_000, f.Source != null || !cast.Video);
				}
			});
		}
		// A frame player that becomes unavailable falls back to the system player on the UI
		// thread.
		frames.Unavailable += delegate
		{
			Dispatch(cast.MediaFile.Generation, delegate
			{
				RestoreSystemFilePlayer(tile, frames);
			});
		};
		frames.Prepared += OnPrepared;
		frames.FirstPictureAfterSeek += delegate
		{
			Dispatch(cast.MediaFile.Generation, delegate
			{
				FirstPicture(tile);
			});
		};
		frames.Presented += delegate(long position, long at, bool newLap)
		{
			// This callback is not dispatched; it checks ownership itself and forwards the frame
			// timing with the tile's applied seek and playback revision.
			if (frames == tile.FileFrames && !tile.Work.IsCancellationRequested)
			{
				cast.PresentFileFrame(position, at, tile.AppliedSeek, tile.AppliedPlaybackRevision, newLap);
			}
		};
		frames.Ended += delegate
		{
			Dispatch(cast.MediaFile.Generation, delegate
			{
				if (tile.FileFrames == frames && !tile.Work.IsCancellationRequested)
				{
					cast.FileEnded();
				}
			});
		};
		SetPicture(tile, frames);
		// A preview that was already prepared has fired Prepared before these handlers existed, so
		// OnPrepared runs directly.
		if (frames.Ready)
		{
			OnPrepared();
		}
	}

	private void RestoreSystemFilePlayer(ReceivedTile tile, FileFramePlayer frames)
	{
		// Stale or cancelled calls are ignored, so only the frame player the tile still owns
		// triggers a fallback.
		if (tile.FileFrames != frames || tile.Work.IsCancellationRequested)
		{
			return;
		}
		tile.FileFrames = null;
		// The sample hook is cleared and waiters are notified before the frame player is disposed.
		Volatile.Write(ref tile.Cast.RefreshFileSample, null);
		tile.Cast.NotifyFilePicture();
		frames.Dispose();
		Incoming cast = tile.Cast;
		lock (cast)
		{
			// If the file was playing past position 0, it is sought to that same position so the
			// system player resumes there. Prepared, moving and sample state are then reset under
			// the cast lock.
			if (cast.Moving && cast.Play && cast.Duration > 0 && cast.Position > 0)
			{
				long now = TalriRelNode.MonotonicNs();
				long position = cast.Position;
				cast.SeekFile(position, announcedReplay: false, now, position, joining: false);
			}
			cast.Prepared = false;
			cast.SetFileMoving(moving: false);
			cast.SampledAt = 0L;
		}
		StartSystemFilePlayer(tile, null);
	}

	private void StartSystemFilePlayer(ReceivedTile tile, SelectedPlayer selected)
	{
		Incoming cast = tile.Cast;
		// The handed-over preview element is reused when one exists; volume and mute come from the
		// stream and the tile.
		MediaElement mediaElement = selected?.Player ?? CreateFilePlayer();
		mediaElement.Volume = cast.StreamVolume;
		mediaElement.IsMuted = tile.Muted || cast.StreamMuted;
		tile.Video = mediaElement;
		// A sample refresh mutes the player on the UI thread unless it was already muted, and
		// returns that dispatch's result.
		Volatile.Write(ref cast.RefreshFileSample, delegate(CancellationToken token)
		{
			bool muted = mediaElement.IsMuted;
			return Dispatch(cast.MediaFile.Generation, delegate
			{
				if (!muted)
				{
					mediaElement.IsMuted = true;
				}
			}, token);
		});
		void Opened()
		{
			if (tile.Video == mediaElement)
			{
				FirstPicture(tile);
				// Duration is converted with EpochNs from TimeSpan ticks and is 0 when the media
				// reports no time span. Mute is reapplied after opening.
				cast.MediaFile.MediaInformation(mediaElement.NaturalDuration.HasTimeSpan ? TalriRelNode.EpochNs(mediaElement.NaturalDuration.TimeSpan.Ticks) : 0, cast.Video);
				if (tile.Muted || cast.StreamMuted)
				{
					mediaElement.IsMuted = true;
				}
			}
		}
		mediaElement.MediaOpened += delegate
		{
			Dispatch(cast.MediaFile.Generation, Opened);
		};
		mediaElement.MediaEnded += delegate
		{
			Dispatch(cast.MediaFile.Generation, delegate
			{
				if (tile.Video == mediaElement)
				{
					cast.FileEnded();
				}
			});
		};
		mediaElement.MediaFailed += delegate
		{
			Dispatch(cast.MediaFile.Generation, delegate
			{
				// Events from an element the tile no longer owns are ignored. Without LiveCodec, a
				// failure is reported as a playback failure.
				if (tile.Video == mediaElement && LiveCodec.Available)
				{
					// What the system player cannot open is decoded through FFmpeg instead.
					tile.Video = null;
					mediaElement.Close();
					WriteableBitmap bitmap = new WriteableBitmap(960, 540, 96.0, 96.0, PixelFormats.Bgra32, null);
					SetPicture(tile, new Image { Source = bitmap, Stretch = Stretch.Uniform });
					tile.LiveTask = ReceiveCompatibleVideo(tile, bitmap);
				}
				else if (tile.Video == mediaElement)
				{
					PlaybackFailed(tile);
				}
			});
		};
		// A handed-over preview already has its source, so only a new element gets one.
		if (selected == null)
		{
			mediaElement.Source = TalriRelNode.RenderingUri(cast);
		}
		SetPicture(tile, mediaElement);
		// A preview that already opened will not raise MediaOpened again, so Opened runs directly.
		if (selected?.Ready ?? false)
		{
			Opened();
		}
	}

	private async Task ReceiveImage(ReceivedTile tile)
	{
		CancellationToken token = tile.Work.Token;
		try
		{
			// A preparation already in progress is reused, and a new one starts only if there is
			// none. WaitAsync lets cancellation abandon the wait.
			BitmapSource bitmap = await (tile.Cast.ImagePreparation ?? node.PrepareImage(tile.Cast, token)).WaitAsync(token);
			if (!tiles.ContainsKey(tile.Cast) || token.IsCancellationRequested)
			{
				return;
			}
			SetPicture(tile, new Image
			{
				Source = bitmap,
				Stretch = Stretch.Uniform
			});
			FirstPicture(tile);
			tile.Cast.Moving = (tile.Cast.Prepared = true);
			StatusText.Text = L("正在接收图片", "Receiving image");
		}
		catch (Exception ex) when (ex is HttpRequestException || ex is UnauthorizedAccessException || ex is InvalidOperationException || ex is OperationCanceledException || ex is System.ComponentModel.Win32Exception || ex is System.Runtime.InteropServices.COMException || ex is NotSupportedException || ex is FormatException || ex is IOException || ex is OutOfMemoryException)
		{
			if (!token.IsCancellationRequested)
			{
				PlaybackFailed(tile);
			}
		}
	}

	private async Task ShowPrivateLiveOpening(ReceivedTile tile, WriteableBitmap bitmap)
	{
		// Both the ready frame and the pending task are cleared when taken, so each opening
		// picture is used at most once.
		TalriRelNode.OpeningPixels frame = tile.Cast.PrivateOpening;
		tile.Cast.PrivateOpening = null;
		if (frame == null)
		{
			Task<TalriRelNode.OpeningPixels> task = tile.Cast.NextPrivateOpening;
			if (task != null)
			{
				tile.Cast.NextPrivateOpening = null;
				try
				{
					frame = await task.WaitAsync(tile.Work.Token);
				}
				catch (OperationCanceledException)
				{
					return;
				}
			}
		}
		if (frame == null)
		{
			return;
		}
		long remainingNs = tile.Cast.PrivateShowNs - TalriRelNode.MonotonicNs();
		try
		{
			if (remainingNs > 0)
			{
				// Nanoseconds divided by 100 give TimeSpan ticks, so 5,000,000 ns waits 50,000
				// ticks, which is 5 ms.
				await Task.Delay(TimeSpan.FromTicks(remainingNs / 100), tile.Work.Token);
			}
		}
		catch (OperationCanceledException)
		{
			return;
		}
		// The picture is drawn only if no live frame has arrived yet. Its stride of 3840 bytes is
		// 960 pixels × 4.
		if (!tile.Work.IsCancellationRequested && tile.Cast.LiveFrames <= 0 && tiles.ContainsKey(tile.Cast))
		{
			bitmap.WritePixels(new Int32Rect(0, 0, 960, 540), frame.Bytes, 3840, 0);
			FirstPicture(tile);
		}
	}

	private async Task ReceiveLive(ReceivedTile tile, WriteableBitmap bitmap)
	{
		try
		{
			// Decoded frames go to QueueDecodedFrame, and layout changes are applied to the tile
			// on the UI thread.
			await LiveViewer.Play(tile.Cast, delegate(byte[] bytes)
			{
				QueueDecodedFrame(tile, bitmap, bytes);
			}, delegate(WallTile layout)
			{
				Dispatch(delegate
				{
					tile.Layout = layout;
					Place(tile);
				});
			}, screenWidth, screenHeight, node.Name + "-desktop", tile.Work.Token, tile.DecoderAudio);
		}
		catch (Exception ex) when (ex is IOException || ex is OperationCanceledException || ex is FormatException || ex is InvalidOperationException || ex is System.Net.Sockets.SocketException)
		{
			if (!tile.Work.IsCancellationRequested)
			{
				// A failure is reported through Dispatch and only when the tile was not cancelled.
				Dispatch(delegate
				{
					PlaybackFailed(tile);
				});
			}
		}
	}

	private async Task ReceiveCompatibleVideo(ReceivedTile tile, WriteableBitmap bitmap)
	{
		CancellationToken token = tile.Work.Token;
		Task timing = null;
		try
		{
			await FileVideo.Play(tile.Cast, delegate(byte[] bytes, long position, int seek)
			{
				QueueDecodedFrame(tile, bitmap, bytes, position, seek);
				if (timing == null)
				{
					// Timing starts with the first decoded frame and only once.
					timing = StartFileTiming(tile);
				}
			}, token);
		}
		catch (Exception ex) when (ex is IOException || ex is OperationCanceledException || ex is InvalidOperationException || ex is System.ComponentModel.Win32Exception)
		{
			if (!token.IsCancellationRequested)
			{
				PlaybackFailed(tile);
			}
		}
		finally
		{
			// Awaiting timing in finally means this task does not end before the timing task has
			// finished.
			if (timing != null)
			{
				await timing;
			}
		}
	}
}
