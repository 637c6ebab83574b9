/*
 * Loads a Cybiko picture: an 8-byte header with one-byte width and height, then the pixels packed
 * four to a byte, which cydraw turns into opaque ARGB in rgb.
 */
using System;
using System.IO;

public class Cypic {
	
	public	const	string	bmhd_type = "Cybiko PIC";
	public	const	string	bmhd_comp = "Uncompressed 2bpp";
	
					// Cybiko Picture
					// public fields :
	public	int		bmhd_w;			// Width
	public	int		bmhd_h;			// Height
	public	int		bmhd_d = 2;		// Depth ( 2 ) = Always Swap
				
		public	int[]	rgb;
	
	/// <summary>
	/// Same expansion as in Cvd1: four pixels per byte, with the lowest two bits going to the
	/// rightmost pixel.
	/// </summary>
	void cydraw( byte[] ina ) {
		
		int w = bmhd_w;
		int h = bmhd_h;
		
		int cya, cyb, cyc, cyd;
		
		int[] colors = new int [] {
			0xFFFFFF,	// 00 White
			0xC0C0C0,	// 01 Light Grey
			0x606060,	// 10 Dark Grey
			0x000000,	// 11 Black
		};
		
		int n = 0;
		int pixx = 0;
		
		for ( int ih=0; ih < h ; ih++ ) {
				for ( int iw=0; iw < w/4; iw++ ) {
					
					cya  = ina[n] & 3;		// LSB Bit first
					cyb = ( ina[n] & 12 ) >> 2;
					cyc = ( ina[n] & 48 ) >> 4;
					cyd  = ( ina[n] & 192 ) >> 6;
					
					pixx = (iw*4)+3 + ( ih * bmhd_w);	// Little -> Big
					rgb[pixx] = colors[cya] + unchecked( (int) 0xFF000000 );
					pixx = (iw*4)+2 + ( ih * bmhd_w);
					rgb[pixx] = colors[cyb] + unchecked( (int) 0xFF000000 );
					pixx = (iw*4)+1 + ( ih * bmhd_w);
					rgb[pixx] = colors[cyc] + unchecked( (int) 0xFF000000 );
					pixx = (iw*4)+0 + ( ih * bmhd_w);
					rgb[pixx] = colors[cyd] + unchecked( (int) 0xFF000000 );
					
					n++;
				}
		}
		
	}
	
	public bool load ( string fn ) {
		
		bool retval = false;
		
		if ( File.Exists( fn ) ) {
			
			using ( Stream inp = File.OpenRead(fn) ) {
				
				byte[] buf0 = new byte[8];
				
				inp.Read( buf0, 0, buf0.Length );
				
				// Width and height are single bytes, so each is at most 255.
				bmhd_w = buf0[2];
				bmhd_h = buf0[3];
				
				rgb = new int[ bmhd_w * bmhd_h ];
				
				Console.WriteLine ( "Res: " + bmhd_w + " x " + bmhd_h );
				
				// With four pixels per byte, 160 x 100 needs 4000 bytes.
				int totbytes = ( bmhd_w * bmhd_h ) / 4;
				
				byte[] buf1 = new byte[ totbytes ];
				
				inp.Read ( buf1, 0, buf1.Length );
				
				inp.Close();
				
				cydraw ( buf1 );
				
				retval = true;
			}
		}
		
		return ( retval );
	}
	
	/// <summary>
	/// Sets the size and allocates rgb without reading a file.
	/// </summary>
	public void direct_init ( int w, int h ) {
		
		bmhd_h = h;
		bmhd_w = w;
		
		rgb = new int[ w * h ];
	}
}
