/*
 * Plays a Cybiko video file. init reads a big-endian header holding the size, frame count and
 * frame rate. run reopens the file, skips the same 30 header bytes and decodes each frame through
 * a Cvd1 into a packed 2-bit image, which is painted into a 32-bit bitmap for the View. The packed
 * buffer lives across frames, so delta frames patch the previous picture. Pause, stop and the play
 * button are handled through the View's flags, as in AVI playback.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

public class Cvc {
	
	/// <summary>
	/// Fixed at 2 bits per pixel, so four pixels fit in each byte.
	/// </summary>
	const	int		bmhd_d = 2;
	public	const	string bmhd_type = "Cybiko Video";
	public	const	string bmhd_comp = "CVD1";
	public	bool    has_stopped;
	public	int		bmhd_w;							// Width
	public	int		bmhd_h;							// Height
	int				bmhd_frames;					// Frames
	int				bmhd_fps;						// FPS
	string			fn;
	View			frame;

	int swp( byte a, byte b, byte c, byte d ) {
		
		return ( a + (b<<8) + (c<<16) + (d<<24) );
	}
	
	int byte_swap( byte a, byte b ) {
		
		return ( a + (b<<8) );
	}
	
	/// <summary>
	/// Returns false for a missing file, a zero width or height, or a pixel count past int range.
	/// The first 12 bytes are skipped unread.
	/// </summary>
	public bool init( string filename, View parent ) {
		
		bool retval = true;
		
		fn = filename;
		frame = parent;
		
		if ( File.Exists(fn) ) {
			
			using ( Stream inp = File.OpenRead(fn) ) {
				
				byte[]	buf0 = new byte[12];
				
				inp.Read( buf0, 0, buf0.Length );
				
				byte[]	bufx = new byte[18];
				
				inp.Read( bufx, 0, bufx.Length );
				
				// Header fields are big-endian: byte_swap(b5, b4) takes byte 4 as the high byte,
				// so bytes 01 40 give 320. The frame count is a 32-bit big-endian value at bytes 8
				// to 11.
				bmhd_w      = byte_swap ( bufx[5], bufx[4] );
				bmhd_h      = byte_swap ( bufx[7], bufx[6] );
				bmhd_frames = swp ( bufx[11], bufx[10], bufx[9], bufx[8] );
				bmhd_fps    = byte_swap ( bufx[13], bufx[12] );
				
				Console.WriteLine /* TEST! */( "*Res: " + bmhd_w + " x " + bmhd_h );
				Console.WriteLine /* TEST! */( "*Frames: " + bmhd_frames + " @ " + bmhd_fps + " fps" );
				
				if ( bmhd_w == 0 || bmhd_h == 0 || (long) bmhd_w * bmhd_h > int.MaxValue ) {
					retval = false;
				}
			}
		}
		
		else {
			retval = false;
		}
		
		return ( retval );
	}
	
	public void run() {
		
		if ( File.Exists(fn) ) {
			
			using ( Stream inp = File.OpenRead(fn) ) {
				
				byte[]	buf0 = new byte[12];
				
				inp.Read( buf0, 0, buf0.Length );
				
				byte[]	bufx = new byte[18];
				
				inp.Read( bufx, 0, bufx.Length );
				
				// A zero rate would make the frame wait divide by zero, so 7 fps is used instead.
				if ( bmhd_fps == 0 ) {
					bmhd_fps = 7;
					Console.WriteLine ( "FPS forced : " + bmhd_fps );
				}
				
				frame.info_w = bmhd_w;
				frame.info_h = bmhd_h;
				frame.info_d = bmhd_d;
				frame.info_type = bmhd_type;
				frame.info_comp = bmhd_comp;
				frame.info_frames = bmhd_frames;
				frame.info_fps = bmhd_fps;
				
				//*****************************************
				//*  Run Animation Loop!
				//*****************************************
				
				Cvd1 cvd1 = new Cvd1 ();
				
				cvd1.direct_init ( bmhd_w, bmhd_h );
				
				// The packed frame takes w/4 bytes per row: 160 x 100 gives 4000 bytes.
				byte[] buf_u = new byte[ ( bmhd_w / 4 ) * bmhd_h ];
				
				byte[] strbuf = new byte[6];
				
				int	size, juxl, type;
				
				byte[] buf_x;
				
				Bitmap bmp = new Bitmap( bmhd_w, bmhd_h );
		        Rectangle rect = new Rectangle( 0, 0, bmp.Width, bmp.Height );
				int[] rgb = new int[ bmhd_w * bmhd_h ];
				
				for ( int i=0; i < bmhd_frames; i++ ) {		// Frame

					// Each frame starts with a six-byte header of three big-endian 16-bit values.
					// The size bytes that follow are always read, whatever the type, so the next
					// header stays aligned.
					inp.Read( strbuf, 0, strbuf.Length );
					
					juxl = byte_swap ( strbuf[1], strbuf[0] );
					size = byte_swap ( strbuf[3], strbuf[2] );
					type = byte_swap ( strbuf[5], strbuf[4] );
					buf_x = new byte[size];
					
					inp.Read( buf_x, 0, buf_x.Length );
					
					// Types outside 0 to 3 leave buf_u and cvd1.rgb unchanged, so the last image
					// is shown again.
					if ( type >= 0 && type <= 3 ) {
						
						switch ( type ) {
							
							case 0:		// Uncompressed
								{
								Console.WriteLine /* TEST! */ ( "Type: 0. Uncompressed" );
								
								// Raw data is copied up to the length of the shorter buffer.
								Array.Copy( buf_x, buf_u, Math.Min( buf_x.Length, buf_u.Length ) );
								
								break;
								}
								
							case 1:		// RLE
								{
								Console.WriteLine /* TEST! */ ( "Type: 1. RLE" );
								
								cvd1.rle_cv1 ( buf_x, buf_u );
							
								break;
								}
								
							case 2:		// Compressed
								{
								Console.WriteLine /* TEST! */ ( "Type: 2. Delta" );
								
								cvd1.dec1_cv1 ( buf_x, buf_u );
								
								break;
								}
								
							case 3:		// Compressed II
								{
								Console.WriteLine /* TEST! */ ( "Type: 3. Delta II" );
								
								cvd1.dec2_cv1 ( buf_x, buf_u );
								
								break;
								}
						}
						
						// Expands the packed buf_u into the 32-bit pixels in cvd1.rgb.
						cvd1.cydraw ( buf_u );
					}
					
					Array.Copy( cvd1.rgb, rgb, cvd1.rgb.Length );
					
			        BitmapData bmpData = bmp.LockBits( rect, ImageLockMode.ReadWrite, bmp.PixelFormat );
			
			        IntPtr ptr = bmpData.Scan0;
			        System.Runtime.InteropServices.Marshal.Copy( rgb, 0, ptr, rgb.Length );
					
			        bmp.UnlockBits( bmpData );
					
					frame.show_frame( bmp );
					
					do {
						
						// Waits 1000/fps ms (142 ms at 7 fps) and repeats while paused, checking
						// stop after each wait.
						System.Threading.Thread.Sleep ( 1000/bmhd_fps );
						
						if ( frame.stop_playback ) {
							
							Console.WriteLine ( "Stopping CVC Playback..." );
							break;
						}
						
					} while ( frame.pause_playback );
					
					if ( frame.stop_playback ) {
						break;
					}
				
				}
				
				// The frames shown are copies, so the worker's own bitmap is released here.
				bmp.Dispose();
				
				frame.set_play_button();
				
				Console.WriteLine ( "Finished CVC Playback!" );
			}
		}
	}
}
