using System;
using System.Drawing;
using System.Data;
using System.IO;
using System.Threading;
using System.Linq;
using System.Windows.Forms;



namespace VIEW
{
    public partial class Form1 : Form       // разрешил создавать в системе Form1
    {
        public Form LogWindow;                              // создаю изображение лога
        public PictureBox LogPict;                          // пикчбокс для лога
        public Bitmap LogImage;                             // только битмап сработал

        private string[] names;             // массив с именами файлов
        private StreamWriter sw;
        // переменные для создания временного логовского окна
        private void CreateLog()            // создаю лог окно
        {
            LogWindow = new Form();                                      // создаю объект-окно
            LogWindow.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            LogWindow.MaximizeBox = false;                              //отсутствие кнопки выбора максимального вида
            LogWindow.MinimizeBox = false;
            // The log window is sized to the primary monitor, so it covers only that screen.
            LogWindow.Width = SystemInformation.PrimaryMonitorSize.Width; // задаем ширину обьекта
            LogWindow.Height = SystemInformation.PrimaryMonitorSize.Height; // задаем высоту обьекта
            LogWindow.StartPosition = FormStartPosition.CenterScreen;       // по умолчанию выводится будет в центре экрана

            LogPict = new PictureBox();                                  // создаю картинку
            LogPict.Visible = true;                                      // картинка видима
            LogPict.Width = LogWindow.Width;
            LogPict.Height = LogWindow.Height;
            LogWindow.Controls.Add(LogPict);                            // добавляю пикбокс
            // The window opens black until the first tick shows an image.
            SetImage("tmp/black.bmp");

        }
        // загрузка изображения
        private void SetImage(string pathImage)
        {
            // Each call makes a new Bitmap from a file path; the path must exist, or Bitmap
            // throws. The one shown before is released once the new one replaces it.
            Bitmap shown = LogImage;
            LogImage = new Bitmap(pathImage);                           // выставляю картнику для битмапа                                     
            LogPict.SizeMode = PictureBoxSizeMode.StretchImage;         // картинка изменяется по размеру форма
            LogPict.Image = LogImage;                                   // вывожу картинку на пикбокс
            if (shown != null) shown.Dispose();                         // освобождаю прежнюю картинку и её файл
            LogWindow.Refresh();                                        // обновить
            Application.DoEvents();                                     // дать окну отрисоваться
        }
        // конец создания окна
        double timeshow = 0, timewait = 0;
        int imageCount = 0, imageIndex = 1, shownCount = 0; // imageCount - колчество изображений в папке, imageIndex - переменная по которой будет происходить последовательное добавление изображене

     
        public Form1()                      // first создался
        {
            InitializeComponent();          // делаю назначения
        }
   
        private void bOpen_Click(object sender, EventArgs e)
        {
            lFiles.Items.Clear();           // очищаю список перед
            names = null;                   // и имена вместе с ним
            if (oFileD.ShowDialog() == DialogResult.OK)         // если диалоговое окно выбора спокойно отработало
            {
                string[] files = oFileD.FileNames;      // то мы в переменную идем и сохраняем строчку, которая состоит из пути до файла, с расширением
                // names keeps full paths for loading, while the list shows only file names.
                names = new string[files.Length];       // объявляем размерность массива
                for(int i = 0; i < files.Length; i++)   // проходим в цикле
                {
                    names[i] = files[i];                // базовые наименования - содержат в себе всё вплоть до расширения
                    FileInfo file = new FileInfo(files[i]); // выбирается данный файл
                    string fname = file.Name;           // достается его имя
                    lFiles.Items.Add(fname);            // помещаем его в список
                }
                lCount.Text = lFiles.Items.Count.ToString();  // узнаем итоговое количество
            }
            // names stays null if the selection was not confirmed, and then the count is 0.
            imageCount = names == null ? 0 : names.Count();  // определяем количество имен
        }

           

        private void bStart_Click(object sender, EventArgs e)
        {
            
            
            bool flag = names == null; // признак неправильного параметра или того, что файлы не выбраны
            
            try         // проверка корректности введения времени
            {
                timeshow = Convert.ToDouble(textBox2.Text);
                timewait = Convert.ToDouble(textBox1.Text);
            }
            catch
            {
                MessageBox.Show("Замените точку на запятую!");
                flag = true;
            }

            if (flag== false)
            {
                // Resetting to 0 starts the next run from the first shuffled image.
                imageIndex = 0;
                CreateLog();
                LogWindow.Show();
                // создание таймере
                

                timerName.Interval = 100;                                    // 100 мс
                timerName.Start();
            }
            if (flag) return;
            // The order is written to tmp/<name>.txt, and an existing file with that name is
            // overwritten.
            string outputFile = tBname.Text;                            //создаю уникальное название для файла с позиция - файлами картинкок
            sw = new StreamWriter("tmp/" + outputFile + ".txt");       // открываем файл на запись
            shownCount = 0;                                             // константный счетчик обнуляем
            // The seed is only the current millisecond, 0 to 999, so at most 1000 different orders
            // are possible.
            Random random = new Random(DateTime.Now.Millisecond);
            if (checkBox1.Checked)                                      // "random*" отмечен
                names = names.OrderBy(x => random.Next()).ToArray();                // рандомизируем файлы!
            else
                names = oFileD.FileNames;                               // порядок, как в списке

        }

        // обработка того, что происходит после того, как прошло определенное количество тиков
        private void timerName_Tick(object sender, EventArgs e)
        {
            // imageIndex indexes the shuffled names; once it reaches imageCount, one more tick
            // closes the window and the file.
            if (imageIndex < imageCount)
            {
                shownCount++;   // увеличиваем константный счетчик
                // shownCount counts shown images from 1, so each log line reads like "1 :
                // C:\pics\a.jpg".
                SetImage(names[imageIndex]);                        // вывель в это кол-во секунд картинку 1
                sw.WriteLine(Convert.ToString(shownCount) + " : " + names[imageIndex]);
                // Sleep blocks the UI thread, so the picture stays on screen for the whole
                // interval; for example, timeshow 2 gives 2000 ms.
                Thread.Sleep(Convert.ToInt32(timeshow*1000));       // вывели в течении этого времени
                // The black frame between images comes from this file, relative to the working
                // directory, just like the one loaded in CreateLog.
                SetImage("tmp/black.bmp");                         // вывели черную картинку
                LogWindow.Refresh();                                // обновили окно
                Thread.Sleep(Convert.ToInt32(timewait*1000));       // подождали некоторое время
            }
            else
            {
                // Keeps the last black frame up for one more show interval before closing.
                Thread.Sleep(Convert.ToInt32(timeshow * 1000));     // выводи еще определенное кол-во времени
                LogWindow.Close();                                  // закрыл окно
                timerName.Stop();                                   // выключаем таймер, после того как показали все
                // The order file is only flushed and closed here, so it is complete only after the
                // last tick.
                sw.Close();                                         // закрываем позиционный файл
            }            // конец ветки else
            // конец всего
            imageIndex++;                                     // переход к следующей позиции

        }
    }
}
