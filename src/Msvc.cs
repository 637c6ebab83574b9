/// <summary>
/// Decodes a frame of 4x4 pixel blocks with 15-bit colours into an int array of 32-bit ARGB values.
/// decode_msvc reads two bytes per block. One range of values skips blocks. Values below 128 give
/// two-colour blocks, or eight-colour blocks when the first colour's top bit is set, drawn by
/// cram8c2 or cram8c4 with one flag bit per pixel. The remaining values give a solid block drawn by
/// cram8c1. Blocks are placed left to right, block rows go from the end of the array toward its
/// start, and gbyte converts every colour.
/// </summary>
public class Msvc
{
		public int bmhd_w;
		public int bmhd_h;

		public void direct_init(int w, int h)
		{
			bmhd_h = h;
			bmhd_w = w;
		}

		public static int bytes_to_int(byte a, byte b)
		{
			return a + (b << 8);
		}

		private int gbyte(int col)
		{
			// Expands each 5-bit channel to 8 bits with a shift of 3, so 0x7FFF gives 0xF8 in
			// every channel.
			int r = (col & 0x7c00) >> 7;
			int g = (col & 0x3e0) >> 2;
			int b = (col & 0x1f) << 3;
			int v = unchecked((int)0xff000000) + (r << 16) + (g << 8) + (b&0xff);
			return v;
		}

		private void cram8c1(int[] rgb, int off, int clr, int rdec)
		{
			// A block that would fall outside the array is skipped whole.
			if (off < 0 || off + 3 * rdec + 3 >= rgb.Length)
				return;
			for(int i=0;i<4;i++)
	  		{
	    		rgb[off] = clr;
	    		rgb[off+1] = clr;
	    		rgb[off+2] = clr;
	    		rgb[off+3] = clr;
	    		off += rdec;
	  		}
	  		return;
		}

		private void cram8c2(int[] rgb, int off, byte flag, int cA, int cB, int rdec)
		{
			if (off - rdec < 0 || off + 3 >= rgb.Length)
				return;
	  		int colB = gbyte(cB);
	  		int colA = gbyte(cA);

	  		// A set flag bit picks colour B. The low nibble fills the row at off from left to
	  		// right, and the high nibble fills the row before it in memory.
	  		rgb[off]   = (flag & 0x01) == 0x01 ? colB : colA;
  			rgb[off+1] = (flag & 0x02) == 0x02 ? colB : colA;
  			rgb[off+2] = (flag & 0x04) == 0x04 ? colB : colA;
  			rgb[off+3] = (flag & 0x08) == 0x08 ? colB : colA;

  			off -= rdec;

	  		rgb[off]   = (flag & 0x10) == 0x10 ? colB : colA;
  			rgb[off+1] = (flag & 0x20) == 0x20 ? colB : colA;
  			rgb[off+2] = (flag & 0x40) == 0x40 ? colB : colA;
  			rgb[off+3] = (flag & 0x80) == 0x80 ? colB : colA;
		}

		private void cram8c4(int[] rgb, int off, byte flag, int cA0, int cA1, int cB0, int cB1, int rdec)
		{
			if (off - rdec < 0 || off + 3 >= rgb.Length)
				return;
			int colA0 = gbyte(cA0);
	  		int colA1 = gbyte(cA1);
	  		int colB0 = gbyte(cB0);
	  		int colB1 = gbyte(cB1);

	  		// The left two pixels use pair 0 and the right two use pair 1, so two calls give each
	  		// 2x2 quarter its own colours.
	  		rgb[off]   = (flag & 0x01) == 0x01 ? colB0 : colA0;
  			rgb[off+1] = (flag & 0x02) == 0x02 ? colB0 : colA0;
  			rgb[off+2] = (flag & 0x04) == 0x04 ? colB1 : colA1;
  			rgb[off+3] = (flag & 0x08) == 0x08 ? colB1 : colA1;

  			off -= rdec;

	  		rgb[off]   = (flag & 0x10) == 0x10 ? colB0 : colA0;
  			rgb[off+1] = (flag & 0x20) == 0x20 ? colB0 : colA0;
  			rgb[off+2] = (flag & 0x40) == 0x40 ? colB1 : colA1;
  			rgb[off+3] = (flag & 0x80) == 0x80 ? colB1 : colA1;
		}


		// Builds an array of int [] rgb of bmhd_w by bmhd_h of the decoded (assumed 16-bit) image

		public void decode_msvc(byte[] from, int[] to, int width, int height)
		{

  			// number of bytes of the picture

  			int nbytes = from.Length;

  			// filled by code, bytes off flag and control code type

  			byte b0, b1;
  			int u_b0,u_b1;

  			// Cursor and a couple of blocks of 16 pixels

  			int cp = 0;

  			int cA0, cB0;
  			int cA1, cB1;

  			int off;

  			// Point on dest

  			int dp = 0;

  			// Vertical position, starts at top line of bmhd_h and decrements

  			int row = height - 1;

 			do
  			{
				if (cp + 1 >= nbytes)
					break;
			    b0 = from[cp];
    			b1 = from[1+cp];

				u_b0 = b0;
				u_b1 = b1;

    			cp += 2;

    			if (u_b1 >= 132 && u_b1 < 136)
    			{
	    			// skip count is in b0 and the byte after b1
    				int skc = ((u_b1-132)<<8) + u_b0;

    				while(skc > 0)
    				{
    					skc--;
    					dp += 4;
	    				if (dp >= width)
		    			{
		    				row-=4;
		    				dp = 0;
		    			}
	    			}
	    		}
	    		else
	    		{
	    			if (u_b1 < 128)
	    			{
						if (cp + 4 > nbytes)
							break;

    		    		cB0 = Msvc.bytes_to_int(from[cp], from[cp+1]);
    			    	cA0 = Msvc.bytes_to_int(from[cp+2], from[cp+3]);

    					// A set top bit in the first colour selects eight colours, 16 bytes in
    					// all, which the advances of 12 and then 4 consume.
    					if ((cB0 & 32768) == 32768)
    					{
							if (cp + 16 > nbytes)
								break;

    	  					cB1 = Msvc.bytes_to_int(from[cp+4], from[cp+5]);
    		  				cA1 = Msvc.bytes_to_int(from[cp+6], from[cp+7]);

							off = row * width + dp;
		   		 			cram8c4(to, off, b0, cA0, cA1, cB0, cB1, width);

	    					cB0 = Msvc.bytes_to_int(from[cp+8], from[cp+9]);
		  					cA0 = Msvc.bytes_to_int(from[cp+10], from[cp+11]);
	    					cB1 = Msvc.bytes_to_int(from[cp+12], from[cp+13]);
		  					cA1 = Msvc.bytes_to_int(from[cp+14], from[cp+15]);

							off = (row - 2) * width + dp;

		   		 			cram8c4(to, off, b1, cA0, cA1, cB0, cB1, width);
		   		 			cp += 12;
     	 				}
	      			else
	      			{
      						off = row * width + dp;
		   		 			cram8c2(to, off, b0, cA0, cB0, width);

	     					off = (row-2) * width + dp;
		   		 			cram8c2(to, off, b1, cA0, cB0, width);

	      				}
	    				cp += 4;
	    			}
	    			else
	    			{
	    				// format 2

	    				int bb0 = u_b0;
	    				int bb1 = u_b1;

	    				// Codes of 128 and up outside the skip range are themselves the colour of
	    				// a solid block.
	    				int col = (bb1 << 8) + bb0;

		 				// Colour of this block
		 				int blk = gbyte(col);
		 				// A block covers rows row-3 to row, so the fill starts three rows earlier
		 				// in memory.
		 				off = (row-3) * width + dp;
	    				cram8c1(to, off, blk, width);

	    			}
			    	dp += 4;

    				if (dp >= width)
    				{
    					row-=4;
    					dp = 0;
    				}
    			}

     	 } while( !(cp >= nbytes  || (row < 0)));

  return;
}
}
