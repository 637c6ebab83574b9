/*
 * Builds a fixed-size welcome dialog that lists the supported file formats, offers a button to the
 * program's home page and shows one sponsor banner picked at random. The constructor stacks its
 * controls top-down, placing each one from the previous control's Top plus Height, then trims the
 * client height to end just below the banner. A single random index, drawn once per dialog,
 * selects the banner resource, its description and its link. Both buttons share one click handler
 * that dispatches on the button's Name and opens the chosen URL through the shell.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Reflection;
using System.IO;
using System.Diagnostics;

public class Intro : Form
{
    /// <summary>
    /// Kept as a field so the resize handler can re-center the banner after construction.
    /// </summary>
    private Button adbutton;
    /// <summary>
    /// Read again by the click handler, so the link it opens matches the banner and text shown.
    /// </summary>
    private int adnum;
    /// <summary>
    /// These are manifest resource names, and each position must line up with the same position in
    /// url.
    /// </summary>
    string[] pics = {"cointiply.png", "playasia.png", "topcashback.png"};
    string[] url = {"http://cointiply.com/r/REFERRAL_CODE",
                    "https://www.play-asia.com/23/?affiliate_id=AFFILIATE_ID",
                    "https://www.topcashback.co.uk/ref/REFERRAL_ID"};
    Random r = new Random();
	public Intro()
    {
        Text = "Welcome to " + View.prog_name;

        // The 335 height is provisional; the constructor's last step replaces it with a height
        // that fits the content.
        ClientSize = new Size(480,335);
        Font f1 = new Font("Arial",14,FontStyle.Bold);
        Font f2 = new Font("Arial",12);

        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;

        // Subscribed only after the initial size is set, so the handler is not attached while
        // adbutton is still null.
        SizeChanged += Intro_SizeChanged;

        Label title1 = new Label();
        title1.Width = this.ClientRectangle.Width;
        title1.Font = f1;
        title1.Text = "Supported File Formats";
        title1.Top = 10;
        title1.Left = 10;
        this.Controls.Add(title1);

        Label text1 = new Label();
        text1.Font = f2;
        text1.Width = this.ClientRectangle.Width;
        text1.Text = "Note that compatibility may not be 100%!\n";
        text1.Text += "* Image: Amiga IFF / ANIM (Including HAM/EHB), QOI\n";
        text1.Text += "* Cybiko: CVC Video, CVI Image, PIC image\n";
        text1.Text += "* Video: FLI, FLC, AVI (msvc1)";
        text1.Left = 10;
        // Each control's Top is the previous control's Top plus Height, so inserting a control
        // means re-linking the one below it.
        text1.Top = title1.Top + title1.Height;
        text1.AutoSize = true;
        this.Controls.Add(text1);

        Label title2 = new Label();
        title2.Width = this.ClientRectangle.Width;
        title2.Font = f1;
        title2.Text = "Home Page";
        title2.Left = 10;
        // The extra 20 pixels separate one section from the next.
        title2.Top = text1.Top + text1.Height  + 20;
        this.Controls.Add(title2);

        Label text2 = new Label();
        text2.Font = f2;
        text2.AutoSize = true;
        text2.Text = "Click the button below to find updates and more applications!";
        text2.Top = title2.Top + title2.Height;
        text2.Left = 10;
        this.Controls.Add(text2);

        Button b = new Button();
        // The click handler uses this Name to choose the home-page link.
        b.Name = "quatatra";
        b.Text = View.prog_url;
        b.Font = f2;
        b.AutoSize = true;
        b.Top = text2.Top + text2.Height;
        b.Left = 10;
        b.Click += NewButton_Click;
        this.Controls.Add(b);

        Label title3 = new Label();
        title3.Width = this.ClientRectangle.Width;
        title3.Font = f1;
        title3.Text = "Support This Application";
        title3.Top = b.Top + b.Height + 20;
        title3.Left = 10;
        this.Controls.Add(title3);

        Label text3 = new Label();
        text3.Font = f2;
        text3.ForeColor = Color.Green;
        text3.Width = this.ClientRectangle.Width - 20;
        // A maximum height of 0 leaves the height unbounded, so with AutoSize the text wraps at
        // the width and the label grows downward.
        text3.MaximumSize = new Size(this.ClientRectangle.Width - 20,0);
        text3.AutoSize = true;
        text3.Text = "The referral button below helps support this and" +
                     " future games, applications and projects. Thank you for your" +
                     " support!";
        text3.Top = title3.Top + title3.Height;
        text3.Left = 10;
        this.Controls.Add(text3);

        Label text4 = new Label();
        text4.Font = f2;
        text4.Width = this.ClientRectangle.Width - 20;
        text4.MaximumSize = new Size(this.ClientRectangle.Width - 20,0);
        text4.AutoSize = true;
        // r.Next(pics.Length) yields 0, 1 or 2, one index shared by pics, url and the text switch
        // below; adding a sponsor means extending all three together.
        adnum = r.Next(pics.Length);
        switch(adnum)
        {
            case 0:
                    text4.Text += "Earn free bitcoins playing games, watching videos" +
                    " and other activities at Cointiply!" +
                    " Click the button below to find out more!";
                    break;
            case 1:
                    text4.Text += "Play-Asia sells retro and current games and console" +
                                  " accessories as well as toys and figures." + 
                                  " Click the button below to visit!";
                    break;
            case 2:
                    text4.Text += "Save money shopping online with the UK's" +
                    " leading cashback website! Click the button below to find out more!";
                    break;
        }
        text4.Top = text3.Top + text3.Height;
        text4.Left = 10;
        this.Controls.Add(text4);

        Assembly asm = Assembly.GetExecutingAssembly();
        // The name must match an embedded resource exactly for the stream to be found.
        System.IO.Stream res = asm.GetManifestResourceStream(pics[adnum]);
        Bitmap banner = new Bitmap(res);

        adbutton = new Button();
        // This Name routes every sponsor banner to the url entry picked by adnum, whichever
        // sponsor is shown.
        adbutton.Name = "playasia";
        adbutton.BackgroundImage = banner;
        adbutton.Width = banner.Width;
        adbutton.Height = banner.Height;
        // Centers the banner; for example, a 480-pixel client with a 468-pixel banner gives a Left
        // of 6.
        adbutton.Left = (ClientSize.Width - adbutton.Width)/2;
        adbutton.Top = text4.Top + text4.Height + 10;

        adbutton.Click += NewButton_Click;
        this.Controls.Add(adbutton);
        // Shrinks or grows the dialog so it ends 10 pixels below the banner, which also triggers
        // the resize handler.
        ClientSize = new Size(ClientSize.Width,adbutton.Top + adbutton.Height + 10);
    }


    void Intro_SizeChanged(object sender, EventArgs e)
    {
        adbutton.Left = (ClientSize.Width - adbutton.Width)/2;
    }

    public void update()
    {
    }

    /// <summary>
    /// Returns false on any exception from starting the process; the click handler ignores this
    /// result.
    /// </summary>
    private bool openwebpage(string myurl)
    {
        try
        {
            ProcessStartInfo sInfo = new ProcessStartInfo(myurl);
            // Shell execution lets the system open the URL with its default handler instead of
            // treating it as an executable.
            sInfo.UseShellExecute = true;
            Process.Start(sInfo);
        }
        catch
        {
            return false;
        }
        return true;
    }

    private void NewButton_Click(object sender, EventArgs e)
    {
        // The cast holds because only Button controls are wired to this handler.
        Button b = (Button) sender;
        // A Name that matches neither case does nothing.
        switch(b.Name)
        {
            case "quatatra":
                openwebpage(View.prog_url);
                break;
            case "playasia":
                openwebpage(url[adnum]);
                break;
        }
    }
}
