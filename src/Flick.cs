/*
 * Plays an FLI or FLC animation file frame by frame into the View given to init. init reads the
 * 128-byte file header for type, speed and size, and must run first, because run relies on bmhd_w,
 * bmhd_h, bmhd_fps and frame being set. run reopens the file and walks each frame's chunks,
 * decoding palette and pixel chunks into a grid of palette indices that persists between frames.
 * It then maps that grid through the palette into a 32-bit bitmap and passes it to show_frame.
 * Between frames it sleeps and reads the View's stop and pause flags, so a change to them takes
 * effect at the next wait.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;

public class Flick
{
    public const String   bmhd_type = "FLI/FLC Animation";
    public int bmhd_w;
    public int bmhd_h;
    public int bmhd_frames;
    public int bmhd_fps;
    public int bmhd_d = 8;
    private String fn;
    private View frame;

    /// <summary>
    /// Builds a 32-bit little-endian value with the lowest byte first; the bytes 0x10, 0x27, 0, 0
    /// give 10000.
    /// </summary>
    private int swp(byte a, byte b, byte c, byte d)
    {
        return a + (b << 8) + (c << 16) + (d << 24);
    }

    /// <summary>
    /// Builds a little-endian 16-bit value; 0x40, 0x01 gives 320.
    /// </summary>
    private int byte_swap(byte a, byte b)
    {
        return a + (b << 8);
    }

	/// <summary>
	/// Returns true only for a recognised FLI or FLC type with non-zero width and height. A missing
	/// file returns false and leaves the fields unset. The header fields are little-endian: type at
	/// offset 4, speed at 0x10, width at 8 and height at 0x0a.
	/// </summary>
	public bool init(String filename, View parent)
	{
	    bool got = false;

		fn = filename;
		frame = parent;

		if (File.Exists(fn))
        {
			using (Stream sR = File.OpenRead(fn))
			{
			byte[] data = new byte[128];
			sR.Read(data, 0,data.Length);
			int type = byte_swap(data[4], data[5]);
			int speed = byte_swap(data[0x10],data[0x11]);

			// FLI speed counts ticks of a 70th of a second, so a speed of 5 gives 70/5 = 14 fps.
			if (type == 0xAF11)
			{
				Console.WriteLine("Old FLI file");
				frame.info_comp = "FLI (0xAF11)";
				Console.WriteLine("FPS: " + speed);
				bmhd_fps = speed > 0 ? 70/speed : 0;
			    got = true;
			}
			else
				if (type == 0xAF12)
				{
					// FLC speed is in milliseconds per frame, so 66 gives 1000/66 = 15 fps, which
					// run turns back into a 1000/15 = 66 ms sleep.
					frame.info_comp = "FLC (0xAF12)";
					Console.WriteLine("New FLC file");
					bmhd_fps = speed > 0 ? 1000/speed : 0;
					got = true;
				}
				else
				{
					// An unknown type still gets a frame rate, but got stays false, so the caller
					// is told the file was not accepted.
					frame.info_comp = "Unknown FLI/FLC";
					Console.WriteLine("Unknown FLI/FLC Type" + type);
					bmhd_fps = speed > 0 ? 1000/speed : 0;
				}

			// A zero speed, or a frame longer than a second, plays at 1 fps, so the
			// 1000/bmhd_fps sleep in run never divides by zero.
			if (bmhd_fps < 1)
				bmhd_fps = 1;

			// I guess we can have dimensions in the header too
			bmhd_w = byte_swap(data[0x08], data[0x09]);
			bmhd_h = byte_swap(data[0x0a], data[0x0b]);
			// A zero width or height would give empty buffers in run, so such a file is rejected
			// even when its type matched.
			if (bmhd_w == 0 || bmhd_h == 0)
			    got = false;
			}
		}
		return got;
	}

    /// <summary>
    /// Decodes and shows every frame in order. Only IOException is caught here. After all frames
    /// have played, or playback was stopped, the bitmap is released and set_play_button is called
    /// on the View.
    /// </summary>
    public void run()
    {
        try
        {

          if (System.IO.File.Exists(fn))
          {

    			using (Stream sR = File.OpenRead(fn))
    			{

			    byte[] data = new byte[128];
			    sR.Read(data, 0,data.Length);


			    // Depth is only reported to the View; decoding always treats a pixel as a one-byte
			    // palette index.
			    int depth = byte_swap(data[12], data[13]);
			    Console.WriteLine("Res: " + bmhd_w + " x " + bmhd_h + " x " + depth);

                // Holds palette indices as [x, y] and is kept across frames, so delta chunks only
                // rewrite the pixels that changed.
                int[,] to = new int[bmhd_w, bmhd_h];

				bmhd_frames = byte_swap(data[6], data[7]);
				Console.WriteLine("Frames: " + bmhd_frames + " @ " + bmhd_fps + " fps");

				frame.info_w = bmhd_w;
				frame.info_h = bmhd_h;
				frame.info_d = depth;
				frame.info_type = bmhd_type;
				frame.info_frames = bmhd_frames;
				frame.info_fps = bmhd_fps;

			    byte[] b_frame = new byte[16];
				bool got_frame = false;
				byte[] b_chunk = new byte[6]; 	// chunk head and size
				byte[] b_data = new byte[1];	// chunk data

				// changes are stored into a temporary array to be written into the bitmap at the end of each frame

				int[] rgb = new int[bmhd_w*bmhd_h];
				Bitmap bmp = new Bitmap(bmhd_w, bmhd_h);
				Rectangle pRect  = new Rectangle(0, 0, bmp.Width, bmp.Height);
				// Holds the palette as ARGB ints. Colour chunks overwrite entries in place, so
				// entries a later chunk omits keep their earlier values, and entries never set
				// stay zero.
				int[] CMAP = new int[256];

				for (int f=0; f<bmhd_frames; f++)
      		    {
              		// Each frame header is 16 bytes, with the size at offset 4 and the chunk count
              		// at offset 6; the chunks are then walked by their own sizes.
              		sR.Read(b_frame, 0, b_frame.Length);
      				int fr_size = byte_swap(b_frame[4], b_frame[5]);
      				int fr_chunks = byte_swap(b_frame[6], b_frame[7]);

					got_frame = false;

					for(int chunks=0; chunks<fr_chunks; chunks++)
                	{
        		    	sR.Read(b_chunk, 0,b_chunk.Length);
				        int ch_size = swp(b_chunk[0], b_chunk[1], b_chunk[2], b_chunk[3]);
				        int ch_type = byte_swap(b_chunk[4], b_chunk[5]);
				        // A chunk's size counts its own 6-byte header, so the payload is the size
				        // minus 6, clamped to what remains in the file. A size under 6 gives an
				        // empty payload.
				        int ch_len = ch_size < 6 ? 0 : (int)Math.Min(ch_size - 6, sR.Length - sR.Position);
				        // Taken before the payload is read, so the seek after the switch lands on
				        // the next chunk however much a case consumed.
				        long ch_end = sR.Position + ch_len;

						switch(ch_type)
						{

							// colour map
							case 11:
								byte[] b_ncols = new byte[4];
                               	sR.Read(b_ncols, 0, b_ncols.Length);

								// Only the first packet is read. Its colour count is the fourth of
								// the four bytes just read, and zero stands for 256.
								int n_cols = b_ncols[3];
				                if (n_cols==0)
				                    n_cols=256;

				                b_data = new byte[n_cols*3];
             					sR.Read(b_data, 0,b_data.Length);
             					int ptr = 0;

             					for(int c=0; c<n_cols; c++)
                	     		{
                					int r = b_data[ptr];
                					int g = b_data[ptr+1];
                					int b = b_data[ptr+2];

                			    	ptr += 3;
                			    	// Entries here run from 0 to 63, so a shift left by 2 scales
                			    	// them to 0-252; 63 becomes 252.
                			    	r = r << 2;
                			    	g = g << 2;
                			    	b = b << 2;

                	     			CMAP[c] = (unchecked((int)0xff000000) + (r<<16) + (g<<8) + b);
                	     		}

								break;

							// delta - thats the one
							case 12:
								b_data = new byte[ch_len];
             					sR.Read(b_data, 0,b_data.Length);
								if (b_data.Length < 4)
									break;

             					// The payload starts with the first line to change and the number
             					// of lines; each of those lines then begins with a packet count.
             					int y_off = byte_swap(b_data[0], b_data[1]);
             					int y_cnt = byte_swap(b_data[2], b_data[3]);

             					int p = 4;
             					for(int yy=y_off; yy<y_off+y_cnt && yy<bmhd_h && p<b_data.Length; yy++)
             					{
             						int rc=0;
             						int pk = b_data[p++];
									for(int xx=0;xx<pk && p+1<b_data.Length;xx++)
									{
   										// Each packet first skips columns, then gives a signed
   										// count: a positive count copies that many literal bytes,
   										// a negative one repeats one byte. For example, skip 3,
   										// count -4 and byte 7 set columns 3 to 6 to 7.
   										int sk = b_data[p++];
         								rc += sk;
             							int cn = (sbyte)b_data[p++];


										// literal

										if (cn > 0)
										{
	                                   		for(int cnp=0;cnp<cn && p<b_data.Length;cnp++)
	                                        {
  	                                 			int co = b_data[p++];
	                                         	// Columns past the width are counted but not
	                                         	// written, so a long run cannot index outside to.
	                                         	if (rc < bmhd_w)
	                                         		to[rc,yy] = co;
	                                            rc++;
	                                    	}
                                        }
							       		else
							       		{
							       			if (cn<0 && p<b_data.Length)
							       			{
					       						cn = -cn;
  	                                 			int ico = b_data[p++];
						       					for(int cnp=0;cnp<cn;cnp++)
						       					{
	 	                                         	if (rc < bmhd_w)
	 	                                         		to[rc,yy] = ico;
	                                            	rc++;
						       					}
							       			}
							       		}
      								}
								}
								got_frame = true;
								break;

							// 256 level colour map
							case 4:
								byte[] b_ncols256 = new byte[4];
                               	sR.Read(b_ncols256, 0, b_ncols256.Length);

								// Same layout as the 64-level map, but the entries are already
								// 8-bit, so they are not scaled.
								int n_cols256 = b_ncols256[3];
				                if (n_cols256==0)
				                    n_cols256=256;

				                b_data = new byte[n_cols256*3];
             					sR.Read(b_data, 0,b_data.Length);
             					int ptr256 = 0;

             					for(int c=0; c<n_cols256; c++)
                	     		{
                					int r = b_data[ptr256];
                					int g = b_data[ptr256+1];
                					int b = b_data[ptr256+2];

                			    	ptr256 += 3;

                	     			CMAP[c] = (unchecked((int)0xff000000) + (r<<16) + (g<<8) + b);
                	     		}

								break;

							// byte run
							case 15:
								b_data = new byte[ch_len];
             					sR.Read(b_data, 0,b_data.Length);
             					int ptr1 = 0;
								for(int yy=0; yy<bmhd_h && ptr1<b_data.Length; yy++)
								{
								    int xx=0;
								    // Each line starts with a byte that is skipped; decoding
								    // instead runs until xx reaches the width.
								    ptr1++;		// packet count, not used
									do
									{
										if (ptr1 >= b_data.Length)
											break;
        								// Signed count: a positive value repeats the next byte, a
        								// negative one copies that many literal bytes. A count of
        								// 3 followed by 9 paints three pixels of 9. A count of
        								// zero reads nothing and moves on to the next count.
        								int sk = (sbyte)b_data[ptr1++];
										if (sk>0)
										{
											if (ptr1 >= b_data.Length)
												break;
  	                                 		int co = b_data[ptr1++];
											for(int cnp=0; cnp<sk && xx<bmhd_w; cnp++)
											{
	                                         	to[xx,yy] = co;
	                                            xx++;
											}
								       	}
							       		else
							       		{
					       					sk = -sk;
							       			for(int cnp=0;cnp<sk && ptr1<b_data.Length && xx<bmhd_w;cnp++)
							       			{
      	                                 			int co = b_data[ptr1++];
		                                         	to[xx,yy] = co;
	                                            	xx++;
							       			}
							       		}
      								} while (xx<bmhd_w);
								}
								got_frame = true;
								break;

							// raw pixels
							case 16:
								b_data = new byte[ch_len];
            					sR.Read(b_data, 0,b_data.Length);
            					int ptr2 = 0;
                   	     		// A raw chunk holds one byte per pixel, row after row; a short
                   	     		// payload leaves the remaining pixels as they were.
                   	     		for(int yy=0; yy<bmhd_h; yy++)
                   	     		{
         							for(int xx=0; xx<bmhd_w && ptr2<b_data.Length; xx++)
         							{
		                   	     	int co = b_data[ptr2];
                   	     			to[xx, yy] = co;
                    						ptr2++;
                   	     			}
                   	     		}
								got_frame = true;
								break;

							default:
								Console.WriteLine(ch_type + ". Unknown Chunk [" + ch_size +"]");
								break;
						}

						// the next chunk starts where this one's size says, whatever of it was read,
						// such as a colour chunk's later packets or pad byte
						sR.Seek(ch_end, SeekOrigin.Begin);
					}

					// A frame whose chunks only change the palette is not redrawn; the new palette
					// shows with the next pixel chunk.
					if (got_frame)
					{
        				int ptr = 0;
               	     	for(int y=0; y<bmhd_h; y++)
               	     	{
     						for(int x=0; x<bmhd_w; x++)
     						{
	                        	int v = to[x, y];
	                        	// Each index goes through the current palette, so a palette chunk
	                        	// earlier in the same frame already applies.
	                        	int n = CMAP[v];
	                         	rgb[ptr] = n;
	                            ptr++;
     						}
            			}

                    	System.Drawing.Imaging.BitmapData bitmapdata;
                    	// A new Bitmap defaults to 32-bit ARGB, four bytes per pixel with no row
                    	// padding, so the int array can be copied straight into its memory.
                    	bitmapdata = bmp.LockBits(pRect, System.Drawing.Imaging.ImageLockMode.ReadWrite, bmp.PixelFormat);
                    	IntPtr pNative = bitmapdata.Scan0;
                    	Marshal.Copy(rgb, 0, pNative, rgb.Length);
                    	bmp.UnlockBits(bitmapdata);

                    	frame.show_frame(bmp);
					}

    				do
					{
						  // Waits one frame interval, then keeps waiting while paused. Stop is
						  // checked after each wait: it leaves this loop, and the check below then
						  // leaves the frame loop.
						  Thread.Sleep(1000/bmhd_fps);
						   if (frame.stop_playback)
						   {
							   Console.WriteLine("Stopping FLIC Playback...");
							   break;
						   }
					} while (frame.pause_playback);

					if (frame.stop_playback)
					    break;
				}
				// The frames shown are copies, so the worker's own bitmap is released here.
				bmp.Dispose();
                frame.set_play_button();
                sR.Close();
    			}
      	    }
		}
		catch (IOException ex)
		{
		  Console.WriteLine("FLC : Problem loading the file!");
		  Console.WriteLine(ex);
		}
    }
}
