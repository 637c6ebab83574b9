/*
 * Decodes Cybiko 2-bit grayscale images, either from a cvim file through load, or frame by frame
 * for video through direct_init and the public decoders. Every path ends in cydraw, which expands
 * the packed bytes into the public rgb array of opaque ARGB pixels. rgb must be allocated first,
 * by load or direct_init, for the same width and height that cydraw uses.
 */
using System;
using System.IO;
public class Cvd1 {
	
	public	const	string bmhd_type = "Cybiko Video Image";
	
	// public fields : ~
    					/* Header */	// Cybiko Video
	public	int		bmhd_w;			// Width
	public	int		bmhd_h;			// Height
	public	int		bmhd_d = 2;		// Depth ( 2 ) = Always Swap
	public	string	bmhd_comp = "";	// Compression type
	
	public	int[]	rgb;
	
	
	/// <summary>
	/// Builds a 16-bit value with a as the low byte. Callers pass the bytes reversed to read
	/// big-endian fields.
	/// </summary>
	public static int byte_swap( byte a, byte b ) {
		
		return ( a + (b<<8) );
	}
	
	/// <summary>
	/// Each byte holds four pixels, and its lowest two bits go to the rightmost pixel of the group.
	/// Byte 0x1B (00 01 10 11) gives white, light grey, dark grey and black from left to right.
	/// Only w/4 bytes are read per row, so when the width is not a multiple of 4 the trailing
	/// columns are left as they were.
	/// </summary>
	public void cydraw( byte[] ina ) {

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
					// Adding 0xFF000000 sets full alpha, since the palette values carry no alpha
					// bits.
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
	
	/// <summary>
	/// Returns false for a missing file, a wrong magic or an oversized image. It returns true for
	/// any other header, even when the compression code matches no case and rgb stays all zeros.
	/// </summary>
	public bool load ( string fn ) {
		
		bool	retval = false;
		
		if ( File.Exists(fn) ) {
			
			using ( Stream inp = File.OpenRead(fn) ) {
				
				// The 20-byte header holds the magic at 0, width and height as big-endian 16-bit
				// values at 4 and 6, the compression code at 12, four bytes at 14 and the data
				// length at 18.
				byte[]	bufh = new byte[0x14];
				
				inp.Read( bufh, 0, bufh.Length );
				
				string test1;
				
				test1 = ( (char) bufh[0] ).ToString() +
						( (char) bufh[1] ).ToString() +
						( (char) bufh[2] ).ToString() +
						( (char) bufh[3] ).ToString();
				
				if ( ! test1.Equals ( "cvim" ) ) {
					Console.WriteLine ( "Incorrect CVI header..." );
					return ( retval );
				}
				
				bmhd_w = byte_swap ( bufh[5], bufh[4] );
				bmhd_h = byte_swap ( bufh[7], bufh[6] );
				
				if ( (long) bmhd_w * bmhd_h > int.MaxValue ) {
					Console.WriteLine ( "Incorrect CVI header..." );
					return ( retval );
				}
				
				rgb = new int[bmhd_w*bmhd_h];

				test1 = ( (char) bufh[8] ).ToString() +
						( (char) bufh[9] ).ToString() +
						( (char) bufh[10] ).ToString() +
						( (char) bufh[11] ).ToString();
				
				int comp_ = byte_swap ( bufh[13], bufh[12] );
				
				Console.WriteLine ( "Res: " + bmhd_w + " x " + bmhd_h );
				
				byte[]	bufp = new byte[4];
				
				bufp[0] = bufh[14];
				bufp[1] = bufh[15];
				bufp[2] = bufh[16];
				bufp[3] = bufh[17];
				
				int bytes_ = byte_swap ( bufh[19], bufh[18] );
				
				Console.WriteLine ( "Bytes: " + bytes_ );
				
				// Fetch data
				
				byte[] buf_x = new byte[bytes_];
				
				inp.Read( buf_x, 0, buf_x.Length );
				
				inp.Close();
				
				byte[] buf_y = new byte[bmhd_w*bmhd_h];
				
				// Decode based on type
				
				switch ( comp_ ) {
					
					// Uncompressed
					
					case 0: {
						
						bmhd_comp = "Uncompressed";
						
						Console.WriteLine ( bmhd_comp );
						
						Array.Copy( buf_x, buf_y, Math.Min( buf_x.Length, buf_y.Length ) );
						cydraw ( buf_y );
						
						break;
					}
					
					// Run length encoded
					
					case 1: {
						
						bmhd_comp = "Run Length Encoded";
						
						Console.WriteLine ( bmhd_comp );
						
						rle_cv1 ( buf_x, buf_y );
						cydraw ( buf_y );
						
						break;
					}
					
					// Differential
					
					case 2: {
						
						bmhd_comp = "Delta";
						
						Console.WriteLine ( bmhd_comp );
						
						// Existing no difference case
						
						for ( int i=0; i < buf_y.Length; i++ ) {
							// Delta data only patches bytes, so the image starts filled with
							// header byte 14.
							buf_y[i] = bufp[0];
						}
						
						dec1_cv1 ( buf_x, buf_y );
						cydraw ( buf_y );
						
						break;
					}
					
					// Differential II
					
					case 3: {
						
						bmhd_comp = "Delta II";
						
						Console.WriteLine ( bmhd_comp );
						
						dec2_cv1 ( buf_x, buf_y );
						cydraw ( buf_y );
						
						break;
					}
					
				}

				
				retval = true;

			}

		}
		
		return ( retval );
	}
	
	public void direct_init ( int w, int h ) {
		
		bmhd_h = h;
		bmhd_w = w;
		
		rgb = new int[ w * h ];
	}
	
	/// <summary>
	/// Reads pairs of count and value: 03 AA writes three 0xAA bytes. A trailing odd byte is
	/// ignored, and output stops at the end of outa.
	/// </summary>
	public void rle_cv1 ( byte[] inp, byte[] outa ) {
		
		int count;
		byte value;
		int outb = 0;
		
		for ( int i=0; i + 1 < inp.Length; i += 2 ) {
			
			count =  inp[i];
			value = inp[i+1];
			
			for ( int n=0; n < count && outb < outa.Length; n++ ) {
				outa[outb] = value;
				outb++;
			}
		}
		
	}
	
	/// <summary>
	/// Reads signed control bytes. A negative count skips that many output bytes and keeps what is
	/// there (0xFB skips 5). A positive count repeats the next byte, so 04 7F writes four 0x7F
	/// bytes. A count of 0 still consumes one byte.
	/// </summary>
	public void dec1_cv1 ( byte[] inp, byte[] outa ) {
		
		int	count;
		int	in_p  = 0;
		int	out_p = 0;
		
		while ( in_p < inp.Length ) {
			
			count = unchecked ( (sbyte) inp[in_p] );
			in_p++;
			
			if ( count < 0 ) {
				out_p -= count;
				continue;
			}
			
			for ( int n=0; n < count && out_p < outa.Length && in_p < inp.Length; n++ ) {
				
				// Overwrite unchanged pixels
				
				outa[out_p] = inp[in_p];
				out_p++;
			}
			
			in_p++;
		}
	}
	
	/// <summary>
	/// Works like dec1_cv1, except that a positive count copies that many following literal bytes:
	/// 03 11 22 33 writes 11 22 33.
	/// </summary>
	public void dec2_cv1 ( byte[] inp, byte[] outa ) {
		
		int	count;
		int	in_p  = 0;
		int	out_p = 0;
		
		while ( in_p < inp.Length ) {
			
			count = unchecked ( (sbyte) inp[in_p] );
			in_p++;
			
			if ( count < 0 ) {
				out_p -= count;
				continue;
			}
			
			for ( int n=0; n < count && out_p < outa.Length && in_p < inp.Length; n++ ) {
				
				// Overwrite unchanged pixels
				
				outa[out_p] = inp[in_p];
				out_p++;
				in_p++;		// Difference!
			}
		}
	}
	
}
