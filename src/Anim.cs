/*
 * Plays an IFF ILBM animation file frame by frame into a View. init stores the file and View and
 * walks the chunks only as far as the first bitmap header, to report and check its size and depth;
 * run needs those stored values, so init must come first. run reopens the file and decodes the
 * first BODY into one planar buffer, then copies it to a second. It applies each DLTA to the two
 * buffers in turn, so every delta changes the picture from two frames back. After each page,
 * cydraw turns the planar buffer into 32-bit pixels through the palette or the HAM rules; the
 * pixels go into a Bitmap handed to the View, whose stop and pause flags are polled between
 * frames.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Runtime.InteropServices;

public class Anim
{
    public const string bmhd_type = "Amiga ILBM Animation";
    /// <summary>
    /// Picture width, height and plane count from the latest BMHD; decode_delta reads them
    /// directly, so they must be set before any page is decoded.
    /// </summary>
    public int bmhd_w, bmhd_h, bmhd_d;
    /// <summary>
    /// Stays "Compressed" unless a BMHD reports compression 0, and is never set back.
    /// </summary>
    public string bmhd_comp_txt = "Compressed";
    /// <summary>
    /// Frames per second for the wait after each frame: 4 until an ANHD chunk sets it, and never
    /// below 1 after that, so the 1000 / bmhd_fps sleep cannot divide by zero.
    /// </summary>
    int bmhd_fps = 4;
    /// <summary>
    /// One ARGB int per pixel, row by row, width times height entries, allocated at each BMHD and
    /// copied whole into the bitmap.
    /// </summary>
    int[] rgb;  // Rgb image.
    /// <summary>
    /// Set when a CAMG chunk has the HAM bit; run clears it at start so the mode of an earlier run
    /// does not carry over.
    /// </summary>
    bool HAM = false;
    /// <summary>
    /// Palette of 256 entries per channel, filled by CMAP and the half-bright steps; cydraw indexes
    /// it with the raw pixel value, which for 8 planes reaches 255.
    /// </summary>
    int[] my_rgb_r, my_rgb_g, my_rgb_b;
    /// <summary>
    /// Path stored by init and reopened by run.
    /// </summary>
    string fn;
    /// <summary>
    /// Receives each finished bitmap and supplies the stop and pause flags and the play button
    /// reset.
    /// </summary>
    View frame;

    /// <summary>
    /// Converts one interleaved planar picture into 32-bit pixels in rgb. Each picture line holds
    /// `planes` rows of wn bytes, plane 0 first, then `mask` rows for a mask plane. Bit 7 of a byte
    /// is the leftmost of its 8 pixels, and plane z supplies bit z of the pixel value.
    /// </summary>
    void cydraw(byte[] from, int width, int height, int planes, int mask)
    {
        int i = 0, c;
        int r = 0, g = 0, b = 0;
        int bit_8, bit_7, bit_6, bit_5, bit_4, bit_3, bit_2, bit_1;
        int count, x;
        int[] vals, valsL, valsU;
        vals = new int[8];
        valsL = new int[8];
        valsU = new int[8];

        // Bytes per plane row, rounded to an even count; width 100 gives 13 bytes rounded to 14,
        // i.e. 112 pixels, of which only 100 are stored.
        int wn = needed(width);
        int bw = byte_width(width);

        int lastR, lastG, lastB;

        for (int line = 0; line < height; line++)
        {
            c = i;
            count = 0;
            // HAM colour is carried from pixel to pixel only within a line; each line starts from
            // black.
            lastR = 0; lastG = 0; lastB = 0;

            // Each pass takes one byte column of the line, which holds 8 pixels in every plane; i
            // is the offset of that column in plane 0.
            for (int word = 0; word < wn; word++)
            {

                // The per-pixel values are built with +=, so they must start at zero for every
                // byte column.
                for (int m = 0; m < vals.Length; m++) { vals[m] = 0; }
                for (int m = 0; m < valsL.Length; m++) { valsL[m] = 0; }
                for (int m = 0; m < valsU.Length; m++) { valsU[m] = 0; }
                c = i;
                // The last plane read is at c plus (planes - 1) * wn; if that lies past the data
                // the picture stops here, leaving the remaining pixels of rgb as they were.
                if (c + ((planes < 24 ? planes : 24) - 1) * wn >= from.Length) { return; }

                // Up to 8 planes the value is a palette index, with bit z taken from the plane at
                // c + z * wn. For example 0x80 in plane 0 and 0x80 in plane 2 give the leftmost
                // pixel the value 1 + 4 = 5.
                if (planes < 24)
                {
                    for (int z = 0; z < planes; z++)
                    {
                        bit_1 = (from[c]) & 1;
                        bit_2 = ((from[c]) & 2) >> 1;
                        bit_3 = ((from[c]) & 4) >> 2;
                        bit_4 = ((from[c]) & 8) >> 3;
                        bit_5 = ((from[c]) & 16) >> 4;
                        bit_6 = ((from[c]) & 32) >> 5;
                        bit_7 = ((from[c]) & 64) >> 6;
                        bit_8 = ((from[c]) & 128) >> 7;
                        vals[0] += bit_8 << z;
                        vals[1] += bit_7 << z;
                        vals[2] += bit_6 << z;
                        vals[3] += bit_5 << z;
                        vals[4] += bit_4 << z;
                        vals[5] += bit_3 << z;
                        vals[6] += bit_2 << z;
                        vals[7] += bit_1 << z;
                        c += wn;
                    }
                }
                else
                {
                    // With 24 planes, planes 0-7 build the red byte, 8-15 green and 16-23 blue,
                    // each plane again supplying one bit, lowest first.
                    for (int z = 0; z < 8; z++)
                    {
                        bit_1 = (from[c]) & 1;
                        bit_2 = ((from[c]) & 2) >> 1;
                        bit_3 = ((from[c]) & 4) >> 2;
                        bit_4 = ((from[c]) & 8) >> 3;
                        bit_5 = ((from[c]) & 16) >> 4;
                        bit_6 = ((from[c]) & 32) >> 5;
                        bit_7 = ((from[c]) & 64) >> 6;
                        bit_8 = ((from[c]) & 128) >> 7;
                        vals[0] += bit_8 << z;
                        vals[1] += bit_7 << z;
                        vals[2] += bit_6 << z;
                        vals[3] += bit_5 << z;
                        vals[4] += bit_4 << z;
                        vals[5] += bit_3 << z;
                        vals[6] += bit_2 << z;
                        vals[7] += bit_1 << z;
                        c += wn;
                    }

                    for (int z = 8; z < 16; z++)
                    {
                        bit_1 = (from[c]) & 1;
                        bit_2 = ((from[c]) & 2) >> 1;
                        bit_3 = ((from[c]) & 4) >> 2;
                        bit_4 = ((from[c]) & 8) >> 3;
                        bit_5 = ((from[c]) & 16) >> 4;
                        bit_6 = ((from[c]) & 32) >> 5;
                        bit_7 = ((from[c]) & 64) >> 6;
                        bit_8 = ((from[c]) & 128) >> 7;
                        valsL[0] += bit_8 << (z - 8);
                        valsL[1] += bit_7 << (z - 8);
                        valsL[2] += bit_6 << (z - 8);
                        valsL[3] += bit_5 << (z - 8);
                        valsL[4] += bit_4 << (z - 8);
                        valsL[5] += bit_3 << (z - 8);
                        valsL[6] += bit_2 << (z - 8);
                        valsL[7] += bit_1 << (z - 8);
                        c += wn;
                    }

                    for (int z = 16; z < 24; z++)
                    {
                        bit_1 = (from[c]) & 1;
                        bit_2 = ((from[c]) & 2) >> 1;
                        bit_3 = ((from[c]) & 4) >> 2;
                        bit_4 = ((from[c]) & 8) >> 3;
                        bit_5 = ((from[c]) & 16) >> 4;
                        bit_6 = ((from[c]) & 32) >> 5;
                        bit_7 = ((from[c]) & 64) >> 6;
                        bit_8 = ((from[c]) & 128) >> 7;
                        valsU[0] += bit_8 << (z - 16);
                        valsU[1] += bit_7 << (z - 16);
                        valsU[2] += bit_6 << (z - 16);
                        valsU[3] += bit_5 << (z - 16);
                        valsU[4] += bit_4 << (z - 16);
                        valsU[5] += bit_3 << (z - 16);
                        valsU[6] += bit_2 << (z - 16);
                        valsU[7] += bit_1 << (z - 16);
                        c += wn;
                    }
                }

                // Turns the 8 values into pixels, stopping at the image width so the padding bits
                // at the end of a line are dropped.
                for (int pixel = 0; pixel < 8; pixel++)
                {
                    if (planes < 24)
                    {

                        // The palette colour is taken first; in HAM mode it stays only when the
                        // top two bits of the value are 00.
                        r = my_rgb_r[vals[pixel]];
                        g = my_rgb_g[vals[pixel]];
                        b = my_rgb_b[vals[pixel]];

                        if (HAM)
                        {

                            switch (planes)
                            {

                                // HAM6: the top two bits choose blue (01), red (10) or green (11),
                                // and the low 4 bits, shifted up 4, become that channel while the
                                // other two keep the previous pixel's value. Value 37 has top bits
                                // 10 and low bits 5, so red becomes 80.
                                case 6:

                                    if ((vals[pixel] & 48) == 32)
                                    {
                                        r = (vals[pixel] & 15) << 4;
                                        g = lastG;
                                        b = lastB;
                                    }

                                    if ((vals[pixel] & 48) == 48)
                                    {
                                        r = lastR;
                                        g = (vals[pixel] & 15) << 4;
                                        b = lastB;
                                    }

                                    if ((vals[pixel] & 48) == 16)
                                    {
                                        r = lastR;
                                        g = lastG;
                                        b = (vals[pixel] & 15) << 4;
                                    }

                                    break;

                                // HAM8 works the same with the top two bits of 8 and a 6-bit value
                                // shifted up 2; value 200 has top bits 11 and low bits 8, so green
                                // becomes 32.
                                case 8:

                                    if ((vals[pixel] & 192) == 128)
                                    {
                                        r = (vals[pixel] & 63) << 2;
                                        g = lastG;
                                        b = lastB;
                                    }

                                    if ((vals[pixel] & 192) == 192)
                                    {
                                        r = lastR;
                                        g = (vals[pixel] & 63) << 2;
                                        b = lastB;
                                    }

                                    if ((vals[pixel] & 192) == 64)
                                    {
                                        r = lastR;
                                        g = lastG;
                                        b = (vals[pixel] & 63) << 2;
                                    }

                                    break;
                            }

                            // Stored for palette pixels too, since the next modify pixel changes
                            // one channel of whatever came before it.
                            lastR = r;
                            lastG = g;
                            lastB = b;
                        }

                    }
                    else
                    {
                        // 24-plane data holds colours directly, with no palette or HAM.
                        r = vals[pixel];
                        g = valsL[pixel];
                        b = valsU[pixel];
                    }

                    x = line * width + count;
                    // Subtracting 0x01000000 gives the same bits as 0xFF000000, so each pixel is
                    // fully opaque, with red, green and blue in the lower three bytes as the
                    // 32-bit ARGB bitmap expects.
                    rgb[x] = (-0x01000000 + ((r & 255) << 16) + ((g & 255) << 8) + (b & 255));
                    count++;

                    if (count == width) { break; }
                }

                i++;
                // Leaves the byte loop once the line is full, so padding bytes at the end of a
                // line are never read.
                if (count == width) { break; }
            }

            // Each picture line holds wn bytes for every plane and the mask, so the next line
            // starts here.
            i = (line + 1) * wn * (planes + mask);
        }
    }
    /// <summary>
    /// Returns the smallest multiple of 4 that is at least three times w, and at least 4: width 5
    /// needs 15 bytes, so 16 is returned.
    /// </summary>
    int byte_width(int w)
    {
        int l = w * 3;
        int ret1 = 0;
        do
        {
            ret1 += 4;
        } while (ret1 < l);
        return ret1;
    }
    /// <summary>
    /// Counts the bytes a plane row needs, 8 pixels per byte rounded up, then rounds to an even
    /// number so rows are whole 16-bit words: width 320 gives 40, width 100 gives 13 then 14. Zero
    /// or negative widths give 0.
    /// </summary>
    int needed(int w)
    {
        int ret = 0;

        while (w > 0)
        {
            w -= 8;
            ret++;
        }

        if ((ret & 1) == 1) { ret++; }
        return ret;
    }
    /// <summary>
    /// Builds an int with a as the lowest byte; callers pass the four bytes of a big-endian field
    /// last to first, so bytes 00 00 01 2C read as 300. A top byte of 128 or more gives a negative
    /// result.
    /// </summary>
    int swp(byte a, byte b, byte c, byte d)
    {
        return a + (b << 8) + (c << 16) + (d << 24);
    }
    /// <summary>
    /// 16-bit form of swp, used for the big-endian width and height fields.
    /// </summary>
    int byte_swap(byte a, byte b)
    {
        return a + (b << 8);
    }
    /// <summary>
    /// Limits a chunk's length to what is left in the stream, so the read buffer is no larger than
    /// the data; negative sizes, as swp gives for top bytes of 128 and above, yield 0.
    /// </summary>
    int chunk_size(int size, Stream st)
    {
        if (size < 0) { return 0; }
        long left = Math.Max(st.Length - st.Position, 0);
        return (int)Math.Min(size, left);
    }
    /// <summary>
    /// Accepts positive sizes, 1 to 8 planes or exactly 24, and only sizes whose plane bytes and
    /// pixel count fit in an int, which run relies on before it allocates.
    /// </summary>
    bool valid_header(int w, int h, int planes)
    {
        if (w <= 0 || h <= 0) { return false; }
        if (!((planes >= 1 && planes <= 8) || planes == 24)) { return false; }
        return (long)needed(w) * h * planes <= int.MaxValue && (long)w * h <= int.MaxValue;
    }
    /// <summary>
    /// Returns whether the first BMHD passes valid_header; it returns false if the file is absent
    /// or the stream ends before a BMHD.
    /// </summary>
    public bool init(string filename, View parent)
    {
        this.fn = filename;
        this.frame = parent;
        bool ret = false;

        if (File.Exists(fn))
        {
            using (Stream st = File.OpenRead(fn))
            {
                byte[] b_form = new byte[12], b_chead = new byte[8], b_bhead = new byte[20];
                // Skips the outer FORM header: 4 bytes of id, 4 of size and 4 of form type.
                st.Read(b_form, 0, b_form.Length);
                string id;
                int ch_size;
                int compression = 0, mask = 0, planes = 0, bytes_pic = 0;
                bool bmhd_read = false;
                while (true)
                {
                    // A short read means the stream ended with no BMHD found.
                    if (st.Read(b_chead, 0, b_chead.Length) < b_chead.Length) { break; }
                    id = (char)b_chead[0] + "" + (char)b_chead[1] + "" + (char)b_chead[2] + "" + (char)b_chead[3];
                    ch_size = swp(b_chead[7], b_chead[6], b_chead[5], b_chead[4]);

                    switch (id)
                    {

                        // A nested FORM is entered rather than skipped: only its 4-byte type is
                        // read, so its chunks are parsed next.
                        case "FORM":

                            Console.WriteLine("- Init --------------");
                            Console.WriteLine("Loading Frame");
                            Console.WriteLine("-> ID  : {0}", id);
                            Console.WriteLine("-> Size  : {0}", ch_size);
                            byte[] b_type = new byte[4];
                            st.Read(b_type, 0, b_type.Length);
                            break;

                        case "BMHD":

                            st.Read(b_bhead, 0, b_bhead.Length);
                            bmhd_w = byte_swap(b_bhead[1], b_bhead[0]);
                            bmhd_h = byte_swap(b_bhead[3], b_bhead[2]);
                            planes = b_bhead[8];
                            compression = b_bhead[10];
                            // Picture size without a mask plane, e.g. 320 x 200 x 5 gives 40 * 200
                            // * 5 = 40000 bytes; here it is only printed.
                            bytes_pic = needed(bmhd_w) * bmhd_h * planes;
                            Console.WriteLine("Loading Bitmap Header");
                            Console.WriteLine("-> Size  : {0}", ch_size);
                            Console.WriteLine("-> Dimensions  : {0} x {1} x {2}", bmhd_w, bmhd_h, planes);
                            Console.WriteLine("-> Compression  : {0}", compression);
                            if (compression == 0) { bmhd_comp_txt = "Uncompressed"; }
                            Console.WriteLine("-> Mask  : {0}", mask);
                            Console.WriteLine("-> Pic Bytes  : {0}", bytes_pic);
                            bmhd_d = planes;
                            ret = valid_header(bmhd_w, bmhd_h, planes);
                            bmhd_read = true;
                            break;

                        default:

                            Console.WriteLine("Skipping Chunk! {0}", id);
                            byte[] skip_bytes = new byte[chunk_size(ch_size, st)];
                            st.Read(skip_bytes, 0, skip_bytes.Length);
                            break;
                    }

                    // Chunk data is padded to an even length, so an odd-sized chunk is followed
                    // by one pad byte.
                    if (id != "FORM" && (ch_size & 1) == 1) { st.ReadByte(); }

                    // Stops at the first BMHD, so nothing past the header is read.
                    if (bmhd_read) { break; }
                }
            }
        }
        return ret;
    }
    /// <summary>
    /// Plays the whole file on the calling thread: reads chunks until a page is complete, draws it,
    /// waits one frame time, and repeats until every nested FORM has been counted, the stream ends
    /// or the View asks to stop.
    /// </summary>
    public void run()
    {

        HAM = false;

        if (File.Exists(fn))
        {
            using (Stream st = File.OpenRead(fn))
            {
                // The two planar page buffers stay empty until a BMHD sizes them; if a page
                // completes while they are empty, playback ends.
                byte[] one = new byte[0], two = new byte[0];
                // The palette starts all black for each run; CMAP fills it.
                my_rgb_r = new int[256];
                my_rgb_g = new int[256];
                my_rgb_b = new int[256];
                bool extraHalfBrite = false;
                byte[] b_form = new byte[12], b_chead = new byte[8], b_bhead = new byte[20];
                st.Read(b_form, 0, b_form.Length);
                // The outer FORM's size, which counts its 4-byte type plus every nested FORM with
                // its 8-byte header.
                int finalsize = swp(b_form[7], b_form[6], b_form[5], b_form[4]);
                // Starts at 4 for the type and grows by each nested FORM's size plus 8, so it
                // reaches finalsize once the last frame's FORM is entered; a size of 4 + 2 * (1000
                // + 8) = 2020 ends after the second nested FORM's page.
                int bytes_pos = 4;
                int compression = 0, mask = 0, planes = 0, bytes_pic = 0;

                // Placeholder, disposed and replaced at the first BMHD.
                var bmp = new Bitmap(1, 1);
                var rect = new System.Drawing.Rectangle(0, 0, 1, 1);
                int fc = -1;
                // Chooses which buffer the next DLTA changes and which is drawn: 0 for one, 1 for
                // two.
                int odd = 0;
                bool abort_play = false;

                while (true)
                {

                    fc++;
                    bool page_done = false;
                    string id;
                    int ch_size;

                    while (true)
                    {

                        // End of stream ends playback, even in the middle of a page.
                        if (st.Read(b_chead, 0, b_chead.Length) < b_chead.Length)
                        {
                            abort_play = true;
                            break;
                        }
                        id = ((char)b_chead[0]) + "" + ((char)b_chead[1]) + "" + ((char)b_chead[2]) + "" + ((char)b_chead[3]);
                        ch_size = swp(b_chead[7], b_chead[6], b_chead[5], b_chead[4]);

                        switch (id)
                        {

                            case "FORM":

                                byte[] b_type = new byte[4];
                                st.Read(b_type, 0, b_type.Length);
                                bytes_pos += ch_size + 8;
                                break;

                            case "ANHD":

                                byte[] anhd = new byte[40];
                                st.Read(anhd, 0, anhd.Length);
                                int operation = anhd[0];
                                // Bytes 14-17 hold reltime, big-endian in 1/60 s, so the frame
                                // rate is 60 / reltime.
                                int reltime = swp(anhd[17], anhd[16], anhd[15], anhd[14]);
                                // Reltime 5 gives 12 frames per second and 83 ms waits; integer
                                // division gives 0 for reltime above 60 and for zero or negative
                                // values, and the next line raises those to 1.
                                bmhd_fps = reltime > 0 ? 60 / reltime : 0;
                                if (bmhd_fps < 1) { bmhd_fps = 1; }
                                break;

                            case "DLTA":

                                byte[] delta = new byte[chunk_size(ch_size, st)];
                                st.Read(delta, 0, delta.Length);
                                // The delta goes to the buffer drawn two pages ago, which holds
                                // the picture from two frames back.
                                if (odd == 0)
                                {
                                    // A failed decode, when the buffer is smaller than the header
                                    // implies, leaves page_done false, so chunk reading goes on
                                    // into the next frame.
                                    if (decode_delta(delta, 5, one, mask))
                                    {
                                        page_done = true;
                                    }
                                }
                                else
                                {
                                    if (decode_delta(delta, 5, two, mask))
                                    {
                                        page_done = true;
                                    }
                                }
                                break;

                            case "BMHD":

                                st.Read(b_bhead, 0, b_bhead.Length);
                                bmhd_w = byte_swap(b_bhead[1], b_bhead[0]);
                                bmhd_h = byte_swap(b_bhead[3], b_bhead[2]);
                                planes = b_bhead[8];
                                compression = b_bhead[10];
                                // Masking 1 stores a mask plane after the bit planes of each line.
                                mask = b_bhead[9] == 1 ? 1 : 0;
                                // A bad header stops playback before anything is allocated.
                                if (!valid_header(bmhd_w, bmhd_h, planes))
                                {
                                    abort_play = true;
                                    page_done = true;
                                    break;
                                }
                                // Everything sized by the header is reallocated here, so a later
                                // BMHD also resets both page buffers to zero.
                                rgb = new int[bmhd_w * bmhd_h];
                                bmp.Dispose();
                                bmp = new Bitmap(bmhd_w, bmhd_h);
                                rect = new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height);
                                // Includes the mask plane, which BODY data and cydraw place after
                                // the bit planes of each line; 320 x 200 with 5 planes and a mask
                                // gives 40 * 200 * 6 = 48000 bytes.
                                bytes_pic = needed(bmhd_w) * bmhd_h * (planes + mask);
                                Console.WriteLine("Loading Bitmap Header");
                                Console.WriteLine("--> Size  : {0}", ch_size);
                                Console.WriteLine("--> Dimensions  : {0} x {1} x {2}", bmhd_w, bmhd_h, planes);
                                Console.WriteLine("--> Compression  : {0}", compression);
                                if (compression == 0) { bmhd_comp_txt = "Uncompressed"; }
                                Console.WriteLine("--> Mask  : {0}", mask);
                                Console.WriteLine("--> Pic Bytes  : {0}", bytes_pic);
                                bmhd_d = planes;
                                one = new byte[bytes_pic];
                                two = new byte[bytes_pic];
                                break;

                            case "BODY":

                                Console.WriteLine("Loading BODY");
                                Console.WriteLine("--> Size  : {0}", ch_size);
                                byte[] body = new byte[chunk_size(ch_size, st)];
                                st.Read(body, 0, body.Length);
                                // Only a successful decode is copied to two, so both buffers start
                                // from the same first picture and the deltas can alternate between
                                // them.
                                if (decode_body(body, one, compression))
                                {
                                    Array.Copy(one, two, one.Length);
                                }
                                // A BODY always completes a page, even when its compression method
                                // is unknown.
                                page_done = true;
                                break;

                            case "CAMG":

                                Console.WriteLine("Loading CAMG");
                                Console.WriteLine("--> Size  : {0}", ch_size);
                                byte[] camg = new byte[4];
                                st.Read(camg, 0, camg.Length);

                                // CAMG is a big-endian mode word; bit 0x80 selects extra
                                // half-brite and bit 0x800 HAM.
                                int camg_value = swp(camg[3], camg[2], camg[1], camg[0]);

                                if ((camg_value & 128) == 128)
                                {
                                    Console.WriteLine("--> Extra Half Bright");
                                    extraHalfBrite = true;
                                    // A CMAP read before this has only the full-bright colours,
                                    // so the half-bright entries are made from them here.
                                    for (int h = 0; h < 32; h++)
                                    {
                                        my_rgb_r[32 + h] = my_rgb_r[h] >> 1;
                                        my_rgb_g[32 + h] = my_rgb_g[h] >> 1;
                                        my_rgb_b[32 + h] = my_rgb_b[h] >> 1;
                                    }
                                }

                                if ((camg_value & 2048) == 2048)
                                {
                                    Console.WriteLine("--> Hold And Modify (HAM)");
                                    HAM = true;
                                }

                                break;

                            case "CMAP":

                                Console.WriteLine("Loading Colour Map");
                                Console.WriteLine("--> Size  : {0}", ch_size);

                                // Three bytes per entry, at most 256: a 96-byte chunk gives 32
                                // colours.
                                int colours = Math.Min(ch_size / 3, my_rgb_r.Length);

                                Console.WriteLine("--> Colours  : {0}", colours);
                                byte[] cmap = new byte[chunk_size(ch_size, st)];
                                st.Read(cmap, 0, cmap.Length);

                                int m = 0, n = 0;

                                // Stops early if the stream held fewer bytes than the chunk
                                // claimed.
                                while (n < colours && m + 2 < cmap.Length)
                                {
                                    my_rgb_r[n] = cmap[m];
                                    my_rgb_g[n] = cmap[m + 1];
                                    my_rgb_b[n] = cmap[m + 2];
                                    m += 3;
                                    n++;
                                }

                                // Half-bright entries 32 and up are the first palette entries at
                                // half intensity. When CAMG comes after CMAP, its case makes them.
                                if (extraHalfBrite)
                                {
                                    m = 0;
                                    n = 0;
                                    while (n < colours && 32 + n < my_rgb_r.Length && m + 2 < cmap.Length)
                                    {
                                        my_rgb_r[32 + n] = cmap[m] >> 1;
                                        my_rgb_g[32 + n] = cmap[m + 1] >> 1;
                                        my_rgb_b[32 + n] = cmap[m + 2] >> 1;
                                        m += 3;
                                        n++;
                                    }
                                }
                                break;

                            default:

                                Console.WriteLine("Unknown Chunk! {0}", id);
                                byte[] ignore_block = new byte[chunk_size(ch_size, st)];
                                st.Read(ignore_block, 0, ignore_block.Length);
                                break;
                        }

                        // Chunk data is padded to an even length, so an odd-sized chunk is
                        // followed by one pad byte.
                        if (id != "FORM" && (ch_size & 1) == 1) { st.ReadByte(); }

                        if (page_done) { break; }
                    }

                    // Without a BMHD before the first page there is nothing to draw, so playback
                    // ends.
                    if (abort_play || one.Length == 0) { break; }

                    if (odd == 0)
                    {
                        cydraw(one, bmhd_w, bmhd_h, planes, mask);
                    }
                    else
                    {
                        cydraw(two, bmhd_w, bmhd_h, planes, mask);
                    }

                    // Flipping after the draw makes the next DLTA target the other buffer.
                    odd = 1 - odd;
                    BitmapData data = bmp.LockBits(rect, ImageLockMode.ReadWrite, bmp.PixelFormat);
                    var ptr = data.Scan0;
                    // Copies the whole pixel array in one block; this matches the locked bits
                    // because 32-bit rows are width * 4 bytes with no padding.
                    Marshal.Copy(rgb, 0, ptr, rgb.Length);
                    bmp.UnlockBits(data);
                    frame.show_frame(bmp);
                    // Waits at least one frame time, and keeps waiting while the View is paused,
                    // checking the stop flag after every sleep.
                    do
                    {
                        System.Threading.Thread.Sleep(1000 / bmhd_fps);

                        if (frame.stop_playback)
                        {
                            Console.WriteLine("Stopping IFF ANIM Playback...");
                            break;
                        }
                    } while (frame.pause_playback);

                    if (bytes_pos >= finalsize) { break; }
                    if (frame.stop_playback) { break; }
                }
                // The frames shown are copies, so the worker's own bitmap is released here.
                bmp.Dispose();
            }

        }

        // Runs however playback ended, including when the file is missing.
        frame.set_play_button();
        Console.WriteLine("Finished IFF ANIM Playback!");
    }
    /// <summary>
    /// Applies a method-5 byte-vertical delta to an interleaved picture in place. The planes are
    /// first copied out as separate contiguous blocks, each plane is decoded one byte column at a
    /// time, and the result is copied back. A mask plane after the bit planes of each line is left
    /// as it is. Returns false if the buffer is too small or the method is not 5.
    /// </summary>
    bool decode_delta(byte[] data, int method, byte[] outframe, int mask)
    {
        bool ret = false;
        // Bytes per plane row and per whole plane; width 320 and height 200 give 40 and 8000.
        int line = needed(bmhd_w);
        int plwidth = line * bmhd_h;
        // The whole interleaved picture must fit in outframe before any byte is touched, so a
        // buffer sized by an older header is rejected untouched.
        if ((long)plwidth * (bmhd_d + mask) > outframe.Length) { return false; }
        byte[] buff = new byte[plwidth * bmhd_d];

        // copy y data frame to buffer
        int pcnt = 0;
        for (int p = 0; p < bmhd_d; p++)
        {
            for (int m = 0; m < bmhd_h; m++)
            {
                for (int n = 0; n < line; n++)
                {
                    // Source offset: plane p of line m is at m*line*(depth+mask) + p*line.
                    buff[pcnt] = outframe[(p * line) + (m * line * (bmhd_d + mask)) + n];
                    pcnt++;
                }
            }
        }

        // decode
        if (method == 5)
        {
            // The delta begins with 16 big-endian longs, one per plane, each the offset of that
            // plane's op lists from the start of the data.
            int l = 0;
            int[] poff = new int[16];
            for (int i = 0; i < poff.Length && l + 3 < data.Length; i++) { poff[i] += swp(data[l + 3], data[l + 2], data[l + 1], data[l]); l += 4; }

            for (int i = 0; i < bmhd_d && i < poff.Length; i++)
            {

                l = poff[i];
                int column = 0;
                // An offset of 0 means this plane is unchanged.
                if (l == 0) { continue; }
                // An offset outside the data stops decoding of this and all later planes, yet the
                // result still counts as decoded.
                if (l < 0 || l >= data.Length) { break; }
                int num_code;
                while (true)
                {
                    if (l >= data.Length) { break; }
                    // Each column starts with its op count; a count of 0 leaves the column as it
                    // is.
                    num_code = (data[l++]);
                    // Every column starts at the top of its plane.
                    pcnt = i * plwidth + column;
                    if (num_code != 0)
                    {
                        for (int j = 0; j < num_code && l < data.Length; j++)
                        {
                            // Op 0 is a run: the next byte is the row count and the one after it
                            // the value written down that many rows.
                            if (data[l] == 0)
                            {
                                if (l + 2 >= data.Length)
                                {
                                    l = data.Length;
                                    break;
                                }
                                int run = data[l + 1];
                                for (int a = 0; a < run; a++)
                                {
                                    // Writes past the end of the planes are dropped, but the row
                                    // position still advances.
                                    if (pcnt < buff.Length) { buff[pcnt] = (data[l + 2]); }
                                    pcnt += line;
                                }
                                l += 3;
                            }
                            else
                            {
                                // An op with the top bit set copies the next (op & 127) bytes to
                                // successive rows: 0x83 writes 3 bytes to rows r, r+1 and r+2.
                                if ((data[l] & 128) == 128)
                                {
                                    int literals = data[l] & 127;
                                    l++;
                                    for (int a = 0; a < literals && l < data.Length; a++)
                                    {
                                        if (pcnt < buff.Length) { buff[pcnt] = (data[l]); }
                                        l++;
                                        pcnt += line;
                                    }
                                }
                                else
                                {
                                    // Any other op from 1 to 127 skips that many rows: 0x05 moves
                                    // down 5 rows.
                                    int skip = data[l++];
                                    pcnt += (line * skip);
                                }
                            }
                        }
                    }
                    column++;
                    // One op list per byte column, line of them per plane.
                    if (column == line) { break; }
                }
            }
            ret = true;
        }

        // copy back data to y (frame)
        pcnt = 0;
        // The planes go back to their interleaved places even when method is not 5, so outframe
        // then keeps its data; mask rows are never written.
        int oplw = 0;
        for (int p = 0; p < bmhd_d; p++)
        {
            oplw = p * line;
            for (int m = 0; m < bmhd_h; m++)
            {
                for (int n = 0; n < line; n++)
                {
                    outframe[oplw + (m * line * (bmhd_d + mask)) + n] = buff[pcnt];
                    pcnt++;
                }
            }
        }

        return ret;
    }
    /// <summary>
    /// Fills iff_data from a BODY with method 0, a plain copy of as many bytes as fit, or method 1,
    /// ByteRun1 run-length data; any other method returns false and leaves iff_data as it is.
    /// </summary>
    bool decode_body(byte[] body, byte[] iff_data, int method)
    {
        bool ok = false;
        int body_size = body.Length;

        switch (method)
        {

            case 0:

                Console.WriteLine("Not compressed!");
                Array.Copy(body, iff_data, Math.Min(body.Length, iff_data.Length));
                ok = true;
                break;

            case 1:

                Console.WriteLine("Decompressing!");
                int in_p = 0;
                int out_p = 0;

                while (in_p < body_size)
                {

                    // ByteRun1 control byte: 0-127 copies the next p + 1 bytes, 128 does nothing,
                    // 129-255 repeats the next byte 257 - p times.
                    int p = body[in_p];
                    in_p++;

                    // A control byte with nothing after it ends decoding.
                    if (in_p < body_size)
                    {
                        if (p <= 127)
                        {
                            for (int j = 0; j < p + 1 && in_p < body_size; j++)
                            {
                                // Bytes beyond the end of iff_data are counted in out_p but not
                                // stored.
                                if (out_p < iff_data.Length) { iff_data[out_p] = body[in_p]; }
                                in_p++;
                                out_p++;
                            }
                        }

                        // 128 is a no-op.
                        if (p == 128)
                        {
                            Console.WriteLine("No-op byte found! {0} / {1}", in_p, body_size);
                        }

                        if (p > 128)
                        {
                            // in_p is in range here because of the check above.
                            byte v = body[in_p];
                            in_p++;
                            // 255 - p + 2 is 257 - p: p = 254 writes the value 3 times, p = 129
                            // writes it 128 times.
                            for (int j = 0; j < 255 - p + 2; j++)
                            {
                                if (out_p < iff_data.Length) { iff_data[out_p] = v; }
                                out_p++;
                            }
                        }
                    }
                    else
                    {
                        Console.WriteLine("Exit due to size {0} / {1}", in_p, body_size);
                        break;
                    }
                    if (!(in_p < body_size)) { break; }
                }
                // out_p counts every decoded byte, including any dropped past the buffer, and is
                // only printed.
                Console.WriteLine("Uncompressed bytes {0} should be near ", out_p);
                // Method 1 reports success however much output it produced.
                ok = true;
                break;

            default:

                Console.WriteLine("Unknown compression method so aborting!");
                break;
        }
        return (ok);
    }
}
