/*
 * Drives the patcher's main page. The constructor loads the background art, then starts a
 * background task that fades the screen in and walks the user through each detected disc drive
 * with timed messages and yes/no prompts. It then shows closing messages and fades out. Key and
 * mouse events from the host are forwarded to the list and input boxes only while those boxes are
 * visible. Helpers such as FadeOut, InputMessage and HideBoxArt block until their animation or
 * answer completes, which is why the whole script runs on a task rather than the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DiscUtils;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;
using Thread = System.Threading.Thread;

namespace SF3Patcher.Views
{
	[DesignTimeVisible(false)]
	public partial class MainPage : ContentPage
	{
		/// <summary>
		/// Set by the constructor before LoadGraphics runs, because every decode helper below calls
		/// through it.
		/// </summary>
		public static OSMethods methods;
		public static MainPage instance;
		/// <summary>
		/// Task running the whole scripted session; it completes after the final one-second
		/// fade-out and pause.
		/// </summary>
		public Task alive;
		public MainPage(OSMethods methods)
		{
			MainPage.methods = methods;
			instance = this;
			InitializeComponent();
			LoadGraphics();
			
			// Each step waits for its animation or prompt to finish, so the steps run strictly one
			// after another.
			alive = Task.Run(() => {
				FadeOut();
				FadeIn();

				Message("Searching for games to patch.", 1000);
				
				CheckDrives();
				
				Message("If there are no more discs to patch,\nI'm going to get some rest...", 3000);
				Message("Visit the Shining Force III Translation\nProject official site to stay up to date.\nhttps://translation.fanforum.example", 5000);
				Message("Also chat with us on discord,\nhttps://chat.fanforum.example", 5000);
				Message("Goodbye", 2000);
				
				SF3FadeIn();
				
				Thread.Sleep(1000);

				FadeOut();
				
				Thread.Sleep(1000);
			});
		}

		public Layout PageLayout => _PageLayout;
		public BoxView PadView => _PadView;
		public RelativeLayout ContentLayout => _ContentLayout;

		/// <summary>
		/// The folder and file are resolved against the process's current directory.
		/// </summary>
		public ImageSource DecodePNGAsStream(string folder, string filename)
		{
			return methods.DecodePNGAsStream(Path.Combine(Directory.GetCurrentDirectory(), folder, filename));
		}

		public ImageSource DecodeBMPAsStream(string folder, string filename)
		{
			return methods.DecodeBMPAsStream(Path.Combine(Directory.GetCurrentDirectory(), folder, filename));
		}

		public List<ImageSource> DecodeGIFAsStream(string folder, string filename)
		{
			return methods.DecodeGIFAsStream(Path.Combine(Directory.GetCurrentDirectory(), folder, filename));
		}

		public void OnKeyDown(object sender, char keycode)
		{
			if (ListBox.IsVisible)
			{
				ListBox.OnKeyDown(sender, keycode);
			}
			if (InputBox.IsVisible)
			{
				InputBox.OnKeyDown(sender, keycode);
			}
		}

		public void OnKeyUp(object sender, char keycode)
		{
			if (ListBox.IsVisible)
			{
				ListBox.OnKeyUp(sender, keycode);
			}
			if (InputBox.IsVisible)
			{
				InputBox.OnKeyUp(sender, keycode);
			}
		}

		public void OnMouseDown(object sender, float x, float y)
		{
			// Clicks reach a box only once it is at least 90% opaque, so clicks made while it is
			// still fading in are ignored.
			if (ListBox.IsVisible && ListBox.Opacity >= 0.9)
			{
				ListBox.OnMouseDown(sender, x, y);
			}
			if (InputBox.IsVisible && InputBox.Opacity >= 0.9)
			{
				InputBox.OnMouseDown(sender, x, y);
			}
		}

		public void OnMouseUp(object sender, float x, float y)
		{
			if (ListBox.IsVisible && ListBox.Opacity >= 0.9)
			{
				ListBox.OnMouseUp(sender, x, y);
			}
			if (InputBox.IsVisible && InputBox.Opacity >= 0.9)
			{
				InputBox.OnMouseUp(sender, x, y);
			}
		}

		public void OnMouseMove(object sender, float x, float y)
		{
			if (ListBox.IsVisible)
			{
				ListBox.OnMouseMove(sender, x, y);
			}
		}

		public void OnMouseWheel(object sender, int delta)
		{
			if (ListBox.IsVisible)
			{
				ListBox.OnMouseWheel(sender, delta);
			}
		}
		
		void LoadGraphics()
		{
			Bookcase.Source = DecodePNGAsStream("Background", "background.png");
			Gabriel.Source = DecodePNGAsStream("Background", "gabriel.png");
			Loading.Source = DecodePNGAsStream("Background", "loading.png");
			SF3.Source = DecodePNGAsStream("Background", "sf3.png");
			
			// The GIFs are assigned as plain file paths, while the PNGs above go through the
			// platform decoder.
			Star.Source = Path.Combine(Directory.GetCurrentDirectory(), "Background", "star.gif");
			Globe.Source = Path.Combine(Directory.GetCurrentDirectory(), "Background", "globe.gif");
			Eyes.Source = Path.Combine(Directory.GetCurrentDirectory(), "Background", "eyes.gif");
			Mouth.Source = Path.Combine(Directory.GetCurrentDirectory(), "Background", "mouth.gif");

			ShowGraphics(true);
		}
		
		void ShowGraphics(bool visible)
		{
			Bookcase.IsVisible = visible;
			Gabriel.IsVisible = visible;

			// Hiding cancels the repeating Blinking animation so it stops polling, and resets each
			// animated image.
			if (visible == false) {
				Star.Reset();
				Globe.Reset();
				Eyes.AbortAnimation("Blinking");
				Eyes.Reset();
				Mouth.Reset();
			} else {
				// Start Her Up
				Random r = new Random();
				
				// Blink every random amount of time. less likely to dance that way.
				new Animation((double d) => { Dispatcher.BeginInvokeOnMainThread(() => { if (!(Eyes?.IsPlaying ?? true) && r.NextDouble() > 0.997) { Eyes?.Play();}}); }, 0, 1)
					.Commit(Eyes, "Blinking", 1000, 8, null, null, () => true);
				Star.Play();
				Globe.Play();
				Mouth.Play();
			}

			Star.IsVisible = visible;
			Globe.IsVisible = visible;
			Eyes.IsVisible = visible;
			Mouth.IsVisible = visible;
		}
		
		/// <summary>
		/// FadeOut drives the Fade overlay's opacity to 1 over one second, and FadeIn returns it to
		/// 0.
		/// </summary>
		private Task<bool> RunFadeOut() { return this.Fade.FadeTo(1, 1000, Easing.SinOut); }
		private Task<bool> RunFadeIn() { return this.Fade.FadeTo(0, 1000, Easing.SinIn); }
		private Task<bool> RunSF3FadeOut() { return this.SF3.FadeTo(0, 500, Easing.SinOut); }
		private Task<bool> RunSF3FadeIn() { return this.SF3.FadeTo(1, 500, Easing.SinIn); }

		private void FadeOut() { RunFadeOut().Wait(); }
		private void FadeIn() { RunFadeIn().Wait(); }
		/// <summary>
		/// The SF3 image is first faded to transparent and then back to opaque, 500 ms each, so it
		/// always visibly reappears.
		/// </summary>
		private void SF3FadeIn() { RunSF3FadeOut().Wait(); RunSF3FadeIn().Wait(); }
		
		void Talk(string message)
		{
			// The mouth animation repeats once per word: one plus the number of spaces. For
			// example, "Goodbye" gives 1 and "Searching for games to patch." gives 5.
			int spaces = 1;
			foreach (char c in message.ToCharArray()) { spaces += (c == ' ') ? 1 : 0; }
			Mouth.RepeatCount = spaces;
			Mouth.Play();
		}
		
		public void Message(string message, int length = -1)
		{
			Talk(message);
			MessageBox.Show(message, length);
		}

		/// <summary>
		/// Shows the message until a key is pressed; an Error message is drawn in the error colour.
		/// </summary>
		public void Message(string message, MessageType type)
		{
			// Error is set only for this one message and is cleared again before returning.
			MessageBox.Error = type == MessageType.Error;
			Message(message);
			MessageBox.Error = false;
		}

		bool InputMessage(string message)
		{
			Talk(message);
			// Returns the user's yes/no answer from InputBox.
			return InputBox.Show(message);
		}
		
		public void ListBoxMessage()
		{
			ListBox.Show();
		}

		void CheckDrives()
		{
			// The only ways out are the returns below. After an exception the user is told and
			// asked whether to scan the drives again from the start.
			while (true)
			{
				try
				{
					// Each entry pairs a drive with the product and version strings used for the
					// version check and the box-art lookup.
					List<(DriveInfo drive, string product, string version)> drives = CDTools.GetDrives();
				
					// Rescans until a drive appears; if the user declines instead, the whole
					// session ends.
					while (drives.Count == 0)
					{
						if (InputMessage("Unable to find a game to patch.\nWould you like to try again?") == false)
						{
							return;
						}

						drives = CDTools.GetDrives();
					}

					// Once every drive in this list has been offered, the outer loop scans again
					// from the start, so the same drives can be offered again.
					foreach ((DriveInfo drive, string product, string version) d in drives)
					{
						// An unknown version only produces a warning; patching is still offered.
						if (CDTools.VersionKnown(d.product, d.version) == false)
						{
							Message(
								$"Unknown Version {d.product}_{d.version}.\nPlease email support@patcher.example\nor visit www.fanforum.example\nto notify somebody this version exists.\nSome patches may not apply due to the\nversion being unknown.\nPress any key to continue.");
						}

						LoadBoxArt(d.product, d.version);

						// The box art stays on screen while the question is asked and is faded out
						// before any patching starts.
						bool patch = InputMessage($"Would you like to patch\n{d.drive.VolumeLabel}?");

						HideBoxArt();

						if (patch)
						{
							CreateISO(d);
							// Declining here ends the session; accepting moves on to the next
							// drive in the current list.
							if (InputMessage("Would you like to patch another?") == false)
							{
								return;
							}

							Message("Let us prepare to patch the next game.", 2000);
							Message("If you need to swap discs,\nplease do so now.\nPress any key to continue.");
						}
						else if (drives.Count == 1)
						{
							// Declining the only drive found ends the session; when there are
							// several drives, declining just skips to the next one.
							return;
						}
					}
				}
				catch (Exception e)
				{
					// Backslashes in the exception text are shown as forward slashes.
					if (InputMessage($"{e.Message.Replace('\\', '/')}\nWould you like to try again?") == false)
					{
						return;
					}
				}
			}
		}

		void LoadBoxArt(string ProductNumber, string Version)
		{
			ImageSource coverImage = null;
			// Looks for cover.png under BoxArt/product/version first, then under BoxArt/product.
			// If neither file exists, the image source is set to null.
			string path = Path.Combine(Directory.GetCurrentDirectory(), "BoxArt", ProductNumber, Version, "cover.png");
			
			if (File.Exists(path))
			{
				coverImage = methods.DecodePNGAsStream(path);
			}
			else
			{
				// Old Version
				path = Path.Combine(Directory.GetCurrentDirectory(), "BoxArt", ProductNumber,  "cover.png");
				if (File.Exists(path))
				{
					coverImage = methods.DecodePNGAsStream(path);
				}
			}
			
			// Runs on the main thread without being awaited. Opacity is snapped to 0 first, so the
			// 300 ms fade-in always starts from transparent.
			this.Dispatcher.BeginInvokeOnMainThread(async () =>
			{
				BoxArtImage.Source = coverImage;

				await BoxArtImage.FadeTo(0, 0);
				await BoxArtImage.FadeTo(1, 300, Easing.SinIn);
			});
		}
		
		void HideBoxArt()
		{
			// Blocks until the 300 ms fade-out finishes, so it must be called off the UI thread.
			Task.WaitAll(BoxArtImage.FadeTo(0, 300, Easing.SinOut));
		}
		
	}
}
