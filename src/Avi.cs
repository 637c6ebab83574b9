/*
 * Reads a RIFF AVI file in two passes that share fn, frame and the bmhd fields. init walks the
 * header chunks up to the movi list to get the video width, height and depth, and fails when the
 * file is missing, when a video stream names a handler other than msvc or "dib ", or when no
 * positive size was found. run needs the fn and frame that init stores. It repeats the walk, also
 * reading the frame count and frame rate, and copies these values to the View's info fields. It
 * then plays the movi chunks, turning each video frame into a 32-bit ARGB bitmap, until the frames
 * run out or the View sets stop_playback.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

public class Avi {
	/// <summary>
	/// Width, height and depth are filled from the bitmap header in a video stream's strf chunk.
	/// Both init and run overwrite them.
	/// </summary>
	public int		bmhd_w;							// Width
	public int		bmhd_h;							// Height
	public int		bmhd_d;							// Depth
	/// <summary>
	/// Only run sets this, from offset 16 of the main avih header. It is the upper bound of the
	/// playback loop.
	/// </summary>
	int			bmhd_frames;					// Frames
	/// <summary>
	/// Only run sets this, from a video stream header, and there it is clamped to at least 1. It is
	/// the divisor of the per-frame sleep.
	/// </summary>
	int			bmhd_fps;						// FPS
	string		bmhd_type = "Microsoft AVI"; 	// Digital medium type
	
	string		fn;
	View		frame;
	
	/// <summary>
	/// Builds a little-endian 32-bit value with the first byte lowest: bytes 10 27 00 00 (hex) give
	/// 10000. A top byte of 0x80 or more gives a negative result.
	/// </summary>
	int swp( byte a, byte b, byte c, byte d ) {
		
		return ( a + (b<<8) + (c<<16) + (d<<24) );
	}
	
	/// <summary>
	/// Builds a 16-bit little-endian value: bytes 18 00 give 24.
	/// </summary>
	int byte_swap( byte a, byte b ) {
		
		return ( a + (b<<8) );
	}
	
	/// <summary>
	/// True when size bytes can still be read from the current position. A negative size, as swp
	/// gives for a top byte of 0x80 or more, fails the test.
	/// </summary>
	bool fits( Stream inp, int size ) {
		
		return ( size >= 0 && size <= inp.Length - inp.Position );
	}
	
	public bool init( string filename, View parent ) {
		
		bool retval = true;
		
		fn = filename;
		frame = parent;
		
		if ( File.Exists(fn) ) {
			
			using ( Stream inp = File.OpenRead(fn) ) {
			
			// Main Variables
			bool	done = false;
			string	test = "";
			byte[]	buf4 = new byte[4];
			int		size = 0;
			
			// Skips the 12-byte RIFF header (the RIFF tag, the file size and the form type), so
			// the first read lands on the first top-level chunk.
			inp.Seek ( 12, SeekOrigin.Current );
			
			string	fcc = "";
			
			do {
				
				// ~~ Process FOURCC ~~
				
				inp.Read( buf4, 0, buf4.Length );
				test = ( (char) buf4[0] ).ToString() +
					   ( (char) buf4[1] ).ToString() +
					   ( (char) buf4[2] ).ToString() +
					   ( (char) buf4[3] ).ToString();
				
				// A LIST header is 12 bytes: tag, size and list type. Only that header is
				// consumed, so the loop goes on to walk the list's own chunks in place rather than
				// skipping the list.
				if ( test.Equals("LIST") ) {
					
					// +++++ LIST +++++
					
					byte[]	buf8 = new byte[8];
					
					inp.Read( buf8, 0, buf8.Length );
					size = swp( buf8[0], buf8[1], buf8[2], buf8[3] );
					
					test = ( (char) buf8[4] ).ToString() +
						   ( (char) buf8[5] ).ToString() +
						   ( (char) buf8[6] ).ToString() +
						   ( (char) buf8[7] ).ToString();
					
					switch ( test ) {
						
						case "movi":
							Console.WriteLine( "* Movie List!" );
							// Stops at the movi list so the header walk never reads frame data.
							done = true;	// EXIT!
							break;
						case "hdrl":
							Console.WriteLine( "* Header List" );
							break;
						case "strl":
							Console.WriteLine( "* Stream List" );
							break;
						default:
							Console.WriteLine( "* Unknown List " + test );
							break;
					}
				}
				else {
					
					// +++++ CHUNK ++++++
					
					byte[]	buf4B = new byte[4];
					
					inp.Read( buf4B, 0, buf4B.Length );
					size = swp( buf4B[0], buf4B[1], buf4B[2], buf4B[3] );
					
					// The 8-byte chunk header has been consumed at this point. Each case then
					// reads or skips the chunk's data before the pad skip below.
					switch ( test ) {
						
						case "avih": {			// Main Header
							
							// This pass consumes the 56 bytes of avih and uses none of them.
							byte[]	buf56 = new byte[56];
							inp.Read( buf56, 0, buf56.Length );
							
							break;
						}
						
						case "strh": {			// Stream Header
							
							byte[]	buf56 = new byte[56];
							
							inp.Read( buf56, 0, buf56.Length );
							
							// The first four bytes of strh are the stream type and the next four
							// are the handler. The type is kept in fcc so the strf that follows
							// knows whether it describes video.
							fcc = ( (char) buf56[0] ).ToString() +
								  ( (char) buf56[1] ).ToString() +
								  ( (char) buf56[2] ).ToString() +
								  ( (char) buf56[3] ).ToString();
							
							string cc;
							
							cc = ( (char) buf56[4] ).ToString() +
							     ( (char) buf56[5] ).ToString() +
							     ( (char) buf56[6] ).ToString() +
							     ( (char) buf56[7] ).ToString();
							
							// Lowercased so upper-case handler codes match too. "dib " keeps its
							// trailing space.
							cc = cc.ToLower();
							
							// Only video streams are checked, so audio or other streams never make
							// init fail.
							if ( fcc.Equals("vids") && ! ( cc.Equals("msvc") || cc.Equals("dib " ) ) ) {
								retval = false;
							}
							
							break;
						}
						
						case "strf": {			// Stream Format

							Console.WriteLine( "+ Stream Format" );
							
							// A size past the end of the file, or a negative one, is turned into 0
							// so the panic exit below ends the walk.
							if ( ! fits( inp, size ) ) {
								size = 0;
								break;
							}
							
							// The buffer is at least 16 bytes so offsets 4 to 15 can be indexed
							// even for a short chunk. Bytes past size stay zero.
							byte[]	bufx = new byte[ Math.Max( size, 16 ) ];
							
							inp.Read( bufx, 0, size );
							
							if ( fcc.Equals( "vids" ) ) {
								
								// Width is at offset 4 and height at 8 (both 32-bit), and the bit
								// count is at 14 (16-bit) of the bitmap info header.
								bmhd_w = swp( bufx[4], bufx[5], bufx[6], bufx[7] );
								bmhd_h = swp( bufx[8], bufx[9], bufx[10], bufx[11] );
								bmhd_d = byte_swap( bufx[14], bufx[15] );
								
								Console.WriteLine( "  Size: "+ bmhd_w + " x " + bmhd_h + " x " + bmhd_d );
							}
							else {
								Console.WriteLine( "  Ignoring: " + fcc ); // Debug, for remove codecs
							}
							
							break;
						}
						
						case "JUNK": {			// Null Chunk
							inp.Seek( size, SeekOrigin.Current );
							break;
						}
						
						default: {
							inp.Seek( size, SeekOrigin.Current );
							break;
						}
					}
					
					// Chunk data is padded to an even length
					inp.Seek( size & 1, SeekOrigin.Current );
				}
				
				// Any list or chunk whose size is 0 ends the walk, including a real empty chunk
				// and one zeroed by the strf check.
				if ( size == 0 ) {	// Panic Exit! File's cut short or altered
					
					Console.WriteLine( "Panic Exit!" );
					done = true;
				}
				
			} while ( ! done );
			
			// Without a video strf the width stays 0, so init reports failure.
			if ( bmhd_w <= 0 || bmhd_h <= 0 ) {
				retval = false;
			}
			
			inp.Close();
			}
		}
		
		else {
			retval = false;
		}
		
		return ( retval );
	}
	
	/// <summary>
	/// The second pass gathers everything the View shows and then plays the frames. An IOException
	/// is caught and logged, and the play button is still restored.
	/// </summary>
	public void run() {
		
		try {
			
			Console.WriteLine( "Started Avi!" );
			
			if ( File.Exists(fn) ) {
				
				using ( Stream inp = File.OpenRead(fn) ) {
				
				// Main Variables
				bool	done = false;
				string	test = "";
				string	comp = "";
				byte[]	buf4 = new byte[4];
				int		size = 0;
				
				inp.Seek ( 12, SeekOrigin.Current );
				
				string	fcc = "";
				
				do {
					
					// ~~ Process FOURCC ~~
					
					inp.Read( buf4, 0, buf4.Length );
					test = ( (char) buf4[0] ).ToString() +
						   ( (char) buf4[1] ).ToString() +
						   ( (char) buf4[2] ).ToString() +
						   ( (char) buf4[3] ).ToString();
					
					Console.WriteLine( test );
					
					if ( test.Equals("LIST") ) {
					
						// +++++ LIST +++++
						
						byte[]	buf8 = new byte[8];
						
						inp.Read( buf8, 0, buf8.Length );
						size = swp( buf8[0], buf8[1], buf8[2], buf8[3] );
						
						test = ( (char) buf8[4] ).ToString() +
							   ( (char) buf8[5] ).ToString() +
							   ( (char) buf8[6] ).ToString() +
							   ( (char) buf8[7] ).ToString();
						
						Console.WriteLine ( "List : " + test );
						
						switch ( test ) {
							
							case "movi":
								Console.WriteLine( "Movie List!" );
								done = true;	// EXIT!
								break;
							case "hdrl":
								Console.WriteLine( "Header List" );
								break;
							case "strl":
								Console.WriteLine( "Stream List" );
								break;
							default:
								Console.WriteLine( "Unknown List " + test );
								break;
						}
					}
					else {
						
						// +++++ CHUNK ++++++
						
						byte[]	buf4B = new byte[4];
						
						inp.Read( buf4B, 0, buf4B.Length );
						size = swp( buf4B[0], buf4B[1], buf4B[2], buf4B[3] );
						
						switch ( test ) {
						
							case "avih": {			// Main Header
								
								Console.WriteLine( "+ Avi Header" );
								
								byte[]	buf56 = new byte[56];
								inp.Read( buf56, 0, buf56.Length );
								
								// Offset 16 of the main header holds the total frame count.
								bmhd_frames = swp( buf56[16], buf56[17], buf56[18], buf56[19] );
								Console.WriteLine( "  Frames: "+ bmhd_frames );
								
								break;
							}
							
							case "strh": {			// Stream Header
								
								Console.WriteLine( "+ Stream Header" );
								
								byte[]	buf56 = new byte[56];
								
								inp.Read( buf56, 0, buf56.Length );
								
								fcc = ( (char) buf56[0] ).ToString() +
									  ( (char) buf56[1] ).ToString() +
									  ( (char) buf56[2] ).ToString() +
									  ( (char) buf56[3] ).ToString();
								
								// Only a video stream header sets comp and the rate, so later
								// audio stream headers leave them unchanged.
								if ( fcc.Equals("vids") ) {
								
									comp = ( (char) buf56[4] ).ToString() +
										   ( (char) buf56[5] ).ToString() +
										   ( (char) buf56[6] ).ToString() +
										   ( (char) buf56[7] ).ToString();
									
									comp = comp.ToLower();
									
									Console.WriteLine ( "  Format: [" + comp + "]" );
									
									int scale, rate;
									
									// Scale is at offset 20 and rate at 24. Frames per second is
									// rate/scale in whole numbers: 15000/1000 gives 15, and 1/2
									// gives 0, which is then raised to 1.
									scale = swp( buf56[20], buf56[21], buf56[22], buf56[23] );
									rate  = swp( buf56[24], buf56[25], buf56[26], buf56[27] );
									
									// A rate under 1 fps, or an unset rate or scale, plays at 1 fps
									bmhd_fps = scale > 0 ? rate / scale : 0;
									if ( bmhd_fps < 1 ) {
										bmhd_fps = 1;
									}
									
									Console.WriteLine ( "  Rate: " + rate + " / " + scale
														+ " [" + bmhd_fps + "]" );
								}
								else {
									Console.WriteLine( "  Ignoring: " + fcc ); // Debug, for remove codecs
								}
								
								break;
							}
							
							case "strf": {			// Stream Format
	
								Console.WriteLine( "+ Stream Format" );
								
								if ( ! fits( inp, size ) ) {
									size = 0;
									break;
								}
								
								byte[]	bufx = new byte[ Math.Max( size, 16 ) ];
								
								inp.Read( bufx, 0, size );
								
								if ( fcc.Equals( "vids" ) ) {
									
									bmhd_w = swp( bufx[4], bufx[5], bufx[6], bufx[7] );
									bmhd_h = swp( bufx[8], bufx[9], bufx[10], bufx[11] );
									bmhd_d = byte_swap( bufx[14], bufx[15] );
									
									Console.WriteLine( "  Size: "+ bmhd_w + " x " + bmhd_h + " x " + bmhd_d );
								}
								else {
									Console.WriteLine( "  Ignoring: " + fcc ); // Debug, for remove codecs
								}
								
								break;
							}
							
							case "JUNK": {			// Null Chunk
								Console.WriteLine( "+ Junk" );
								inp.Seek( size, SeekOrigin.Current );
								break;
							}
							
							default: {
								Console.WriteLine( "+ Unknown " + test + " Size:" + size );
								inp.Seek( size, SeekOrigin.Current );
								break;
							}
						}
						
						// Chunk data is padded to an even length
						inp.Seek( size & 1, SeekOrigin.Current );
					}
					
					if ( size == 0 ) {	// Panic Exit! File's cut short or altered
						
						Console.WriteLine( "Panic Exit!" );
						done = true;
					}
					
				} while ( ! done );
				
				// The header values reach the View before any frame is shown.
				frame.info_w = bmhd_w;
				frame.info_h = bmhd_h;
				frame.info_d = bmhd_d;
				frame.info_type = bmhd_type;
				frame.info_comp = comp;
				frame.info_frames = bmhd_frames;
				frame.info_fps = bmhd_fps;
				
				//*****************************************
				//*  Run Animation Loop!
				//*****************************************
				
				int type = -1;
				
				// Only these two handler and depth pairs play. Any other combination leaves type
				// at -1.
				if ( comp.Equals( "dib " ) && bmhd_d == 24 ) {
					type = 0;	// DIB 24-bit
				}
				
				if ( comp.Equals( "msvc" ) && bmhd_d == 16 ) {
					type = 1;	// MSVC 16-bit
				}
				
				// Rejects sizes whose w*h*3 exceeds int range. The product is computed in long so
				// the test itself does not wrap.
				if ( bmhd_w <= 0 || bmhd_h <= 0 || (long) bmhd_w * bmhd_h * 3 > int.MaxValue ) {
					type = -1;
				}
				
				if ( type == -1 ) {
					
					Console.WriteLine( "Unsupported compression or depth!" );
				}
				
				else {
					
					byte[] strbuf = new byte[8];
					// Replaced only when a chunk size differs from the last one, so one array is
					// reused across frames of equal size.
					byte[] buf_x = new byte[1];	// Just need it
					Msvc msvc = new Msvc();
						   msvc.direct_init ( bmhd_w, bmhd_h );
					// Holds one ARGB int per pixel in row order. It keeps its content between
					// frames, so a frame that is not decoded redraws the previous picture.
					int [] rgb = new int[ bmhd_w * bmhd_h ];
					
					// Create initial ( blank ) bitmap, patch bitmap details to form
					
					Bitmap bmp = new Bitmap( bmhd_w, bmhd_h );
			        // Bitmap(w, h) uses 32-bit ARGB, one int per pixel with no row gaps, so rgb is
			        // copied in a single block.
			        Rectangle rect = new Rectangle( 0, 0, bmp.Width, bmp.Height );
					
					// Only video chunks count as frames. The loop ends early when the header read
					// comes up short, when a chunk is larger than the rest of the file, or on
					// stop.
					for ( int i=0; i < bmhd_frames; i++ ) {		// Frame

						// Each movi chunk starts with an 8-byte header: a four-character id
						// followed by a little-endian size.
						if ( inp.Read( strbuf, 0, strbuf.Length ) < strbuf.Length ) {
							break;
						}
						
						size = swp( strbuf[4], strbuf[5], strbuf[6], strbuf[7] );
						
						if ( size > inp.Length - inp.Position ) {
							break;
						}
						
						// Video frames are ##db or ##dc; sound and other chunks are skipped, uncounted
						if ( ! ( strbuf[2] == 'd' && ( strbuf[3] == 'b' || strbuf[3] == 'c' ) ) ) {
							// Skips the data and its pad byte. i-- keeps a non-video chunk, nested
							// LIST included, from using up a frame.
							inp.Seek( size + ( size & 1 ), SeekOrigin.Current );
							i--;
							continue;
						}
						
						// An empty video chunk leaves the screen unchanged, but the wait below
						// still runs, so the timing holds.
						if ( size > 0 ) {	// Always redraw, just not new data!
							
							if ( size != buf_x.Length ) {
								buf_x = new byte[ size ];
							}
							
							inp.Read( buf_x, 0, buf_x.Length );
							inp.Seek( size & 1, SeekOrigin.Current );
							
							int n=0, r;
							
							switch ( type ) {
							
								case	0: {	// Direct DIB Plug... (FLIP VERT)
									
									// Each row is padded to a multiple of 4 bytes
									int stride = ( bmhd_w*3 + 3 ) / 4 * 4;
									
									// A chunk too small for a whole image is not decoded, so rgb
									// keeps the previous frame.
									if ( buf_x.Length < stride * bmhd_h ) {
										break;
									}
									
									for ( int y=0; y < bmhd_h; y++ ) {
										// Stored rows run bottom-up, so output row y reads stored
										// row h-1-y. For example, with h=4 the first output row
										// starts at 3*stride, and w=10 gives 30 bytes, rounded up
										// to a stride of 32.
										r = ( bmhd_h - 1 - y ) * stride;
										
										for ( int x=0; x < bmhd_w; x++ ) {
											
											// Stored bytes are blue, green, red. They are packed
											// here as opaque 0xAARRGGBB.
											rgb[n] = unchecked ( (int)0xFF000000 ) + ( buf_x[r+2] << 16 ) + ( buf_x[r+1] << 8 ) + buf_x[r];
											
											r += 3;
											n++;
										}
									}
									
									break;
								}
								
								case	1: {	// MSVC
									
									// Passes the chunk and rgb to the Msvc object, which
									// direct_init set up with the frame size.
									msvc.decode_msvc( buf_x, rgb, bmhd_w, bmhd_h );
									
									break;
								}
							 }
							
					        // Copies the ints straight into the locked bitmap memory. UnlockBits
					        // must run before the bitmap is handed to the View.
					        BitmapData bmpData = bmp.LockBits( rect, ImageLockMode.ReadWrite, bmp.PixelFormat );
					
					        IntPtr ptr = bmpData.Scan0;
					        System.Runtime.InteropServices.Marshal.Copy( rgb, 0, ptr, rgb.Length );
							
					        bmp.UnlockBits( bmpData );
							
							frame.show_frame( bmp );
						}
						
						do {
							
							// Waits one frame time, for example 1000/15 = 66 ms, and keeps waiting
							// in such steps while paused. Stop is checked after each wait.
							System.Threading.Thread.Sleep ( 1000/bmhd_fps );
							
							if ( frame.stop_playback ) {
								Console.WriteLine ( "Stopping AVI Playback..." );
								break;
							}
							
						} while ( frame.pause_playback );
					
						// The inner break only ends the wait, so stop has to be tested again to
						// leave the frame loop.
						if ( frame.stop_playback ) {
							break;
						}
						
					}
					
					// The frames shown are copies, so the worker's own bitmap is released here.
					bmp.Dispose();
					
				}
				
				// Runs on every normal exit, unsupported formats included, so the View can be used
				// for playback again.
				frame.set_play_button();

				Console.WriteLine ( "Finished Avi!" );
				
				inp.Close();
				}
			}
			else {
				
				Console.WriteLine ( "AVI : File does not exist?!" );
			}
			
		} catch ( IOException e ) {
			
			Console.WriteLine( "AVI : Problem loading the file!" );
			Console.WriteLine( e );
			frame.set_play_button();
		}
	}
}
