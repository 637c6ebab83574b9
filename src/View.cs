/*
 * Opens a viewer window that shows still images and plays animations, chosen by file extension in
 * open_media. Stills (pic, qoi, cvi, iff) are decoded on the UI thread into bimage, and a shared
 * block then puts that image in the picture box and resizes the window. Animations (avi, cvc,
 * fli/flc, anim) are passed to a decoder's init together with this form, and the decoder's run
 * method then becomes backgroundThread; frames come back through show_frame. The UI and the worker
 * share stop_playback and pause_playback, and stop_worker has to run before another file starts so
 * that two workers never overlap. Menu items are dispatched on their Text and toolbar buttons on
 * their Name, so those strings are the keys of the two switches.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using System.Threading;

public class View:Form
{
	/// <summary>
	/// Used in the window title both here and in open_media; prog_url is also the page the Homepage
	/// menu item opens.
	/// </summary>
	public const string prog_name = "Cybiko Viewer";
	const string prog_desc = "File Viewer";	
	const string prog_author = "by quatatra";
	const string prog_version = "0.8c (06/10/2024)";
	public const string prog_url = "https://quatatra.example";
	
	MenuStrip menuStrip1 = new MenuStrip();
	ToolStripMenuItem fileToolStripMenuItem = new ToolStripMenuItem();
	ToolStripMenuItem openToolStripMenuItem = new ToolStripMenuItem();
	ToolStripMenuItem infoToolStripMenuItem = new ToolStripMenuItem();
	ToolStripMenuItem quitToolStripMenuItem = new ToolStripMenuItem();
	ToolStripMenuItem controlToolStripMenuItem = new ToolStripMenuItem();
	ToolStripMenuItem replayToolStripMenuItem = new ToolStripMenuItem();
	ToolStripMenuItem pauseToolStripMenuItem = new ToolStripMenuItem();
	ToolStripMenuItem stopToolStripMenuItem = new ToolStripMenuItem();
	ToolStripMenuItem helpToolStripMenuItem = new ToolStripMenuItem();
	ToolStripMenuItem aboutToolStripMenuItem = new ToolStripMenuItem();
	ToolStripMenuItem editToolStripMenuItem = new ToolStripMenuItem();
	ToolStripMenuItem copyToolStripMenuItem = new ToolStripMenuItem();

	ToolStrip toolStrip = new ToolStrip();
	/// <summary>
	/// Only indexes 0 to 3 are filled, in the order of the tool array: Open, Play, Stop, Coin.
	/// Index 1 is Play, and its icon switches between myBitmap[3] (play) and myBitmap[2] (pause).
	/// </summary>
	ToolStripButton[] barItem = new ToolStripButton[20];
	/// <summary>
	/// Filled in the order of the files array: 0 cup, 1 open, 2 pause, 3 play, 4 pound, 5 stop.
	/// </summary>
	Bitmap[] myBitmap = new Bitmap[6];

	public PictureBox pictureBox;

	private static Random r = new Random();
	/// <summary>
	/// Path of the last file passed to open_media. Replay and Play after the end of playback reload
	/// it, and an empty value makes open_media return false without doing anything.
	/// </summary>
	string current_file = "";

	// Timer
	Stopwatch timer = new Stopwatch();

	//
	// Info:
	// 
	public Bitmap bimage = new Bitmap(320,200);
	/// <summary>
	/// Both flags are cleared by open_media before every load. pause_playback is toggled from both
	/// the Play button and the Pause menu item, and those paths swap the Play icon to match.
	/// </summary>
	public bool stop_playback = false;
	public bool pause_playback = false;
	/// <summary>
	/// The info fields feed the Information box; a zero info_time or info_frames hides that line.
	/// </summary>
	public int info_w;
	public int info_h;
	public int info_d;
	public string info_comp = "";
	public string info_type = "";
	public int info_frames;
	public int info_fps;
	long info_time;

	/// <summary>
	/// Null until an animation starts and again after stop_worker. show_frame compares the calling
	/// thread against it to reject stale frames.
	/// </summary>
	Thread backgroundThread;


	/// <summary>
	/// myfile comes from the first command-line argument; an empty string skips the initial load.
	/// </summary>
	public View(string myfile)
	{ 
		Text = prog_name + " " + prog_version + " " + prog_author + " [" + prog_url + "]";
		
		
		FormClosed += new System.Windows.Forms.FormClosedEventHandler(ViewClose);
	
		Resize += new System.EventHandler(ViewResize);
		
		AllowDrop = true;
		DragEnter += new DragEventHandler(View_DragEnter);
		DragDrop += new DragEventHandler(View_DragDrop);

		// r.Next(10) returns 0 to 9, and only 6 to 9 pass the test, so about 40 percent of the
		// 64000 pixels come out black.
		for (int y = 0; y < bimage.Height; y++)
		{
			for (int x = 0; x < bimage.Width; x++)
			{
				if (r.Next(10) > 5)
				{
					bimage.SetPixel(x, y, Color.Black);
				}
				else
				{
					bimage.SetPixel(x, y, Color.White);
				}
			}
		}
		
		// First image
		pictureBox = new PictureBox();
		pictureBox.Image = bimage;
        pictureBox.Size = new Size(320, 200);
		// This is a provisional position; it is overwritten below, once the toolbar and menu sit
		// above the picture.
		pictureBox.Top = (ClientSize.Height + 25 - pictureBox.Height) >> 1;
        pictureBox.Left = (ClientSize.Width - pictureBox.Width) >> 1;

		menuStrip1.Items.AddRange(new ToolStripItem[] {
				this.fileToolStripMenuItem,
				this.editToolStripMenuItem,
				this.controlToolStripMenuItem,
				this.helpToolStripMenuItem});
		
		menuStrip1.Location = new Point(0,0);
		menuStrip1.Name = "menuStrip1";
		menuStrip1.Text = "menuStrip1";
			
		fileToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
				this.openToolStripMenuItem,
				this.infoToolStripMenuItem,
				this.quitToolStripMenuItem});
			
		fileToolStripMenuItem.Name = "fileToolStripMenuItem";
		fileToolStripMenuItem.Text = "&File";

		openToolStripMenuItem.Name = "openToolStripMenuItem";
		openToolStripMenuItem.Text = "Open...";
		openToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.O;
	
		// Every menu item shares actionPerformed, which switches on Text, so renaming an item's
		// Text without changing its case there breaks that item.
		openToolStripMenuItem.Click += actionPerformed;
			
		infoToolStripMenuItem.Name = "infoToolStripMenuItem";
		infoToolStripMenuItem.Text = "Information";
		infoToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.I;
	
		infoToolStripMenuItem.Click += actionPerformed;
	
		quitToolStripMenuItem.Name = "quitToolStripMenuItem";
		quitToolStripMenuItem.Text = "Quit";
		quitToolStripMenuItem.ShortcutKeys = Keys.Alt | Keys.F4;
	
		quitToolStripMenuItem.Click += actionPerformed;
			
		editToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
				this.copyToolStripMenuItem});
			
		editToolStripMenuItem.Name = "editToolStripMenuItem";
		editToolStripMenuItem.Text = "&Edit";

		copyToolStripMenuItem.Name = "copyToolStripMenuItem";
		copyToolStripMenuItem.Text = "Copy";
		copyToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.C;
		
		copyToolStripMenuItem.Click += actionPerformed;			
		
		controlToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
				this.replayToolStripMenuItem,
				this.pauseToolStripMenuItem,				
				this.stopToolStripMenuItem});
			
		controlToolStripMenuItem.Name = "controlToolStripMenuItem";
		controlToolStripMenuItem.Text = "&Controls";

		replayToolStripMenuItem.Name = "replayToolStripMenuItem";
		replayToolStripMenuItem.Text = "Replay";

		replayToolStripMenuItem.Click += actionPerformed;
		
		pauseToolStripMenuItem.Name = "pauseToolStripMenuItem";
		pauseToolStripMenuItem.Text = "Pause";
		
		pauseToolStripMenuItem.Click += actionPerformed;
	
		stopToolStripMenuItem.Name = "stopToolStripMenuItem";
		stopToolStripMenuItem.Text = "Stop";
	
		stopToolStripMenuItem.Click += actionPerformed;
			
		helpToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
				this.aboutToolStripMenuItem});
				
		helpToolStripMenuItem.Name = "helpToolStripMenuItem";
		helpToolStripMenuItem.Text = "&Help";

		aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
		aboutToolStripMenuItem.Text = "Homepage";
		
		aboutToolStripMenuItem.Click += actionPerformed;
		/******************************************************
		 * 
		 * Toolstrip
		 * 
		 *************************************************/

        Assembly myAssembly = Assembly.GetExecutingAssembly();
		Stream myStream;

		// Each name plus ".gif" must match an embedded resource name exactly. i increases even for
		// a skipped empty entry, so each index keeps its icon.
		String[] files = { "cup", "open", "pause", "play",  "pound", "stop" };
		int i = 0;
		foreach (string f in files)
		{
			if(f != "")
			{
				myStream = myAssembly.GetManifestResourceStream(f + ".gif");
				myBitmap[i] = new Bitmap(myStream);
			}

			i++;
		}	

		// The order here fixes the barItem indexes used elsewhere. The Coin button is given the
		// Name "Pound", which is what actionButton tests for.
		String[] tool = { "Open", "Play", "Stop", "Coin" };

		i = 0;
		foreach (string s in tool)
		{	
			barItem[i] = new ToolStripButton();
		
			if(s == "Coin")
			{
				barItem[i].Alignment = ToolStripItemAlignment.Right;
				barItem[i].Image = myBitmap[4];
				barItem[i].Name = "Pound";
				barItem[i].ToolTipText = "Save money shopping online with TopCashback!";	
			}
			else
			{
				if(s=="Open") barItem[i].Image = myBitmap[1];
				if(s=="Play") barItem[i].Image = myBitmap[3];
				if(s=="Stop") barItem[i].Image = myBitmap[5];
	
				barItem[i].ToolTipText = s;
				barItem[i].Name = s;
			}
		
			barItem[i].Click += actionButton;

			toolStrip.ShowItemToolTips = true;
			toolStrip.Items.Add(barItem[i]);

			i++;
		}
		
		// Set play button tooltip
		barItem[1].ToolTipText = "Play / Pause";
		
				
		pictureBox.Top = toolStrip.Height;
		pictureBox.Top += menuStrip1.Height;
	
		// Adds a 30-pixel width margin and an 8-pixel height margin around the picture; for 320 x
		// 200 the client area is 350 wide. open_media uses the same margins.
		ClientSize = new Size(pictureBox.Width + 30, pictureBox.Height + menuStrip1.Height + toolStrip.Height +8);

		
		Controls.Add(pictureBox);
		Controls.Add(toolStrip);
		Controls.Add(menuStrip1);

		// Loading here happens before the window has a handle, which is the case show_frame sets
		// directly without BeginInvoke.
		if (myfile != "")
		{
			open_media(myfile);
		}
	}
	
	/// <summary>
	/// Only file drops get the Copy effect; any other data leaves the effect unset, so the drop is
	/// refused.
	/// </summary>
	private void View_DragEnter(object sender, DragEventArgs e)
	{
		if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy;
	}
	
	/// <summary>
	/// The dropped paths are tried in order, and the first one open_media reports as loaded ends
	/// the loop. An unknown extension returns false, so the next file is tried.
	/// </summary>
	private void View_DragDrop(object sender, DragEventArgs e)
	{
		string[] filenames = (string[])e.Data.GetData(DataFormats.FileDrop);
		
		foreach (string file in filenames)
		{
			Console.WriteLine("Loading: {0}", file);
			if (file != "")
			{
				stop_worker();
				if (open_media(file))
				{
					break;
				}
			}
		}
	}
	
	public void ViewResize(object sender, EventArgs e)
	{
		pb_centre();
	}
	
	/// <summary>
	/// With the margins above, a 320 x 200 picture gets Left = (350 - 320) &gt;&gt; 1 = 15 and Top
	/// = menu + toolbar + 4, just under the bars. If the window is narrower than the picture the
	/// shift gives a negative offset. A maximized window is measured by its outer Width and Height
	/// instead of ClientSize.
	/// </summary>
	public void pb_centre()
	{
		if (WindowState == FormWindowState.Maximized)
		{
			pictureBox.Top = (Height + toolStrip.Height + menuStrip1.Height - pictureBox.Height) >> 1;
			pictureBox.Left = (Width - pictureBox.Width) >> 1;
		}
		else
		{
			pictureBox.Top = (ClientSize.Height + toolStrip.Height + menuStrip1.Height - pictureBox.Height) >> 1;
			pictureBox.Left = (ClientSize.Width - pictureBox.Width) >> 1;
		}
	}

	/// <summary>
	/// Dispatches on the button's Name, which the constructor set, and not on its tooltip.
	/// </summary>
	public void actionButton(object sender, EventArgs e)
    {

        ToolStripButton button = sender as ToolStripButton;
		
		String btnName = button.Name;

		if(btnName == "Open")
		{
			Console.WriteLine("Open...");
			
			using (OpenFileDialog open = new OpenFileDialog())
			{
				open.Filter = "Amiga ILBM (*.iff;*.anim)|*.iff;*.anim|Cybiko (*.pic;*.cvi;*.cvc)|*.pic;*.cvi;*.cvc|Video (*.avi;*.flc;*.fli)|*.avi;*.fli;*.flc|QOI (*.qoi)|*.qoi|All files (*.*)|*.*";
				open.FilterIndex = 0;
				open.RestoreDirectory = true;

				// The worker is stopped only when a file is chosen; cancelling the dialog leaves
				// the current playback running.
				if (open.ShowDialog() == DialogResult.OK)
				{
					stop_worker();
					current_file = open.FileName;
					open_media(current_file);
				}
			}

		}
		if(btnName == "Play")
		{
			// Play does nothing while backgroundThread is null. Once a worker has ended, Play
			// reloads current_file; while one is alive, Play toggles pause.
			if (backgroundThread != null)
			{
				if (backgroundThread.IsAlive)
				{
					if (pause_playback == false)
					{
						pause_playback = true;
						barItem[1].Image = myBitmap[3];
					}
					else
					{
						pause_playback = false;
						barItem[1].Image = myBitmap[2];
					}
				}
				else
				{
					open_media(current_file);
				}
			}
		}
		// The Stop button only raises the flag and does not wait. backgroundThread keeps the ended
		// thread, so a later Play sees it is not alive and reloads the file.
		if(btnName == "Stop")
		{
			barItem[1].Image = myBitmap[3];
			stop_playback = true;
	
		}
		if(btnName == "Pound")
		{
			openwebpage("https://www.topcashback.co.uk/ref/quatatra");
		}
	}

	/// <summary>
	/// UseShellExecute lets the shell open the URL with its default handler. Any exception is
	/// swallowed and reported as false.
	/// </summary>
	bool openwebpage(string myurl)
	{
		try
		{
		
			ProcessStartInfo psi = new ProcessStartInfo(myurl);
			psi.UseShellExecute = true;
			Process.Start(psi);
		}
		catch
		{
			return false;
		}
		
		return true;
	}
	
	/// <summary>
	/// sender is cast to a menu item and dispatched on its Text. The Text values set in the
	/// constructor are the case labels that match.
	/// </summary>
	public void actionPerformed(object sender, EventArgs e)
	{
		ToolStripMenuItem menuItem = sender as ToolStripMenuItem;

		switch(menuItem.Text)
		{
			case "Copy":
				// Copy the picture box to the clipboard. It gets its own copy, because the box's
				// picture is released when the next frame or file replaces it.
    			Clipboard.SetImage(new Bitmap(pictureBox.Image));
			
			break;
			case "Information":
				
			{	
				// The first line reads as width x height x depth, for example "320 x 200 x 8",
				// followed by the type and the compression text.
				string t = info_w + " x " + info_h + " x " + info_d + "\n" + info_type + "\n" + info_comp;
				if(info_time > 0)
				{
					t = t + "\nTime Taken: "+ info_time;
				}
				
				if(info_frames > 0)
				{
					t = t + "\n" + info_frames + " frames @ "+info_fps + " fps";
				}
				
				MessageBox.Show(t, "About");
			}
			
			break;
			// Waits in 100 ms steps on the UI thread until the worker has exited, and only then
			// closes the form.
			case "Quit":
				stop_playback = true;
				if (backgroundThread != null)
				{
					do
					{
						Thread.Sleep(100);
					} while (backgroundThread.IsAlive);
				}
				Close();
			break;
			case "Homepage":
				openwebpage(prog_url);
			break;
			// Toggles pause in the same way as the Play button, but with no worker alive it does
			// nothing, and it does not reload the file.
			case "Pause":
		
				if(backgroundThread != null)
				{					
					if(backgroundThread.IsAlive == true)
					{
						if(pause_playback == true)
						{
							pause_playback = false;
							barItem[1].Image = myBitmap[2];
						}
						else
						{
							pause_playback = true;
							barItem[1].Image = myBitmap[3];
						}
					}
				}				
					
					
			break;	
			case "Stop":
				stop_playback = true;
				
				break;
				case "Replay":
				// Replay stops the worker like Open, then reloads current_file.
				stop_worker();
				open_media(current_file);
				break;
				
			case "Open":
			case "Open...":
				Console.WriteLine("Open...");
				using (OpenFileDialog open = new OpenFileDialog())
					{
						
						open.Filter = "Amiga ILBM (*.iff;*.anim)|*.iff;*.anim|Cybiko (*.pic;*.cvi;*.cvc)|*.pic;*.cvi;*.cvc|Video (*.avi;*.flc;*.fli)|*.avi;*.fli;*.flc|QOI (*.qoi)|*.qoi|All files (*.*)|*.*";
						open.FilterIndex = 0;
						open.RestoreDirectory = true;

						if (open.ShowDialog() == DialogResult.OK)
						{
							stop_worker();
							current_file = open.FileName;
							open_media(current_file);
						}
					}
			break;

			default:
				Console.WriteLine("Menu Error!");
			break;
		}


	}
	
	/// <summary>
	/// The worker thread watches stop_playback. Set it, wait until the thread has exited, then
	/// clear it. If the flag were cleared too early, the old thread would keep running. If it
	/// were left set, the new playback would stop at once. The ended worker is forgotten, so
	/// show_frame drops the frames it still had on their way.
	/// </summary>
	void stop_worker()
	{
		stop_playback = true;
		if (backgroundThread != null)
		{
			do
			{
				// This loop runs on the UI thread, so the window stops responding while it waits;
				// each check can take up to half a second.
				Thread.Sleep(500);
			} while (backgroundThread.IsAlive);
		}
		stop_playback = false;
		backgroundThread = null;
	}

	/// <summary>
	/// A worker thread hands each frame it has drawn here. The picture box gets a copy, set on the
	/// UI thread, so the worker can draw its next frame while this one is painted, and the frame
	/// shown before is released there.
	/// </summary>
	public void show_frame(Bitmap drawn)
	{
		Bitmap copy = new Bitmap(drawn);
		Thread worker = Thread.CurrentThread;

		// Until the window has a handle nothing paints the box, so the frame is set at once.
		if (!IsHandleCreated)
		{
			pictureBox.Image = copy;
			return;
		}

		BeginInvoke((MethodInvoker)delegate
		{
			// Once stop_worker has set backgroundThread to null, or a new worker has replaced it,
			// frames still queued from the old thread fail this check.
			if (worker != backgroundThread)
			{
				copy.Dispose();
				return;
			}
			Image shown = pictureBox.Image;
			pictureBox.Image = copy;
			// The image replaced here may be the startup noise or the last still, as well as an
			// earlier frame; it is released either way.
			shown.Dispose();
		});
	}

	public bool open_media(string full)
	{
		bool loaded = false;

		if (full == "")
		{
			return loaded;
		}
		
		// Set even when the load fails, so Replay retries the same path.
		current_file = full;
		pause_playback = false;
		// The Stop button leaves stop_playback set; clearing it here lets Play's reload start a
		// worker that does not stop at once.
		stop_playback = false;
		// Only stills measure their load time; an animation must not show the one before it.
		info_time = 0;
		
		Text = full + " - " + prog_name;

		// The extension is the text after the last dot, lowercased: "a.PIC" gives "pic". A path
		// with no dot gives p = -1, so the whole path becomes ext and matches no format, and
		// open_media returns false.
		int p = full.LastIndexOf(".");
		
		string ext = full.Substring(p + 1).ToLower();
		Console.WriteLine("Extension: {0}", ext);

		if (ext.Equals("pic"))
		{
			Cypic c = new Cypic();

			// Start timer
			timer.Reset();
			timer.Start();
			bool l0 = c.load(full);
			// Stop timer
			timer.Stop();
			
			if (l0)
			{
				// c.rgb holds one packed ARGB int per pixel, in row-major order, so i equals y *
				// width + x; in a 160-wide image, pixel (2,1) is rgb[162].
				bimage = new Bitmap(c.bmhd_w, c.bmhd_h);
				int i = 0;
				for (int y = 0; y < c.bmhd_h; y++)
				{
					for (int x = 0; x < c.bmhd_w; x++)
					{
						bimage.SetPixel(x, y, Color.FromArgb(c.rgb[i]));
						i++;
					}
				}
				loaded = true;
				info_w = c.bmhd_w;
				info_h = c.bmhd_h;
				info_d = c.bmhd_d;
				info_type = Cypic.bmhd_type;
				info_comp = Cypic.bmhd_comp;
				info_frames = 0;
				info_fps = 0;
				info_time = timer.ElapsedMilliseconds;
			}
		}

		if (ext.Equals("qoi"))
		{
			Qoi q = new Qoi();
			
			// Start timer
			timer.Reset();
			timer.Start();
			bool m = q.load(full);
			// Stop timer
			timer.Stop();
			
			if (m)
			{

				// A new Bitmap defaults to 32-bit ARGB, so each locked row is exactly width * 4
				// bytes with no padding, and a single flat copy fills the rows in order. The copy
				// writes q.rgb.Length elements starting at Scan0.
				bimage = new Bitmap(q.bmhd_w, q.bmhd_h);

				System.Drawing.Rectangle lockRect = new System.Drawing.Rectangle(0, 0, q.bmhd_w, q.bmhd_h);
				BitmapData lockdata = bimage.LockBits(lockRect, ImageLockMode.ReadWrite, bimage.PixelFormat);

				System.IntPtr ptrfirstpx = lockdata.Scan0;
				Marshal.Copy(q.rgb, 0, ptrfirstpx, q.rgb.Length);
				
				bimage.UnlockBits(lockdata);

				loaded = true;
				info_w = q.bmhd_w;
				info_h = q.bmhd_h;
				info_d = q.bmhd_d;
				info_type = Qoi.bmhd_type;
				info_comp = q.bmhd_comp_txt;
				info_frames = 0;
				info_fps = 0;
				info_time = timer.ElapsedMilliseconds;
			}

		}
		
		if (ext.Equals("cvi"))
		{
			Cvd1 c = new Cvd1();
			
			// Start timer
			timer.Reset();
			timer.Start();
			bool l1 = c.load(full);
			// Stop timer
			timer.Stop();
			
			if (l1)
			{
				Console.WriteLine("Loaded CVI... {0},{1}", c.bmhd_w, c.bmhd_h);
				bimage = new Bitmap(c.bmhd_w, c.bmhd_h);
				int i = 0;
				for (int y = 0; y < c.bmhd_h; y++)
				{
					for (int x = 0; x < c.bmhd_w; x++)
					{
						bimage.SetPixel(x, y, Color.FromArgb(c.rgb[i]));
						i++;
					}
				}
				loaded = true;
				info_w = c.bmhd_w;
				info_h = c.bmhd_h;
				info_d = c.bmhd_d;
				info_type = Cvd1.bmhd_type;
				info_comp = c.bmhd_comp;
				info_frames = 0;
				info_fps = 0;
				info_time = timer.ElapsedMilliseconds;
			}
		}
		
		if (ext.Equals("iff"))
		{
						
			Iff i = new Iff();
			
			// Start timer
			timer.Reset();
			timer.Start();
			bool l2 = i.load(full);
			// Stop timer
			timer.Stop();
			
			if (l2)
			{
				Console.WriteLine("Loaded IFF... {0},{1}", i.bmhd_w, i.bmhd_h);

				// Uses the same flat LockBits copy as the QOI branch.
				bimage = new Bitmap(i.bmhd_w, i.bmhd_h);

			System.Drawing.Rectangle lockRect = new System.Drawing.Rectangle(0, 0, i.bmhd_w, i.bmhd_h);
			BitmapData lockdata = bimage.LockBits(lockRect, ImageLockMode.ReadWrite, bimage.PixelFormat);

			System.IntPtr ptrfirstpx = lockdata.Scan0;
			Marshal.Copy(i.rgb, 0, ptrfirstpx, i.rgb.Length);
			
			bimage.UnlockBits(lockdata);
				
				loaded = true;
				info_w = i.bmhd_w;
				info_h = i.bmhd_h;
				info_d = i.bmhd_d;
				info_type = Iff.bmhd_type;
				info_comp = i.bmhd_comp_txt;
				info_frames = 0;
				info_fps = 0;
				info_time = timer.ElapsedMilliseconds;
			}
		}
		
		// Setup bitmap
		
		if (loaded)
		{
			Console.WriteLine("Success so displaying!");
			// Nothing else holds the replaced picture, so it is released here; the Copy menu item
			// clones the image for this reason.
			pictureBox.Image.Dispose();
			pictureBox.Image = bimage;
			pictureBox.Size = new Size(info_w, info_h);
			pictureBox.ClientSize = new Size(info_w, info_h);
			ClientSize = new Size(info_w + 30, info_h + menuStrip1.Height + toolStrip.Height + 8);
			pictureBox.Invalidate();
			
			pb_centre();
		}

		if (ext.Equals("avi"))
			{
				Avi a = new Avi();
				// init receives this form. Only when it succeeds are the box and window sized and
				// the decoder's run started as the worker.
				if(a.init(full, this))
				{
					loaded = true;
					
					pictureBox.Size = new Size(a.bmhd_w, a.bmhd_h);
					pictureBox.ClientSize = new Size(a.bmhd_w, a.bmhd_h);

					ClientSize = new Size(a.bmhd_w + 30, a.bmhd_h + menuStrip1.Height + toolStrip.Height + 8);
					
					pb_centre();

					// backgroundThread is assigned before Start, so the worker's first frame
					// already matches the check in show_frame.
					backgroundThread = new Thread(new ThreadStart(a.run));
					
						backgroundThread.Start();
					
					// Update play button
					barItem[1].Image = myBitmap[2];
				}
				else
				{
					// Of the animation formats, only a failed AVI shows a message box; the CVC,
					// FLIC and ANIM branches only write to the console.
					MessageBox.Show("Cannot play this AVI file...", "Error");
				}
			}
		

		if (ext.Equals("cvc"))
			{
				Cvc c = new Cvc();
				if(c.init(full, this))
				{
					loaded = true;
					
					pictureBox.Size = new Size(c.bmhd_w, c.bmhd_h);
					pictureBox.ClientSize = new Size(c.bmhd_w, c.bmhd_h);

					ClientSize = new Size(c.bmhd_w + 30, c.bmhd_h + menuStrip1.Height + toolStrip.Height + 8);
					
					pb_centre();
					
					backgroundThread = new Thread(new ThreadStart(c.run));
						
						backgroundThread.Start();
					
						// Update play button
					barItem[1].Image = myBitmap[2];
							
					
				}
				else
				{
					Console.WriteLine("Cannot play CVC...");
				}
			}

				

		if (ext.Equals("fli") || ext.Equals("flc"))
		{
			Flick f = new Flick();

			if(f.init(full, this))
			{
				loaded = true;
				
				pictureBox.Size = new Size(f.bmhd_w, f.bmhd_h);
				pictureBox.ClientSize = new Size(f.bmhd_w, f.bmhd_h);

				ClientSize = new Size(f.bmhd_w + 30, f.bmhd_h + menuStrip1.Height + toolStrip.Height + 8);
				
				pb_centre();
				
				// Set before the worker starts, because the worker sets the frame count and rate.
				info_w = f.bmhd_w;
				info_h = f.bmhd_h;
				info_d = f.bmhd_d;
				info_type = Flick.bmhd_type;
				info_frames = 0;
				info_fps = 0;
				
				backgroundThread = new Thread(new ThreadStart(f.run));
					
					backgroundThread.Start();
				
					// Update play button
				barItem[1].Image = myBitmap[2];
			}
			else
			{
				Console.WriteLine("Cannot play FLIC...");
			}
							
		}
		
		if (ext.Equals("anim"))
			{
				Anim a = new Anim();
				if(a.init(full, this))
				{
					loaded = true;
					
					Console.WriteLine("Loaded Anim... {0},{1}", a.bmhd_w, a.bmhd_h);
					
					pictureBox.Size = new Size(a.bmhd_w, a.bmhd_h);
					pictureBox.ClientSize = new Size(a.bmhd_w, a.bmhd_h);

					ClientSize = new Size(a.bmhd_w + 30, a.bmhd_h + menuStrip1.Height + toolStrip.Height + 8);
					
					pb_centre();
					
					backgroundThread = new Thread(new ThreadStart(a.run));
					
						backgroundThread.Start();
					
					info_w = a.bmhd_w;
				info_h = a.bmhd_h;
				info_d = a.bmhd_d;
				info_type = Anim.bmhd_type;
				info_comp = a.bmhd_comp_txt;
				info_frames = 0;
				info_fps = 0;
					
					
					// Update play button
					barItem[1].Image = myBitmap[2];
				}
				else
				{
					Console.WriteLine("Cannot play ANIM...");
				}
			}
		
		
		
		Console.WriteLine("Window : {0} x {1}", ClientSize.Width, ClientSize.Height);
		Console.WriteLine("Picture: {0} x {1}", pictureBox.Width, pictureBox.Height);
		Console.WriteLine("Picture: {0} x {1}", pictureBox.Width, pictureBox.Height);

		
		return loaded;
	}
	
	public void set_play_button()
	{
		barItem[1].Image = myBitmap[3];
	}

	/// <summary>
	/// Runs after the form has closed. It only raises the stop flag and clears pause; unlike Quit
	/// and stop_worker, it does not wait for the thread to end.
	/// </summary>
	public void ViewClose(object sender, EventArgs e)
	{
		// Kill any threads left
		
		if (backgroundThread != null)
		{
			if (backgroundThread.IsAlive)
			{
				stop_playback = true;
				pause_playback = false;
			}
		}
		
	}

	
	/// <summary>
	/// Windows Forms, the clipboard and OpenFileDialog all need the main thread to be
	/// single-threaded apartment.
	/// </summary>
	[STAThread]
	public static void Main(string[] args)
	{
		string myfile = "";

		if (args.Length > 0)
		{
			myfile = args[0];
		}
		
		Application.EnableVisualStyles();
		// The Intro dialog is modal, so the main window, and any file named on the command line,
		// loads only after Intro closes. Arguments after the first are ignored.
		new Intro().ShowDialog();
	
		Application.Run(new View(myfile));
	}
}
