using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static Make;

public class ViewerTests
{
    const int White = 0xFFFFFF, Light = 0xC0C0C0, Dark = 0x606060, Black = 0, Red = 0xFF0000, Green = 0x00FF00, Blue = 0x0000FF;

    /// <summary>
    /// A shown viewer that copies each new picture the UI thread sets in its picture box, with the
    /// time it did so. Frames that a worker set itself are not counted.
    /// </summary>
    class Viewer
    {
        public View v = new View("");
        public List<Bitmap> frames = new List<Bitmap>();
        public List<long> times = new List<long>();
        Stopwatch clock = Stopwatch.StartNew();

        public Viewer()
        {
            Thread ui = Thread.CurrentThread;
            v.Show();
            Image last = v.pictureBox.Image;
            v.pictureBox.Invalidated += (s, e) =>
            {
                if (Thread.CurrentThread != ui || v.pictureBox.Image == last) return;
                last = v.pictureBox.Image;
                frames.Add(new Bitmap(last));
                times.Add(clock.ElapsedMilliseconds);
            };
        }

        public Thread worker { get { return Get<Thread>(v, "backgroundThread"); } }

        /// <summary>Shows the frames the worker hands over until it ends.</summary>
        public void Wait()
        {
            Thread t = worker;
            Until(() => !t.IsAlive, true);
            Application.DoEvents();
        }

        /// <summary>Opens an animation and waits for its worker to end.</summary>
        public List<Bitmap> Play(string file)
        {
            Assert.True(v.open_media(file));
            Wait();
            return frames;
        }

        public void Menu(string text)
        {
            v.actionPerformed(new ToolStripMenuItem(text), null);
        }
    }

    /// <summary>A 20 fps CVC of one-run frames: frame i fills the screen with byte fill(i).</summary>
    static string Runs(string name, int count, Func<int, int> fill)
    {
        return Save(name, Cvc(20, Enumerable.Range(0, count).Select(i => new object[] { 1, Cat(4, fill(i)) }).ToArray()));
    }

    static int[] Row(Image i, int y, params int[] xs)
    {
        return xs.Select(x => Rgb(i, x, y)).ToArray();
    }

    [Fact]
    public void StartsWithMenuToolbarIconsAndNoise()
    {
        View v = new View("");
        ToolStrip[] strips = v.Controls.OfType<ToolStrip>().ToArray();
        Assert.Equal(new[] { "&File", "&Edit", "&Controls", "&Help" }, strips.OfType<MenuStrip>().Single().Items.Cast<ToolStripItem>().Select(i => i.Text));
        ToolStrip bar = strips.Single(s => !(s is MenuStrip));
        Assert.Equal(new[] { "Open", "Play", "Stop", "Pound" }, bar.Items.Cast<ToolStripItem>().Select(i => i.Name));
        Assert.All(bar.Items.Cast<ToolStripItem>(), i => Assert.Equal(new Size(16, 16), i.Image.Size));
        Assert.Equal(new Size(320, 200), v.pictureBox.Image.Size);
    }

    [Fact]
    public void OpensStillImagesOfEachKind()
    {
        View v = new View("");

        Assert.True(v.open_media(Save("a.pic", Cat(0, 0, 8, 2, 0, 0, 0, 0, 0x1B, 0xE4, 0x00, 0xFF))));
        Assert.Equal(new[] { White, Light, Dark, Black, Black, Dark, Light, White }, Row(v.pictureBox.Image, 0, 0, 1, 2, 3, 4, 5, 6, 7));
        Assert.Equal(new[] { White, Black }, Row(v.pictureBox.Image, 1, 3, 4));
        Assert.Equal(new Size(8, 2), v.pictureBox.Size);
        Assert.Equal("Cybiko PIC", v.info_type);

        // rgb, run, rgb, index, diff, luma, rgb
        Assert.True(v.open_media(Save("a.qoi", Cat("qoif", BE(4, 4), BE(2, 4), 4, 0,
            0xFE, 255, 0, 0, 0xC1, 0xFE, 0, 0, 255, 0x32, 0x72, 0xA4, 0x88, 0xFE, 1, 2, 3, new byte[7], 1))));
        Assert.Equal(new[] { Red, Red, Red, Blue }, Row(v.pictureBox.Image, 0, 0, 1, 2, 3));
        Assert.Equal(new[] { Red, 0x00FE00, 0x040204, 0x010203 }, Row(v.pictureBox.Image, 1, 0, 1, 2, 3));
        Assert.Equal(new[] { 4, 2, 32 }, new[] { v.info_w, v.info_h, v.info_d });

        // Delta: every byte starts as the fill byte 0x55, then one byte is skipped and one set.
        Assert.True(v.open_media(Save("a.cvi", Cat("cvim", BE(8, 2), BE(2, 2), 0, 0, 0, 0, BE(2, 2), 0x55, 0, 0, 0, BE(3, 2), 0xFF, 1, 0xFF))));
        Assert.Equal(new[] { Light, Black, Light, Light }, Row(v.pictureBox.Image, 0, 3, 4).Concat(Row(v.pictureBox.Image, 1, 0, 7)));
        Assert.Equal("Delta", v.info_comp);

        // Two planes, ByteRun1: a literal, a repeat, then literals.
        Assert.True(v.open_media(Save("a.iff", Iff("FORM", "ILBM",
            Iff("BMHD", BE(16, 2), BE(2, 2), 0, 0, 0, 0, 2, 0, 1, 0, new byte[8]),
            Iff("CMAP", 0, 0, 0, 255, 0, 0, 0, 255, 0, 0, 0, 255),
            Iff("BODY", 0, 0xFF, 0xFF, 0, 0, 0xFF, 3, 0xF0, 0x0F, 0xF0, 0x0F)))));
        Assert.Equal(new[] { Red, Red, Green, Green }, Row(v.pictureBox.Image, 0, 0, 7, 8, 15));
        Assert.Equal(new[] { Blue, Black, Black, Blue }, Row(v.pictureBox.Image, 1, 3, 4, 11, 12));
        Assert.Equal(new[] { 16, 2, 2 }, new[] { v.info_w, v.info_h, v.info_d });
        Assert.Equal("Amiga ILBM", v.info_type);

        // Six planes and a mask plane in each row, after an odd-sized ANNO; CAMG after CMAP makes
        // entries 32 and up the first colours at half brightness.
        Assert.True(v.open_media(Save("ehb.iff", Iff("FORM", "ILBM", Iff("ANNO", "odd"),
            Iff("BMHD", BE(8, 2), BE(2, 2), 0, 0, 0, 0, 6, 1, 0, 0, new byte[8]),
            Iff("CMAP", 255, 0, 0, 0, 255, 0), Iff("CAMG", BE(0x80, 4)),
            Iff("BODY", 0x40, 0, new byte[8], 0x60, 0, 0xFF, 0, 0x80, 0, new byte[10], 0xFF, 0)))));
        Assert.Equal(new[] { Red, 0x007F00, 0x7F0000, Green }, Row(v.pictureBox.Image, 0, 0, 1, 2).Concat(Row(v.pictureBox.Image, 1, 0)));

        // A second image on the same decoder starts from an empty colour cache.
        Qoi q = new Qoi();
        Assert.True(q.load(Save("red.qoi", Cat("qoif", BE(1, 4), BE(1, 4), 4, 0, 0xFE, 255, 0, 0, new byte[7], 1))));
        Assert.True(q.load(Save("index.qoi", Cat("qoif", BE(1, 4), BE(1, 4), 4, 0, 50, new byte[7], 1))));
        Assert.Equal(Black, q.rgb[0] & 0xFFFFFF);

        Assert.False(v.open_media(""));
        Assert.False(v.open_media(System.IO.Path.Combine(Dir, "missing.qoi")));
    }

    [Fact]
    public void PlaysAviWithDibAndMsvcFrames()
    {
        byte[] red = Enumerable.Repeat(new byte[] { 0, 0, 255 }, 16).SelectMany(b => b).ToArray();
        byte[] greenBlueTop = Enumerable.Repeat(new byte[] { 0, 255, 0 }, 12).Concat(Enumerable.Repeat(new byte[] { 255, 0, 0 }, 4)).SelectMany(b => b).ToArray();
        Viewer p = new Viewer();
        List<Bitmap> f = p.Play(Save("dib.avi", Avi("DIB ", 24, red, greenBlueTop)));
        Assert.Equal(2, f.Count);
        Assert.Equal(Red, Rgb(f[0], 2, 2));
        Assert.Equal(new[] { Blue, Green }, new[] { Rgb(f[1], 0, 0), Rgb(f[1], 0, 1) });
        Assert.Equal(new[] { 4, 4, 2, 50 }, new[] { p.v.info_w, p.v.info_h, p.v.info_frames, p.v.info_fps });

        // One colour; two colours, flags set on the lower rows; eight colours, no flags set.
        p = new Viewer();
        f = p.Play(Save("msvc.avi", Avi("MSVC", 16, Cat(0x00, 0xFC), Cat(0xFF, 0x00, LE(0x001F, 2), LE(0x03E0, 2)),
            Cat(0, 0, LE(0x8000, 2), LE(0x7C00, 2), LE(0, 2), LE(0x03E0, 2), LE(0, 2), LE(0x001F, 2), LE(0, 2), LE(0x7FFF, 2)))));
        Assert.Equal(3, f.Count);
        Assert.Equal(0xF80000, Rgb(f[0], 1, 1));
        Assert.Equal(new[] { 0x00F800, 0x00F800, 0x0000F8, 0x0000F8 }, new[] { 0, 1, 2, 3 }.Select(y => Rgb(f[1], 2, y)));
        Assert.Equal(new[] { 0x0000F8, 0xF8F8F8, 0xF80000, 0x00F800 }, new[] { Rgb(f[2], 0, 0), Rgb(f[2], 3, 0), Rgb(f[2], 0, 3), Rgb(f[2], 3, 3) });
        Assert.Equal("msvc", p.v.info_comp);

        // A 3x2 DIB at half a frame a second, with a sound stream, an odd-sized stream name and an
        // odd-sized sound chunk before the frame, whose rows are padded to 12 bytes.
        p = new Viewer();
        Assert.Null(MessageOf(() => f = p.Play(Save("sound.avi", Riff("RIFF", "AVI ",
            Riff("LIST", "hdrl", Riff("avih", new byte[16], LE(1, 4), new byte[36]),
                Riff("LIST", "strl", Riff("strh", "auds", LE(1, 4), new byte[12], LE(1, 4), LE(8000, 4), new byte[28]),
                    Riff("strf", LE(1, 2), LE(1, 2), LE(8000, 4), LE(8000, 4), LE(1, 2), LE(8, 2)), Riff("strn", "s"), 0),
                Riff("LIST", "strl", Riff("strh", "vids", "DIB ", new byte[12], LE(2, 4), LE(1, 4), new byte[28]),
                    Riff("strf", LE(40, 4), LE(3, 4), LE(2, 4), LE(1, 2), LE(24, 2), new byte[24]))),
            Riff("LIST", "movi", Riff("00wb", 1, 2, 3), 0,
                Riff("01db", 255, 255, 255, 0, 0, 0, 255, 255, 255, 0, 0, 0, 255, 0, 0, 0, 255, 0, 0, 0, 255, 0, 0, 0)))))));
        Assert.Single(f);
        Assert.Equal(new[] { Blue, Green, Red, White, Black, White }, Row(f[0], 0, 0, 1, 2).Concat(Row(f[0], 1, 0, 1, 2)));
        Assert.Equal(new[] { 3, 2, 1, 1 }, new[] { p.v.info_w, p.v.info_h, p.v.info_frames, p.v.info_fps });
    }

    [Fact]
    public void PlaysCvcFramesOfEachType()
    {
        Viewer p = new Viewer();
        List<Bitmap> f = p.Play(Save("a.cvc", Cvc(50,
            new object[] { 0, Cat(0x1B, 0x1B, 0x00, 0xFF) },
            new object[] { 1, Cat(2, 0xFF, 2, 0x00) },
            new object[] { 2, Cat(0xFE, 2, 0xFF) },
            new object[] { 3, Cat(1, 0x1B) })));
        Assert.Equal(4, f.Count);
        Assert.Equal(new[] { White, Light, Dark, Black, White, Black }, Row(f[0], 0, 0, 1, 2, 3).Concat(Row(f[0], 1, 3, 4)));
        Assert.Equal(new[] { Black, White }, new[] { Rgb(f[1], 0, 0), Rgb(f[1], 7, 1) });
        Assert.Equal(new[] { Black, Black }, new[] { Rgb(f[2], 0, 0), Rgb(f[2], 7, 1) });
        Assert.Equal(new[] { White, Light, Black, Black }, new[] { Rgb(f[3], 0, 0), Rgb(f[3], 1, 0), Rgb(f[3], 4, 0), Rgb(f[3], 0, 1) });
        Assert.Equal(new[] { 8, 2, 4, 50 }, new[] { p.v.info_w, p.v.info_h, p.v.info_frames, p.v.info_fps });
    }

    [Fact]
    public void PlaysFliAndFlcFrames()
    {
        // FLI: 64-level colours and a byte run, then a line delta with a literal and a repeat.
        Viewer p = new Viewer();
        List<Bitmap> f = p.Play(Save("a.fli", Flic(0xAF11, 1,
            FlicFrame(FlicChunk(11, LE(1, 2), 0, 2, 63, 0, 0, 0, 0, 63), FlicChunk(15, 1, 4, 1, 1, 0xFC, 0, 1, 0, 1)),
            FlicFrame(FlicChunk(12, LE(1, 2), LE(1, 2), 2, 1, 1, 1, 0, 0xFF, 1)))));
        Assert.Equal(2, f.Count);
        Assert.Equal(new[] { 0x0000FC, 0xFC0000, 0x0000FC, 0xFC0000 }, Row(f[0], 0, 3).Concat(Row(f[0], 1, 0, 1, 2)));
        Assert.Equal(new[] { 0xFC0000, 0x0000FC, 0x0000FC, 0x0000FC }, Row(f[1], 1, 0, 1, 2, 3));
        Assert.Equal("FLI (0xAF11)", p.v.info_comp);

        // FLC: 256-level colours, in a chunk that ends with a pad byte, and raw pixels, twice.
        p = new Viewer();
        f = p.Play(Save("a.flc", Flic(0xAF12, 20,
            FlicFrame(FlicChunk(4, LE(1, 2), 0, 2, 255, 0, 0, 0, 255, 0, 0), FlicChunk(16, 0, 1, 0, 1, 1, 1, 0, 0)),
            FlicFrame(FlicChunk(16, 1, 1, 1, 1, 0, 0, 0, 1)))));
        Assert.Equal(2, f.Count);
        Assert.Equal(new[] { Red, Green, Green, Red }, Row(f[0], 0, 0, 1).Concat(Row(f[0], 1, 1, 2)));
        Assert.Equal(new[] { Green, Red, Green }, Row(f[1], 0, 3).Concat(Row(f[1], 1, 0, 3)));
        Assert.Equal(new[] { 4, 2, 2, 50 }, new[] { p.v.info_w, p.v.info_h, p.v.info_frames, p.v.info_fps });

        // A zero speed, and a frame longer than a second, play at 1 fps.
        foreach (int speed in new[] { 0, 2000 })
        {
            p = new Viewer();
            Assert.Single(p.Play(Save("slow.flc", Flic(0xAF12, speed, FlicFrame(FlicChunk(16, new byte[8]))))));
            Assert.Equal(1, p.v.info_fps);
        }
    }

    [Fact]
    public void PlaysAnimDeltasOnEveryRowAndPlaneAtItsFrameTime()
    {
        // Plane 0's pointer is 0; plane 1 gets a run down column 0 and two literals down column 1.
        byte[] delta = Cat(BE(0, 4), BE(64, 4), new byte[56], 1, 0, 2, 0, 2, 0x81, 0xFF, 0x81, 0x00);
        byte[] deltaForm = Iff("FORM", "ILBM", Iff("ANHD", 5, 0, new byte[12], BE(6, 4), 0, new byte[21]), Iff("DLTA", delta));
        Viewer p = new Viewer();
        // Three colours make CMAP odd-sized, like the DLTA.
        List<Bitmap> f = p.Play(Save("a.anim", Iff("FORM", "ANIM",
            Iff("FORM", "ILBM",
                Iff("BMHD", BE(16, 2), BE(2, 2), 0, 0, 0, 0, 2, 0, 0, 0, new byte[8]),
                Iff("CMAP", 0, 0, 0, 255, 0, 0, 0, 255, 0),
                Iff("BODY", 0xFF, 0, 0, 0, 0, 0, 0, 0xFF)),
            deltaForm, deltaForm)));
        Assert.Equal(3, f.Count);
        Assert.Equal(new[] { Red, Black, Black, Green }, Row(f[0], 0, 7, 8).Concat(Row(f[0], 1, 7, 8)));
        Assert.Equal(new[] { Red, Green, Black, Black }, Row(f[1], 0, 7, 8).Concat(Row(f[1], 1, 7, 8)));
        Assert.Equal(new[] { Red, Green, Black, Black }, Row(f[2], 0, 7, 8).Concat(Row(f[2], 1, 7, 8)));
        // reltime 6 is a tenth of a second.
        Assert.InRange(p.times[2] - p.times[1], 80, 400);
        Assert.Equal("Amiga ILBM Animation", p.v.info_type);
        Assert.False(p.v.IsDisposed);

        // After an odd-sized ANNO, six planes and a mask plane in each row; extra half-bright set
        // by a CAMG after the CMAP makes index 32 half red.
        p = new Viewer();
        f = p.Play(Save("ehb.anim", Iff("FORM", "ANIM", Iff("FORM", "ILBM", Iff("ANNO", "odd"),
            Iff("BMHD", BE(8, 2), BE(2, 2), 0, 0, 0, 0, 6, 1, 0, 0, new byte[8]),
            Iff("CMAP", 255, 0, 0, 0, 255, 0), Iff("CAMG", BE(0x80, 4)), Iff("BODY", new byte[10], 0x80, 0, 0xFF, 0, 0x80, 0, new byte[10], 0xFF, 0)))));
        Assert.Equal(new[] { 0x7F0000, Green }, new[] { Rgb(f[0], 0, 0), Rgb(f[0], 0, 1) });
    }

    [Fact]
    public void InformationShowsTheLoadTimeOfAStillAndTheFramesOfAnAnimation()
    {
        Viewer p = new Viewer();
        // 4960000 black pixels in runs of 62: enough work that the load takes tens of milliseconds, well over the 1 ms it needs.
        Assert.True(p.v.open_media(Save("big.qoi", Cat("qoif", BE(2000, 4), BE(2480, 4), 4, 0, Enumerable.Repeat((byte)0xFD, 80000).ToArray(), new byte[7], 1))));
        long time = Get<long>(p.v, "info_time");
        Assert.InRange(time, 1, 10000);
        Assert.Equal("2000 x 2480 x 32\nQuite Okay Image (QOI)\nCompressed\nTime Taken: " + time, MessageOf(() => p.Menu("Information")));

        p.Play(Save("info.cvc", Cvc(25, new object[] { 1, Cat(4, 0) }, new object[] { 1, Cat(4, 0xFF) })));
        Assert.Equal("8 x 2 x 2\nCybiko Video\nCVD1\n2 frames @ 25 fps", MessageOf(() => p.Menu("Information")));
    }

    [Fact]
    public void ReplayWaitsForTheWorkerThenPlaysTheFileAgainFromItsFirstFrame()
    {
        // A white frame, then seven black ones.
        Viewer p = new Viewer();
        Assert.True(p.v.open_media(Runs("replay.cvc", 8, i => i == 0 ? 0 : 0xFF)));
        Thread old = p.worker;
        Make.Until(() => p.frames.Count > 1, true);
        p.Menu("Replay");
        Assert.False(old.IsAlive);
        p.Wait();
        List<int> shown = p.frames.Select(f => Rgb(f, 0, 0)).ToList();
        int again = shown.LastIndexOf(White);
        Assert.InRange(again, 2, 8);
        Assert.Equal(Enumerable.Repeat(Black, 7), shown.Skip(again + 1));
    }

    [Fact]
    public void QuitEndsThePlayingWorkerAndClosesTheWindow()
    {
        Viewer p = new Viewer();
        Assert.True(p.v.open_media(Runs("quit.cvc", 40, i => 0xFF)));
        Make.Until(() => p.frames.Count > 0, true);
        p.Menu("Quit");
        Assert.False(p.worker.IsAlive);
        Assert.True(p.v.IsDisposed);
    }

    [Fact]
    public void StopEndsAndPauseHoldsTheWorker()
    {
        Viewer p = new Viewer();
        Assert.True(p.v.open_media(Runs("long.cvc", 40, i => i % 2 * 0xFF)));
        Make.Until(() => p.frames.Count > 0, true);
        p.Menu("Pause");
        Pump(100);
        int held = p.frames.Count;
        Pump(300);
        Assert.Equal(held, p.frames.Count);
        p.Menu("Pause");
        Make.Until(() => p.frames.Count > held, true);
        p.Menu("Stop");
        Assert.True(p.worker.Join(500));
        Application.DoEvents();
        Assert.InRange(p.frames.Count, held + 1, 20);
    }

    [Fact]
    public void DroppingAFileStopsThePlayingAnimation()
    {
        Viewer p = new Viewer();
        Action<string> drop = file => Call(p.v, "View_DragDrop", p.v, new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { file }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
        Assert.True(p.v.open_media(Runs("black.cvc", 40, i => 0xFF)));
        Thread old = p.worker;
        Make.Until(() => p.frames.Count > 0, true);
        // Black frames drawn while nothing is shown must not follow the white ones.
        Thread.Sleep(120);
        byte[] whiteFrame = FlicFrame(FlicChunk(4, LE(1, 2), 0, 1, 255, 255, 255), FlicChunk(16, new byte[8]));
        drop(Save("white.flc", Flic(0xAF12, 20, whiteFrame, whiteFrame, whiteFrame)));
        Assert.False(old.IsAlive);
        int before = p.frames.Count;
        p.Wait();
        Assert.NotEmpty(p.frames.Skip(before));
        Assert.All(p.frames.Skip(before), b => Assert.Equal(White, Rgb(b, 0, 0)));

        // Nor cover a white still dropped after them.
        Assert.True(p.v.open_media(Runs("black.cvc", 40, i => 0xFF)));
        Make.Until(() => Rgb(p.v.pictureBox.Image, 0, 0) == Black, true);
        Thread.Sleep(120);
        drop(Save("white.pic", Cat(0, 0, 4, 1, 0, 0, 0, 0, 0)));
        Pump(200);
        Assert.Equal(White, Rgb(p.v.pictureBox.Image, 0, 0));
    }

    [Fact]
    public void CopyPutsTheShownPictureOnTheClipboard()
    {
        View v = new View("");
        v.Show();
        Assert.True(v.open_media(Save("c.pic", Cat(0, 0, 4, 1, 0, 0, 0, 0, 0x1B))));
        v.actionPerformed(new ToolStripMenuItem("Copy"), null);
        // The copied picture outlives the one shown, which the next file releases.
        Assert.True(v.open_media(Save("red.qoi", Cat("qoif", BE(1, 4), BE(1, 4), 4, 0, 0xFE, 255, 0, 0, new byte[7], 1))));
        Application.DoEvents();
        // Mono takes the X selection once messages are pumped, and hands its BITMAP target out as
        // a serialized Bitmap; another client reads it while this thread answers the request.
        Process x = Process.Start(new ProcessStartInfo("xclip", "-selection clipboard -t BITMAP -o") { UseShellExecute = false, RedirectStandardOutput = true });
        MemoryStream data = new MemoryStream();
        Task read = x.StandardOutput.BaseStream.CopyToAsync(data);
        Make.Until(() => x.HasExited && read.IsCompleted, true);
        data.Position = 0;
        Bitmap copied = (Bitmap)new BinaryFormatter().Deserialize(data);
        Assert.Equal(new[] { White, Light, Dark, Black }, Row(copied, 0, 0, 1, 2, 3));
    }

    [Fact]
    public void WelcomeDialogShowsABanner()
    {
        Intro intro = new Intro();
        Button banner = intro.Controls.OfType<Button>().Single(b => b.Name == "playasia");
        Assert.Equal(new Size(300, 60), banner.BackgroundImage.Size);
        Assert.Equal(banner.BackgroundImage.Size, banner.Size);
    }
}
