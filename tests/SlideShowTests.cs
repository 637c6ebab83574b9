using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VIEW;
using Xunit;
using static Make;

public class SlideShowTests
{
    public SlideShowTests()
    {
        // The show reads tmp/black.bmp and writes tmp/<name>.txt beside the program.
        Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
    }

    static string[] Images()
    {
        return new[] { Color.Red, Color.Lime, Color.Blue, Color.Yellow, Color.Cyan, Color.Magenta }.Select(c =>
        {
            Bitmap b = new Bitmap(8, 8);
            using (Graphics g = Graphics.FromImage(b)) g.Clear(c);
            string path = Path.Combine(Dir, c.Name + ".png");
            b.Save(path, ImageFormat.Png);
            return path;
        }).ToArray();
    }

    /// <summary>Presses Открыть and chooses the files in the dialog it shows.</summary>
    static Form1 Opened(string[] files)
    {
        Form1 form = new Form1();
        form.Show();
        OpenFileDialog dialog = Get<OpenFileDialog>(form, "oFileD");
        // Mono's dialog hangs if it closes while it still makes thumbnails of the images in the
        // folder it shows, which is the folder it remembers unless it is given one without images.
        dialog.InitialDirectory = Environment.CurrentDirectory;
        Timer answer = new Timer { Interval = 50 };
        answer.Tick += (s, e) =>
        {
            answer.Stop();
            Get<ComboBox>(dialog, "fileNameComboBox").Text = string.Join(" ", files.Select(f => "\"" + f + "\""));
            Get<Button>(dialog, "openSaveButton").PerformClick();
        };
        answer.Start();
        Get<Button>(form, "bOpen").PerformClick();
        return form;
    }

    /// <summary>Presses Начать with no show or wait time and returns the order file's lines.</summary>
    static string[] Show(Form1 form, bool random)
    {
        Get<TextBox>(form, "textBox1").Text = "0";
        Get<TextBox>(form, "textBox2").Text = "0";
        Get<TextBox>(form, "tBname").Text = "order";
        Get<CheckBox>(form, "checkBox1").Checked = random;
        Get<Button>(form, "bStart").PerformClick();
        Until(() => !Get<Timer>(form, "timerName").Enabled, true);
        return File.ReadAllLines("tmp/order.txt");
    }

    [Fact]
    public void OpeningFilesListsThemAndTheirCount()
    {
        string[] images = Images();
        Form1 form = Opened(images);
        Assert.Equal(images.Select(Path.GetFileName), Get<ListBox>(form, "lFiles").Items.Cast<string>());
        Assert.Equal("6", Get<Label>(form, "lCount").Text);
    }

    [Fact]
    public void ShowLogsEachImageOnceAndShufflesOnlyWhenRandomIsChecked()
    {
        string[] images = Images();
        Form1 form = Opened(images);

        // Six images leave one chance in 720 that a shuffle keeps the listed order.
        string[] shuffled = Show(form, true);
        Assert.Equal(new[] { "1", "2", "3", "4", "5", "6" }, shuffled.Select(l => l.Split(new[] { " : " }, 2, StringSplitOptions.None)[0]));
        Assert.Equal(images.OrderBy(i => i), shuffled.Select(l => l.Substring(4)).OrderBy(i => i));

        Assert.Equal(images.Select((f, i) => (i + 1) + " : " + f), Show(form, false));
    }

    [Fact]
    public void StartRefusesATimeThatIsNotANumber()
    {
        Form1 form = Opened(Images());
        File.Delete("tmp/refused.txt");
        Get<TextBox>(form, "textBox2").Text = "2.x";
        Get<TextBox>(form, "tBname").Text = "refused";
        Assert.Equal("Замените точку на запятую!", MessageOf(Get<Button>(form, "bStart").PerformClick));
        Assert.Null(form.LogWindow);
        Assert.False(Get<Timer>(form, "timerName").Enabled);
        Assert.False(File.Exists("tmp/refused.txt"));
    }

    [Fact]
    public void StartWithNoFilesShowsNothing()
    {
        Form1 form = new Form1();
        form.Show();
        File.Delete("tmp/none.txt");
        Get<TextBox>(form, "tBname").Text = "none";
        Get<Button>(form, "bStart").PerformClick();
        Assert.Null(form.LogWindow);
        Assert.False(Get<Timer>(form, "timerName").Enabled);
        Assert.False(File.Exists("tmp/none.txt"));
    }
}
