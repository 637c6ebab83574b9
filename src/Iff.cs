/*
 * Loads an Amiga ILBM image into rgb as 32-bit ARGB values, one per pixel, row after row. load
 * walks the IFF chunks until BODY, taking size, plane count, mask and compression from BMHD, the
 * palette from CMAP, and the HAM and half-bright flags from CAMG, and keeps them in fields for the
 * decoder. It then unpacks the body when it is PackBits compressed and calls cydraw. cydraw
 * rebuilds each pixel's value from its bit in every plane and maps it through the palette, applies
 * HAM changes, or for 24 planes takes the three channels directly. Callers read bmhd_w, bmhd_h,
 * bmhd_d and rgb after load returns true.
 */
using System;
using System.IO;

public class Iff
{
	public const String bmhd_type = "Amiga ILBM";
	public int bmhd_w;
	public int bmhd_h;
	public int bmhd_d;
	public String bmhd_comp_txt = "Compressed";
	public int[] rgb;

	/// <summary>
	/// Set by load from the CAMG flags and read by cydraw. load clears it first, so one file's mode
	/// does not carry over to the next.
	/// </summary>
	private bool HAM;

	// the colour maps for 16, 32 and 64 colour images after decompression

	private int[] my_rgb_r;
	private int[] my_rgb_g;
 	private int[] my_rgb_b;


	/**
		Performs the actual loop of the data in the body and writes to an array

	*/

	private void cydraw(byte[] from, int width, int height, int planes, int mask)
	{
	// Each row holds one line of Col_cnt bytes per plane, followed by a mask line when mask is 1.
	// Bit 7 of a byte is the leftmost of its 8 pixels, and plane p supplies bit p of the pixel's
	// value.
	int WChunk = 0;						// x position within the current scanline
	int Offset = 0;						// point at offset of main ILBM storage
	int tBCount, tB0, tB1, tB2, tB3, tB4, tB5, tB6, tB7;
	int tR = 0, tG = 0, tB =0;
	int lastR = 0, lastG = 0, lastB = 0;
	int xx;
	int [] vals = new int[8];
	int [] valsL = new int[8];
	int [] valsU = new int[8];


	// width in bytes of a scanline chunk (padded to 16-bit boundaries)
	int Col_cnt = needed(width);
	int w = byte_width(width);

	// rgb must already be width*height long, since pixels are written at y*width + x.
	for (int y=0; y<height; y++)
	{
		tBCount = Offset;		// tempBitmapping
		WChunk = 0;

		// for ham colour history
		lastR = 0;
		lastG = 0;
		lastB = 0;

		// do each chunk

		for (int chunk=0; chunk<Col_cnt; chunk++)
		{

			// The sums are rebuilt from zero for every 8-pixel group, because each plane is added
			// in with +=.
			for(int i=0; i<vals.Length; i++)
				vals[i] = 0;

			for(int i=0; i<valsL.Length; i++)
				valsL[i] = 0;

			for(int i=0; i<valsU.Length; i++)
				valsU[i] = 0;


			tBCount = Offset + chunk;		// tempBitmapping

			if (planes < 24)
			{
				// Plane p's byte sits Col_cnt bytes after plane p-1's in the same row. If the
				// plane 0 and plane 1 bytes are both 0x80, the first pixel gets vals[0] = 1 + 2 =
				// 3.
				for(int plane = 0; plane < planes; plane++, tBCount += Col_cnt)
				{
					tB0    = (from[tBCount]      ) & 0x01;
					tB1    = (from[tBCount] & 0x02) >> 1;
					tB2    = (from[tBCount] & 0x04) >> 2;
					tB3    = (from[tBCount] & 0x08) >> 3;
					tB4    = (from[tBCount] & 0x10) >> 4;
					tB5    = (from[tBCount] & 0x20) >> 5;
					tB6    = (from[tBCount] & 0x40) >> 6;
					tB7    = (from[tBCount] & 0x80) >> 7;

					vals[0] += tB7 << plane;
					vals[1] += tB6 << plane;
					vals[2] += tB5 << plane;
					vals[3] += tB4 << plane;
					vals[4] += tB3 << plane;
					vals[5] += tB2 << plane;
					vals[6] += tB1 << plane;
					vals[7] += tB0 << plane;
				}
			}
			else
			{
				// For 24 planes, planes 0-7 give red, 8-15 green and 16-23 blue, each built the
				// same way into its own array.
				for(int plane = 0; plane < 8; plane++, tBCount += Col_cnt)
				{
					tB0    = (from[tBCount]      ) & 0x01;
					tB1    = (from[tBCount] & 0x02) >> 1;
					tB2    = (from[tBCount] & 0x04) >> 2;
					tB3    = (from[tBCount] & 0x08) >> 3;
					tB4    = (from[tBCount] & 0x10) >> 4;
					tB5    = (from[tBCount] & 0x20) >> 5;
					tB6    = (from[tBCount] & 0x40) >> 6;
					tB7    = (from[tBCount] & 0x80) >> 7;

					vals[0] += tB7 << plane;
					vals[1] += tB6 << plane;
					vals[2] += tB5 << plane;
					vals[3] += tB4 << plane;
					vals[4] += tB3 << plane;
					vals[5] += tB2 << plane;
					vals[6] += tB1 << plane;
					vals[7] += tB0 << plane;
				}

				// the second loop we do for a 24-bit image - put the values into the 24-bit array too

				for(int plane = 8; plane < 16; plane++, tBCount += Col_cnt)
				{
					tB0    = (from[tBCount]      ) & 0x01;
					tB1    = (from[tBCount] & 0x02) >> 1;
					tB2    = (from[tBCount] & 0x04) >> 2;
					tB3    = (from[tBCount] & 0x08) >> 3;
					tB4    = (from[tBCount] & 0x10) >> 4;
					tB5    = (from[tBCount] & 0x20) >> 5;
					tB6    = (from[tBCount] & 0x40) >> 6;
					tB7    = (from[tBCount] & 0x80) >> 7;

					valsL[0] += tB7 << plane-8;
					valsL[1] += tB6 << plane-8;
					valsL[2] += tB5 << plane-8;
					valsL[3] += tB4 << plane-8;
					valsL[4] += tB3 << plane-8;
					valsL[5] += tB2 << plane-8;
					valsL[6] += tB1 << plane-8;
					valsL[7] += tB0 << plane-8;
				}

				for(int plane = 16; plane < 24; plane++, tBCount += Col_cnt)
				{
					tB0    = (from[tBCount]      ) & 0x01;
					tB1    = (from[tBCount] & 0x02) >> 1;
					tB2    = (from[tBCount] & 0x04) >> 2;
					tB3    = (from[tBCount] & 0x08) >> 3;
					tB4    = (from[tBCount] & 0x10) >> 4;
					tB5    = (from[tBCount] & 0x20) >> 5;
					tB6    = (from[tBCount] & 0x40) >> 6;
					tB7    = (from[tBCount] & 0x80) >> 7;

					valsU[0] += tB7 << plane-16;
					valsU[1] += tB6 << plane-16;
					valsU[2] += tB5 << plane-16;
					valsU[3] += tB4 << plane-16;
					valsU[4] += tB3 << plane-16;
					valsU[5] += tB2 << plane-16;
					valsU[6] += tB1 << plane-16;
					valsU[7] += tB0 << plane-16;
				}

			}

			// go through each MC column (8) and look-up the index into the CMAP

			for(int xp=0;xp<8;xp++)
			{
				if (planes < 24)
				{
			    // A value beyond the palette falls back to entry 0 instead of indexing outside it.
			    int ci = vals[xp] < my_rgb_r.Length ? vals[xp] : 0;
			    tR = my_rgb_r[ci];
			    tG = my_rgb_g[ci];
	    		tB = my_rgb_b[ci];

				if (HAM)
				{
		        	switch (planes)
					{
						// HAM6
	                    case 6:
	    					// In HAM6 the top two of the six bits choose the action: 0x20 sets
	    					// red, 0x30 green and 0x10 blue from the low four bits, copied into
	    					// both nibbles so 0xA becomes 0xAA. The other channels keep the
	    					// previous pixel's values. Top bits of 00 keep the palette colour
	    					// looked up above.
	    					if ((vals[xp] & 0x30) == 0x20)
	                        {
	                        	tR = (vals[xp] & 0xf) << 4;
	                            tR |= vals[xp] & 0xf;
	                        	tG = lastG;
	                        	tB = lastB;
	                        }
							if ((vals[xp] & 0x30) == 0x30)
							{
	                           	tR = lastR;
	                           	tG = (vals[xp] & 0xf) << 4;
	                            tG |= vals[xp] & 0xf;
	                          	tB = lastB;
	                        }
		  					if ((vals[xp] & 0x30) == 0x10)
							{
	                           	tR = lastR;
	                           	tG = lastG;
	                            tB = (vals[xp] & 0xf) << 4;
	                            tB |= vals[xp] & 0xf;
	                        }
	                        break;

		  					// HAM8
	                        case 8:
		  					// HAM8 uses the top two of the eight bits the same way, with a six-bit
		  					// value shifted up by 2, so 0x3F gives 252.
		  					if ((vals[xp] & 0xc0) == 0x80)
	                        {
	                           	tR = (vals[xp] & 0x3f) << 2;
	                        	tG = lastG;
	                        	tB = lastB;
	                        }
							if ((vals[xp] & 0xc0) == 0xc0)
	                        {
	                           	tR = lastR;
	                           	tG = (vals[xp] & 0x3f) << 2;
	                        	tB = lastB;
	                        }
							if ((vals[xp] & 0xc0) == 0x40)
	                        {
	                           	tR = lastR;
	                           	tG = lastG;
	                           	tB = (vals[xp] & 0x3f) << 2;
	                        }
	                        break;
						}
						// The colour just made becomes the base for the next pixel's change; these
						// values reset to black at the start of each row.
						lastR = tR;
						lastG = tG;
						lastB = tB;
					}
				}
				else
				{
					tR = vals[xp];
					tG = valsL[xp];
					tB = valsU[xp];
				}

				// byte arrangement BGRA or whatever... so this will work p-p-p-pp platforms

				xx = y*width + WChunk;
        		// Packs the channels as 0xAARRGGBB with full alpha.
        		int val = unchecked((int)0xff000000) + (tR<<16) + (tG<<8) + tB;
        		rgb[xx] = val;

				WChunk++;

				// Stops at the image width, so the padding bits at the end of a row are never
				// drawn.
				if (WChunk == width)
					break;

			}		// MC columns

			tBCount++;

			if (WChunk == width)
				break;

		}	// Columns

	// a mask plane, when there is one, follows the bit planes of each row
	Offset += Col_cnt*(planes + mask);

	} // Rows
	}


	/**
		Calculates the width in bytes of a certain number of pixels
	*/

	private int byte_width(int w)
	{
		// Rounds three bytes per pixel up to a multiple of four, with a minimum of 4. A width of
		// 10 gives 30, which rounds to 32.
		int pixs = w * 3;
		int bs = 0;

		do
		{
			bs+=4;
		}
			while (bs < pixs);

		return bs;
	}

	/**
		Calculate the number of 16-bit words needed to represent a given number of pixels
	*/

	private int needed(int w)
	{
		// Returns bytes per plane line: one byte per 8 pixels rounded up, then raised to an even
		// count. A width of 320 gives 40, 100 gives 13 raised to 14, and zero gives 0.
		int cc = 0;

		while (w > 0)
		{
			w-=8;
			cc++;
		}
		if ((cc & 1) == 1)
			cc++;
		return cc;
	}

	/// <summary>
	/// Builds a little-endian value; load passes the bytes in reverse order to read the file's
	/// big-endian lengths.
	/// </summary>
	private int swp(byte a, byte b, byte c, byte d)
	{
		return a + (b << 8) + (c << 16) + (d << 24);
	}

	/// <summary>
	/// Callers reverse the arguments to read big-endian 16-bit values: the bytes 0x01, 0x40 read as
	/// byte_swap(0x40, 0x01) give 320.
	/// </summary>
	private int byte_swap(byte a, byte b)
	{
		return a + (b << 8);
	}

	/*****************
		Loads an IFF, chunkwise
	******************/

    public bool load(String fn)
    {
		// Becomes true once a BODY has been read with compression 0 or 1; a missing file or a file
		// with no BODY returns false.
		bool got = false;

        if (File.Exists(fn))
        {
			using (Stream sR = File.OpenRead(fn))
			{

			// internal colour maps

			my_rgb_r = new int[256];
			my_rgb_g = new int[256];
			my_rgb_b = new int[256];


			// the output
			HAM = false;

			int width=0, height=0, planes=0;	// used for the "horizontal bits"
			int padx=0;

			int bytes_pic = 0;
			int compress = 0;

			bool extraHalfBrite = false;

			// The 12-byte FORM header is read and passed over; its contents are not checked.
			byte[] b_form = new byte[12];
    	  	byte[] b_chead = new byte[8];	// 4 char + 4 long bytes (the length)
      	  	byte[] b_bhead = new byte[20];


    	  	sR.Read(b_form, 0,b_form.Length);

			string chead;			// FORM, ILBM, BODY, BMHD etc
	        byte[] chunk = new byte[0];	// chunk data, whatever it may be
				int chunk_size;				// the size of chunk data
				int chunk_remain = 0;		// how much there is left

			int extra_mask = 0;			// extra bytes needed for mask yes or no flag

			bool pic_data = false;

	      	do
	      	{

	      		// head chunk because we need to work out what it is and how big it is
	        	if (sR.Read(b_chead, 0,b_chead.Length) < b_chead.Length)
	        		break;
	        	// Each chunk header is a four-character id and a big-endian length. A length that
	        	// is negative or runs past the end of the file is cut to what remains.
	        	chead = "" + (char)b_chead[0] + (char)b_chead[1] + (char)b_chead[2] + (char)b_chead[3];
	        	chunk_size = swp(b_chead[7],b_chead[6],b_chead[5],b_chead[4]);
	        	if (chunk_size < 0 || chunk_size > sR.Length - sR.Position)
	        		chunk_size = (int)(sR.Length - sR.Position);

				switch(chead)
				{

				// BITMAP HEADER
		        	case "BMHD" :
	        		sR.Read(b_bhead, 0,b_bhead.Length);
	        		// BMHD fields are big-endian: width at 0, height at 2, plane count at byte 8,
	        		// masking at 9 and compression at 10. Only a masking value of exactly 1 adds a
	        		// mask plane.
	        		bmhd_w  = byte_swap(b_bhead[1],b_bhead[0]);
	        		bmhd_h  = byte_swap(b_bhead[3],b_bhead[2]);
	        		planes  = b_bhead[8];
	        		compress  = b_bhead[10];
	        		extra_mask = b_bhead[9] == 1 ? 1 : 0;

	        		rgb = new int[bmhd_w*bmhd_h];

					// width, padx and height set bytes_pic, the unpacked body size: a 320x200
					// image with 5 planes and no mask needs 40*200*5 = 40000 bytes.
					width = bmhd_w;
					height = bmhd_h;

					// calculate how many words of bytes we need for each plane at the given width

					padx = needed(width);

					// how many bytes we need for the whole image

					bytes_pic = padx * height * (planes + extra_mask);

					Console.WriteLine("Loading Bitmap Header");
		        	Console.WriteLine("--> Size  : {0}", chunk_size);
		        	Console.WriteLine("--> Dimensions  : {0} x {1} x {2}", bmhd_w, bmhd_h, planes);
		        	Console.WriteLine("--> Compression  : {0}", compress);

		        	if (compress==0)
		        		bmhd_comp_txt = "Uncompressed";

		        	Console.WriteLine("--> Mask  : {0}", extra_mask);
		        	Console.WriteLine("--> Pic Bytes  : {0}", bytes_pic);

					bmhd_d = planes;

					break;

				// COLOUR MAP
		        	case "CMAP" :

		        	Console.WriteLine("Loading Colour Map");
		        	Console.WriteLine("--> Size  : {0}", chunk_size);

	        	    // Three bytes per colour, capped at 256 colours; a 96-byte chunk gives 32.
	        	    int num_cols = Math.Min(chunk_size/3, my_rgb_r.Length);

		        	Console.WriteLine("--> Colours  : {0}", num_cols);

	        		byte[] _cmap = new byte[chunk_size];
    	      		sR.Read(_cmap, 0, chunk_size);

    	      		int cmp=0;
    	      		int _cm=0;

    	      		while (_cm<num_cols)
    	      		{

	        			my_rgb_r[_cm] = _cmap[cmp];
    	        	    my_rgb_g[_cm] = _cmap[cmp+1];
	        			my_rgb_b[_cm] = _cmap[cmp+2];

	        			cmp += 3;
		        		_cm++;
      	      		}

	        		// If CAMG came first, the half-bright copies are built here from the new
	        		// colours; otherwise CAMG builds them from the colours already loaded.
	        		if (extraHalfBrite)
        	    	{
	        			cmp = 0;
	        			_cm = 0;
	        			while (_cm<num_cols && 32+_cm < my_rgb_r.Length)
        	    		{
		            		my_rgb_r[32+_cm] = _cmap[cmp] >> 1;
        		    		my_rgb_g[32+_cm] = _cmap[cmp+1] >> 1;
		            		my_rgb_b[32+_cm] = _cmap[cmp+2] >> 1;

        		    		cmp += 3;
		            		_cm++;
        	    		}
	        		}


					break;


		        	case "CAMG" :
		        	Console.WriteLine("Loading CAMG");
    	      		Console.WriteLine("--> Size  : {0}", chunk_size);

		            // flags

		        	byte[] camg = new byte[4];
    	      		sR.Read(camg, 0, 4);

    	      		int camgd = swp(camg[3],camg[2],camg[1],camg[0]);

		            if ((camgd & 0x00000080) == 0x00000080)
        		    {
        		    	Console.WriteLine("--> Extra Half Bright (EHB)");
		            	extraHalfBrite = true;

		            	// a CMAP read before this has only the full-bright colours, so halve them here
		            	for (int h = 0; h < 32; h++)
		            	{
		            		// Entries 32-63 become entries 0-31 at half brightness, so 200 becomes
		            		// 100.
		            		my_rgb_r[32+h] = my_rgb_r[h] >> 1;
		            		my_rgb_g[32+h] = my_rgb_g[h] >> 1;
		            		my_rgb_b[32+h] = my_rgb_b[h] >> 1;
		            	}
        	    	}

		            if ((camgd & 0x00000800) == 0x00000800)
        		    {
		            	Console.WriteLine("--> Hold And Modify (HAM)");
    	        	   	HAM = true;
	            	}
					break;

					// ITS LOAD TIME
					case "BODY" :
			   			Console.WriteLine("Loading BODY");
			   			Console.WriteLine("--> Size  : {0}", chunk_size);
			   			// The whole body is read here and the chunk loop then ends, so chunks
			   			// after BODY are never read.
			   			chunk_remain = chunk_size;

               			chunk = new byte[chunk_remain];
          				sR.Read(chunk, 0,chunk.Length);

						pic_data = true;
						break;

		        	default:
		        		Console.WriteLine("Unknown Chunk! {0}", chead);
        	    		// An unknown chunk is read and discarded so the stream stays on the next
        	    		// chunk header.
        	    		byte[] c_unk = new byte[chunk_size];
			    		sR.Read(c_unk, 0,c_unk.Length);
			    		break;
	          	}

	          	// chunk data is padded to an even length, so an odd-sized chunk is followed by a pad byte
	          	if ((chunk_size & 1) == 1)
	          		sR.ReadByte();

	      	} while (!pic_data);

			sR.Close();

			// Without a BODY, false is returned before any decoding.
			if (!pic_data)
				return got;

			// Sized to the exact unpacked size. Short data leaves the trailing bytes zero, which
			// decode as palette entry 0.
			byte[] from = new byte[bytes_pic];

			switch(compress)
			{
				// raw
				case 0:

					Console.WriteLine("Not compressed!");
					// A body shorter or longer than bytes_pic is cut, or left zero at the end, to
					// fit.
					Array.Copy(chunk, from, Math.Min(chunk.Length, from.Length));
					got = true;
					break;

				// packbit compression
				case 1:
					Console.WriteLine("Decompressing!");

					int mp = 0;
					int cp = 0;

					bool stop = false;
					int n;

					while(mp < chunk_remain && !stop)
					{

						// Control bytes are unsigned here. 0-127 copy n+1 literal bytes, 128 does
						// nothing, and 129-255 repeat the next byte 257-n times, so 0xFE repeats
						// it 3 times.
						n = chunk[mp];

						mp++;

						// A control byte that is the last byte of the body ends decoding.
						if (mp < chunk_remain  )
					  	{
					  		if (n <= 127)
					  		{
                                for(int l = 0; l < n + 1 && mp < chunk_remain && cp < from.Length; l++)
                                {
                                    from[cp] = chunk[mp];
                                    mp++;
                                    cp++;
                                }
					  		}

					  		if (n == 128)
					  		{
					  			Console.WriteLine("No-op byte found! {0} / {1}",mp,chunk_remain);
					  		}

					  		if (n > 128)
					  		{
                                int b = chunk[mp];
                                mp++;
                                for(int l = 0; l < 255 - n + 2 && cp < from.Length; l++)
                                {
                                    from[cp] = (byte)b;
                                    cp ++;
                                }
					  		}
					  	}
					  	else
					   	{
					   		Console.WriteLine("Exit due to size {0} / {1}",mp,chunk_remain);
					   		stop = true;
					   	}
       				}

					Console.WriteLine("Uncompressed bytes {0} should be near {1}", cp, bytes_pic);
					got = true;
					break;
				default:

					Console.WriteLine("Unknown compression method so aborting!");
					break;
			}

     		// writes out the RGB byte (32 bit) data for the bitmap into the array rgb[]

			cydraw(from, width, height, planes, extra_mask);

			}
		}	// file exists

		return got;

    }
}
