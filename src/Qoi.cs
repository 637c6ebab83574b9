/*
 * Decodes a QOI image file into an array of packed opaque RGB integers and records its width,
 * height and bit depth in public fields. The `load` method reads the 14-byte header, rejects bad
 * magic or dimensions, then walks the chunk stream, rebuilding each pixel from the previous one or
 * from a 64-slot colour cache that the private `cache_add` fills as pixels are produced. After
 * decoding it packs every pixel into `rgb`, and any exception makes `load` return false.
 */
using System;
using System.IO;

public class Qoi
{
    public const string bmhd_type = "Quite Okay Image (QOI)";
    /// <summary>
    /// Width, height and bit depth are assigned only once the header checks pass; `bmhd_d` is the
    /// channel count times 8.
    /// </summary>
    public int bmhd_w;
    public int bmhd_h;
    public int bmhd_d;
    /// <summary>
    /// One int per pixel, row-major, filled as 0xFFRRGGBB, so alpha is always dropped in favour of
    /// full opacity.
    /// </summary>
    public int[] rgb;
    /// <summary>
    /// Replaced with a reason text when the header or dimensions are rejected.
    /// </summary>
    public string bmhd_comp_txt = "Compressed";

    private struct my_rgba
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;
    }

    /// <summary>
    /// Slots default to all-zero bytes, so an index chunk that points at an unfilled slot yields
    /// transparent black.
    /// </summary>
    private my_rgba[] cache = new my_rgba[64];
    /// <summary>
    /// Packs four bytes little-endian with `w` lowest; `load` passes header bytes in reverse to
    /// read big-endian values, e.g. bytes 00 00 01 00 become swp(0,1,0,0) = 256.
    /// </summary>
    private int swp(byte w, byte x, byte y, byte z)
    {
        return w + (x << 8) + (y << 16) + (z << 24);
    }

    private void cache_add(byte r, byte g, byte b, byte a)
    {
        // QOI colour hash; for example, opaque black gives 255 * 11 % 64 = 53.
        int ndx = (r * 3 + g * 5 + b * 7 + a * 11) % 64;
        cache[ndx].r = r;
        cache[ndx].g = g;
        cache[ndx].b = b;
        cache[ndx].a = a;
    }

    /// <summary>
    /// Returns true only when the header is valid and the pixel loop finished without an exception.
    /// </summary>
    public bool load(string fn)
    {
        bool loaded = false;
        try
        {
            if (File.Exists(fn))
            {
                byte[] tmp = File.ReadAllBytes(fn);
                // Width sits at bytes 4–7 and height at 8–11, both big-endian.
                int width = swp(tmp[7], tmp[6], tmp[5], tmp[4]);
                int height = swp(tmp[11], tmp[10], tmp[9], tmp[8]);
                int channels = tmp[12];
                Console.WriteLine("--> File Size {0}", tmp.Length);
                Console.WriteLine("--> Dimensions  : {0} x {1}", width, height);
                Console.WriteLine("--> Depth  : {0} bit", channels * 8);
                string header;
                // The first four bytes are compared as characters against the QOI magic.
                header = "" + (char)tmp[0] + (char)tmp[1] + (char)tmp[2] + (char)tmp[3];
                if (header != "qoif")
                {
                    Console.WriteLine("This does not look like a valid QOI file...");
                    bmhd_comp_txt = "Invalid QOI header";
                    return (false);
                }
                if (!(width > 0 && height > 0))
                {
                    Console.WriteLine("These dimensions do not seem right...");
                    bmhd_comp_txt = "Invalid QOI dimensions";
                    return (false);
                }
                // Every encoded byte yields at most 62 pixels (the longest run),
                // so the pixel count cannot exceed what the data can describe.
                long pixelCount = (long)width * height;
                // The 14 header bytes are excluded, so a 114-byte file allows at most 100 * 62 =
                // 6200 pixels.
                if (pixelCount > int.MaxValue || pixelCount > (long)(tmp.Length - 14) * 62)
                {
                    Console.WriteLine("These dimensions do not seem right...");
                    bmhd_comp_txt = "Invalid QOI dimensions";
                    return (false);
                }

                bmhd_w = width;
                bmhd_h = height;
                bmhd_d = channels * 8;
                rgb = new int[bmhd_w * bmhd_h];
                my_rgba[] raw = new my_rgba[width * height];
                // Every image starts with an empty colour cache.
                cache = new my_rgba[64];
                int qpos = 0;
                int pointer = 14;
                my_rgba p;

                p.r = 0;
                p.g = 0;
                p.b = 0;
                // Decoding starts from opaque black, as the format requires.
                p.a = 255;
                int runLength;
                bool found;
                while (true)
                {
                    runLength = 0;
                    found = false;
                    // Reading past the end of the data throws, which the catch turns into a false
                    // result.
                    byte tag = tmp[pointer++];
                    switch (tag)
                    {
                        case 0xFE:		// QOI_OP_RGB
                            p.r = tmp[pointer++];
                            p.g = tmp[pointer++];
                            p.b = tmp[pointer++];
                            found = true;
                            break;
                        case 0xFF:		// QOI_OP_RGBA
                            p.r = tmp[pointer++];
                            p.g = tmp[pointer++];
                            p.b = tmp[pointer++];
                            p.a = tmp[pointer++];
                            found = true;
                            break;
                    }
                    // The two 8-bit tags are handled first because their top two bits would
                    // otherwise read as a run.
                    if (!found)
                    {
                        byte partag = tag;
                        tag = (byte)((tag & 0xC0) >> 6);
                        switch (tag)
                        {
                            case 0:		// QOI_OP_INDEX
                                {
                                    int index = partag & 0x3F;
                                    if (index >= 0 && index <= 63)
                                    {
                                        p.r = cache[index].r;
                                        p.g = cache[index].g;
                                        p.b = cache[index].b;
                                        p.a = cache[index].a;
                                    }
                                }
                                break;
                            case 1:		// QOI_OP_DIFF
                                {
                                    byte dr = (byte)((partag & 0x30) >> 4);
                                    byte dg = (byte)((partag & 0x0C) >> 2);
                                    byte db = (byte)((partag & 0x03));
                                    // Byte subtraction wraps, so a stored 0 becomes 254, and
                                    // adding that to a channel subtracts 2 modulo 256.
                                    dr -= 2;
                                    dg -= 2;
                                    db -= 2;
                                    p.r = (byte)(p.r + dr);
                                    p.g = (byte)(p.g + dg);
                                    p.b = (byte)(p.b + db);
                                }
                                break;
                            case 2:		// QOI_OP_LUMA
                                {
                                    byte nextB = tmp[pointer++];
                                    // Green changes by -32..31, and red and blue take their 4-bit
                                    // offsets (bias 8) relative to that green change.
                                    int dg = (partag & 0x3F) - 32;
                                    int dr = ((nextB & 0xF0) >> 4) + dg - 8;
                                    int db = (nextB & 0x0F) + dg - 8;
                                    p.r = (byte)(p.r + (byte)dr);
                                    p.g = (byte)(p.g + (byte)dg);
                                    p.b = (byte)(p.b + (byte)db);
                                }
                                break;
                            case 3:		// QOI_OP_RUN
                                // A run value of n writes n + 1 copies of the current pixel, and a
                                // value of 0 takes the single-pixel path below.
                                runLength = (byte)(partag & 0x3F);
                                break;
                            default:
                                Console.WriteLine("Unknown tag! {0}", tag);
                                break;
                        }
                    }
                    if (runLength > 0)
                    {
                        // The `qpos` bound stops a run from overrunning the pixel buffer.
                        for (int i = 0; i < runLength + 1 && qpos < raw.Length; ++i)
                        {
                            raw[qpos].r = p.r;
                            raw[qpos].g = p.g;
                            raw[qpos].b = p.b;
                            raw[qpos].a = p.a;
                            qpos++;
                        }
                    }
                    else
                    {
                        // Only freshly produced pixels enter the cache, because a run repeats a
                        // pixel that is already there.
                        cache_add(p.r, p.g, p.b, p.a);
                        raw[qpos].r = p.r;
                        raw[qpos].g = p.g;
                        raw[qpos].b = p.b;
                        raw[qpos].a = p.a;
                        qpos++;
                    }
                    // Decoding stops once every pixel is filled or the data runs out, whichever
                    // comes first.
                    if (!(qpos < (width * height))) break;
                    if (!(pointer < tmp.Length)) break;
                }

                qpos = 0;
                for (int row = 0; row < height; row++)
                {
                    for (int column = 0; column < width; column++)
                    {
                        // Subtracting 2^24 sets the top byte to 0xFF, so black becomes -16777216
                        // (0xFF000000) and white becomes -1.
                        rgb[qpos] = -(256 * 256 * 256) + (raw[qpos].r * 256 * 256) + (raw[qpos].g * 256) + (raw[qpos].b);
                        qpos++;
                    }
                }

                loaded = true;

            }
        }
        catch (Exception e)
        {
            Console.WriteLine("Exception {0}", e);
        }
        return (loaded);
    }
}
