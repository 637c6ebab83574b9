namespace VIEW
{
    partial class Form1
    {
        /// <summary>
        /// Обязательная переменная конструктора.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Освободить все используемые ресурсы.
        /// </summary>
        /// <param name="disposing">истинно, если управляемый ресурс должен быть удален; иначе ложно.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Код, автоматически созданный конструктором форм Windows

        /// <summary>
        /// Требуемый метод для поддержки конструктора — не изменяйте 
        /// содержимое этого метода с помощью редактора кода.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.lFiles = new System.Windows.Forms.ListBox();
            this.oFileD = new System.Windows.Forms.OpenFileDialog();
            this.bOpen = new System.Windows.Forms.Button();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.textBox2 = new System.Windows.Forms.TextBox();
            this.lfreeze = new System.Windows.Forms.Label();
            this.lEnable = new System.Windows.Forms.Label();
            this.lCount = new System.Windows.Forms.Label();
            this.bStart = new System.Windows.Forms.Button();
            this.timerName = new System.Windows.Forms.Timer(this.components);
            this.tBname = new System.Windows.Forms.TextBox();
            this.lnamepost = new System.Windows.Forms.Label();
            this.checkBox1 = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // lFiles
            // 
            this.lFiles.FormattingEnabled = true;
            this.lFiles.Location = new System.Drawing.Point(12, 12);
            this.lFiles.Name = "lFiles";
            this.lFiles.ScrollAlwaysVisible = true;
            this.lFiles.Size = new System.Drawing.Size(305, 225);
            this.lFiles.TabIndex = 0;
            // 
            // oFileD
            // 
            this.oFileD.Multiselect = true;
            // 
            // bOpen
            // 
            this.bOpen.Location = new System.Drawing.Point(323, 146);
            this.bOpen.Name = "bOpen";
            this.bOpen.Size = new System.Drawing.Size(75, 23);
            this.bOpen.TabIndex = 1;
            this.bOpen.Text = "Открыть";
            this.bOpen.UseVisualStyleBackColor = true;
            this.bOpen.Click += new System.EventHandler(this.bOpen_Click);
            // 
            // textBox1
            // 
            this.textBox1.Location = new System.Drawing.Point(323, 45);
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new System.Drawing.Size(146, 20);
            this.textBox1.TabIndex = 2;
            this.textBox1.Text = "3";
            // 
            // textBox2
            // 
            this.textBox2.Location = new System.Drawing.Point(323, 85);
            this.textBox2.Name = "textBox2";
            this.textBox2.Size = new System.Drawing.Size(146, 20);
            this.textBox2.TabIndex = 3;
            this.textBox2.Text = "2";
            // 
            // lfreeze
            // 
            this.lfreeze.AutoSize = true;
            this.lfreeze.Location = new System.Drawing.Point(320, 29);
            this.lfreeze.Name = "lfreeze";
            this.lfreeze.Size = new System.Drawing.Size(123, 13);
            this.lfreeze.TabIndex = 4;
            this.lfreeze.Text = "Время задержки (сек):";
            // 
            // lEnable
            // 
            this.lEnable.AutoSize = true;
            this.lEnable.Location = new System.Drawing.Point(320, 69);
            this.lEnable.Name = "lEnable";
            this.lEnable.Size = new System.Drawing.Size(109, 13);
            this.lEnable.TabIndex = 5;
            this.lEnable.Text = "Время показа (сек):";
            // 
            // lCount
            // 
            this.lCount.AutoSize = true;
            this.lCount.BackColor = System.Drawing.SystemColors.ActiveCaption;
            this.lCount.Location = new System.Drawing.Point(320, 12);
            this.lCount.Name = "lCount";
            this.lCount.Size = new System.Drawing.Size(73, 13);
            this.lCount.TabIndex = 6;
            this.lCount.Text = "#Количество";
            // 
            // bStart
            // 
            this.bStart.Location = new System.Drawing.Point(394, 214);
            this.bStart.Name = "bStart";
            this.bStart.Size = new System.Drawing.Size(75, 23);
            this.bStart.TabIndex = 7;
            this.bStart.Text = "Начать";
            this.bStart.UseVisualStyleBackColor = true;
            this.bStart.Click += new System.EventHandler(this.bStart_Click);
            // 
            // timerName
            // 
            this.timerName.Tick += new System.EventHandler(this.timerName_Tick);
            // 
            // tBname
            // 
            this.tBname.Location = new System.Drawing.Point(323, 188);
            this.tBname.Name = "tBname";
            this.tBname.Size = new System.Drawing.Size(146, 20);
            this.tBname.TabIndex = 8;
            this.tBname.Text = "default";
            // 
            // lnamepost
            // 
            this.lnamepost.AutoSize = true;
            this.lnamepost.Location = new System.Drawing.Point(320, 172);
            this.lnamepost.Name = "lnamepost";
            this.lnamepost.Size = new System.Drawing.Size(112, 13);
            this.lnamepost.TabIndex = 9;
            this.lnamepost.Text = "Имя файла позиций:";
            // 
            // checkBox1
            // 
            this.checkBox1.AutoSize = true;
            this.checkBox1.Checked = true;
            this.checkBox1.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBox1.Location = new System.Drawing.Point(323, 220);
            this.checkBox1.Name = "checkBox1";
            this.checkBox1.Size = new System.Drawing.Size(65, 17);
            this.checkBox1.TabIndex = 10;
            this.checkBox1.Text = "random*";
            this.checkBox1.UseVisualStyleBackColor = true;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(481, 249);
            this.Controls.Add(this.checkBox1);
            this.Controls.Add(this.lnamepost);
            this.Controls.Add(this.tBname);
            this.Controls.Add(this.bStart);
            this.Controls.Add(this.lCount);
            this.Controls.Add(this.lEnable);
            this.Controls.Add(this.lfreeze);
            this.Controls.Add(this.textBox2);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.bOpen);
            this.Controls.Add(this.lFiles);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "TiFreezeViEW";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.ListBox lFiles;
        private System.Windows.Forms.OpenFileDialog oFileD;
        private System.Windows.Forms.Button bOpen;
        private System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.TextBox textBox2;
        private System.Windows.Forms.Label lfreeze;
        private System.Windows.Forms.Label lEnable;
        private System.Windows.Forms.Label lCount;
        private System.Windows.Forms.Button bStart;
        private System.Windows.Forms.Timer timerName;
        private System.Windows.Forms.TextBox tBname;
        private System.Windows.Forms.Label lnamepost;
        private System.Windows.Forms.CheckBox checkBox1;
    }
}
