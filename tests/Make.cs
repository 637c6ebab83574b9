using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The forms share one X display and the clipboard, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Writes the small media files the tests open, and reads the forms' private parts.
/// </summary>
static class Make
{
    public static readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "viewtests")).FullName;

    /// <summary>Strings are ASCII, byte arrays are copied, any other number is one byte.</summary>
    public static byte[] Cat(params object[] parts)
    {
        MemoryStream m = new MemoryStream();
        foreach (object p in parts)
        {
            if (p is string s) foreach (char c in s) m.WriteByte((byte)c);
            else if (p is byte[] b) m.Write(b, 0, b.Length);
            else m.WriteByte((byte)(int)p);
        }
        return m.ToArray();
    }

    public static byte[] BE(int v, int n) { byte[] b = LE(v, n); Array.Reverse(b); return b; }

    public static byte[] LE(int v, int n)
    {
        byte[] b = new byte[n];
        for (int i = 0; i < n; i++) b[i] = (byte)(v >> (8 * i));
        return b;
    }

    /// <summary>An IFF chunk: id, big-endian size, data and the pad byte for odd sizes.</summary>
    public static byte[] Iff(string id, params object[] data)
    {
        byte[] d = Cat(data);
        return Cat(id, BE(d.Length, 4), d, new byte[d.Length & 1]);
    }

    /// <summary>A RIFF chunk: id, little-endian size, data (RIFF and LIST put their type first).</summary>
    public static byte[] Riff(string id, params object[] data)
    {
        byte[] d = Cat(data);
        return Cat(id, LE(d.Length, 4), d);
    }

    /// <summary>A 4x4 AVI at 50 fps; handler "DIB " with 24 bits or "MSVC" with 16.</summary>
    public static byte[] Avi(string handler, int bits, params byte[][] frames)
    {
        List<object> movi = new List<object> { "movi" };
        foreach (byte[] f in frames) movi.Add(Riff("00db", f));
        return Riff("RIFF", "AVI ",
            Riff("LIST", "hdrl", Riff("avih", new byte[16], LE(frames.Length, 4), new byte[36]),
                Riff("LIST", "strl", Riff("strh", "vids", handler, new byte[12], LE(1, 4), LE(50, 4), new byte[28]),
                    Riff("strf", LE(40, 4), LE(4, 4), LE(4, 4), LE(1, 2), LE(bits, 2), new byte[24]))),
            Riff("LIST", movi.ToArray()));
    }

    /// <summary>A 4x2 FLI (type 0xAF11, speed in 1/70 s) or FLC (0xAF12, speed in ms).</summary>
    public static byte[] Flic(int type, int speed, params byte[][] frames)
    {
        List<object> parts = new List<object> { LE(0, 4), LE(type, 2), LE(frames.Length, 2), LE(4, 2), LE(2, 2), LE(8, 2), LE(0, 2), LE(speed, 4), new byte[108] };
        parts.AddRange(frames);
        return Cat(parts.ToArray());
    }

    /// <summary>A FLIC frame: its 16-byte header, then chunks made by FlicChunk.</summary>
    public static byte[] FlicFrame(params byte[][] chunks)
    {
        List<object> parts = new List<object> { LE(0, 4), LE(0xF1FA, 2), LE(chunks.Length, 2), new byte[8] };
        parts.AddRange(chunks);
        return Cat(parts.ToArray());
    }

    public static byte[] FlicChunk(int type, params object[] data)
    {
        byte[] d = Cat(data);
        return Cat(LE(d.Length + 6, 4), LE(type, 2), d);
    }

    /// <summary>An 8x2 CVC: header, then frames of (type, data).</summary>
    public static byte[] Cvc(int fps, params object[][] frames)
    {
        List<object> parts = new List<object> { new byte[16], BE(8, 2), BE(2, 2), BE(frames.Length, 4), BE(fps, 2), new byte[4] };
        foreach (object[] f in frames)
        {
            byte[] d = Cat(f[1]);
            parts.Add(Cat(BE(0, 2), BE(d.Length, 2), BE((int)f[0], 2), d));
        }
        return Cat(parts.ToArray());
    }

    public static string Save(string name, byte[] data)
    {
        string path = Path.Combine(Dir, name);
        System.IO.File.WriteAllBytes(path, data);
        return path;
    }

    public static T Get<T>(object o, string field)
    {
        Type t = o.GetType();
        while (t.GetField(field, BindingFlags.NonPublic | BindingFlags.Instance) == null) t = t.BaseType;
        return (T)t.GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    public static void Call(object o, string method, params object[] args)
    {
        o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).Invoke(o, args);
    }

    /// <summary>Waits until done() holds, for at most ten seconds, pumping messages if asked.</summary>
    public static void Until(Func<bool> done, bool pump = false)
    {
        DateTime end = DateTime.Now.AddSeconds(10);
        while (!done() && DateTime.Now < end)
        {
            if (pump) Application.DoEvents();
            Thread.Sleep(10);
        }
        Assert.True(done());
    }

    /// <summary>Pumps messages for ms milliseconds.</summary>
    public static void Pump(int ms)
    {
        DateTime end = DateTime.Now.AddMilliseconds(ms);
        Until(() => DateTime.Now > end, true);
    }

    /// <summary>Runs press, closes the message box it shows, and returns the box's text or null.</summary>
    public static string MessageOf(Action press)
    {
        string text = null;
        System.Windows.Forms.Timer close = new System.Windows.Forms.Timer { Interval = 50 };
        close.Tick += (s, e) =>
        {
            foreach (Form box in Application.OpenForms)
            {
                if (box.GetType().Name != "MessageBoxForm") continue;
                close.Stop();
                text = Get<string>(box, "msgbox_text");
                box.Close();
                return;
            }
        };
        close.Start();
        press();
        close.Stop();
        return text;
    }

    public static int Rgb(Image i, int x, int y)
    {
        return ((Bitmap)i).GetPixel(x, y).ToArgb() & 0xFFFFFF;
    }
}
