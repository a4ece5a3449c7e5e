/*
 * A WPF installer window that patches game archives from a package. The constructor builds every
 * path from the working directory, checks for data.wpk, USRDIR\script.mpk, USRDIR\system.mpk and
 * Game.exe, then loads data.wpk into the static 补丁包 and fills the logo, icon and texts from its
 * header. Installing runs checks on the UI thread, then calls MPK替换_自wpk on a background thread
 * and resets the buttons through the Dispatcher. Uninstalling moves the _bak files back over the
 * patched ones. The update button loads updata.wpk into its own WpkPatcher and applies it on top
 * of the current files.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using System.IO;

namespace 汉化补丁安装程序
{
    using System.Diagnostics;
    using System.Security.Permissions;

    internal static class ImageHelper
    {
        /// <summary>
        /// Decodes image bytes from the package into a BitmapImage. Any exception during init or
        /// decode yields null, which leaves the Image empty instead of stopping window
        /// construction.
        /// </summary>
        public static BitmapImage ByteArrayToBitmapImage(byte[] byteArray)
        {
            BitmapImage bmp = null;

            try
            {
                bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.StreamSource = new MemoryStream(byteArray);
                bmp.EndInit();
            }
            catch
            {
                bmp = null;
            }
            return bmp;
        }
    }



    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Loaded once by the constructor and later applied by the install thread in 安装中. It stays
        /// loaded, with its stream open, for the window's lifetime.
        /// </summary>
        private static WpkPatcher 补丁包;

        public string wpk文件 = "";  //wpk补丁总包
        public string 更新文件 = "";
        public string mpk目录;//USRDIR 游戏文件所在目录
        public string 程序目录;

        public string 存档位置 = "";
        public string 帖子 = "";

        public MainWindow()
        {
            InitializeComponent();
            this.MouseLeftButtonDown += MainWindow_MouseLeftButtonDown;
            // GetCurrentDirectory returns the working directory, so every check assumes the
            // program was started with the game folder as its working directory.
            程序目录 = System.IO.Directory.GetCurrentDirectory() + @"\";

            password.Background = Brushes.Transparent;
            password.SelectionBrush = Brushes.Transparent;

            m_L.Background = Brushes.Transparent;
            m_L.Visibility = System.Windows.Visibility.Hidden;

            Thickness thickness = new Thickness();

            wpk文件 = 程序目录 + @"data.wpk";
            mpk目录 = 程序目录 + @"USRDIR";
            更新文件 = 程序目录 + @"updata.wpk";
            // With a debugger attached, the file checks and the update-button layout are skipped,
            // but LoadPatch below still runs on data.wpk.
            if (!System.Diagnostics.Debugger.IsAttached)
            {
                if (!System.IO.File.Exists(wpk文件))
                {
                    System.Windows.MessageBox.Show("补丁数据文件''data.wpk''未找到！", "文件缺失");
                    // The return after Close keeps the constructor from reaching LoadPatch when
                    // data.wpk is missing.
                    this.Close();
                    return;
                }

                
                if (!System.IO.File.Exists(mpk目录 + @"\script.mpk") ||
                    !System.IO.File.Exists(mpk目录 + @"\system.mpk") ||
                    !System.IO.File.Exists(程序目录 + @"Game.exe"))
                {
                    System.Windows.MessageBox.Show("游戏文件未找到！请将此程序放至游戏目录并确认游戏文件是否完整", "游戏未找到");
                    this.Close();
                    return;
                }
                // The update button is shown only when updata.wpk exists, and the install button's
                // left margin is set to match whichever layout is used.
                if (System.IO.File.Exists(更新文件))
                {
                    m_updata.Visibility = System.Windows.Visibility.Visible;
                    
                    thickness = m_安装.Margin;
                    thickness.Left = 18;
                    m_安装.Margin = thickness;
                }
                else
                {
                    m_updata.Visibility = System.Windows.Visibility.Hidden;

                    thickness = m_安装.Margin;
                    thickness.Left = 57;
                    m_安装.Margin = thickness;
                }
                
            }

            补丁包 = new WpkPatcher();
            补丁包.LoadPatch(wpk文件);
            m_logo.Source = ImageHelper.ByteArrayToBitmapImage(补丁包.Getlogo());
            m_icon.Source = ImageHelper.ByteArrayToBitmapImage(补丁包.Geticon());
            m_name.Content = 补丁包.补丁名;
            m_ver.Content = 补丁包.版本;
            m_Gbox.Header = 补丁包.游戏;
            // Line breaks are stored in the description as literal backslash-n pairs. This text is
            // later reused as the accept prompt in Button_Click_1.
            m_tip_text.Text = 补丁包.说明.Replace("\\n", Environment.NewLine);

            存档位置 = 补丁包.存档位置;
            帖子 = 补丁包.帖子;
        }

        private void MainWindow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
        

        private void Hyperlink1_Click(object sender, RoutedEventArgs e)
        {
            Hyperlink h = sender as Hyperlink;
            Process.Start(new ProcessStartInfo(h.NavigateUri.AbsoluteUri));
        }

        private void Hyperlink2_Click(object sender, RoutedEventArgs e)
        {
            Uri uri;
            // 帖子 comes from the package header, so it is opened only when it parses as an absolute
            // http or https URI. Otherwise the click does nothing.
            if (Uri.TryCreate(帖子, UriKind.Absolute, out uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri));
            }
        }

        private void Hyperlink3_Click(object sender, RoutedEventArgs e)
        {
            Hyperlink h = sender as Hyperlink;
            Process.Start(new ProcessStartInfo(h.NavigateUri.AbsoluteUri));
        }

        /// <summary>
        /// 按下“安装补丁”按钮
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            m_L.Visibility = System.Windows.Visibility.Visible;
            if (!System.Diagnostics.Debugger.IsAttached)
            {

                // Declining the prompt, or any failed check below, hides m_L again before
                // returning. The indicator therefore stays visible only while the install thread
                // runs.
                if (System.Windows.MessageBox.Show(m_tip_text.Text, "是否接受？", MessageBoxButton.YesNo) == MessageBoxResult.No)
                {
                    m_L.Visibility = System.Windows.Visibility.Hidden;
                    return;
                }
                if (!System.IO.File.Exists(程序目录 +@"data.wpk"))
                {
                    System.Windows.MessageBox.Show("补丁数据文件''data.wpk''未找到！", "文件缺失");
                    m_L.Visibility = System.Windows.Visibility.Hidden;
                    return;
                }
                if (!System.IO.File.Exists(mpk目录 + @"\script.mpk") ||
                    !System.IO.File.Exists(mpk目录 + @"\system.mpk") ||
                    !System.IO.File.Exists(程序目录 + @"Game.exe"))
                {
                    System.Windows.MessageBox.Show("游戏文件未找到！请将此程序放至游戏目录并确认游戏文件是否完整", "游戏未找到");
                    m_L.Visibility = System.Windows.Visibility.Hidden;
                    return;
                }
            }

            // A single backup is enough to count as installed, since MPK替换_自wpk leaves a _bak file
            // beside each mpk it replaces.
            if (System.IO.File.Exists(mpk目录 + @"\script_bak.mpk") ||
                    System.IO.File.Exists(mpk目录 + @"\system_bak.mpk"))
            {
                System.Windows.MessageBox.Show("检测到已经安装过补丁，如果要再此安装请先‘卸载’补丁", "检测到已安装");
                m_L.Visibility = System.Windows.Visibility.Hidden;
                return;
            }

 
            DirectoryInfo dirInfo = new DirectoryInfo(程序目录);
            // A root such as "C:\" becomes "C" here, and GetHardDiskFreeSpace appends ":\" again
            // so it can match DriveInfo.Name.
            long freeSpace = GetHardDiskFreeSpace(dirInfo.Root.ToString().Replace(":\\", ""));
            // The threshold is 4 × 1024³ = 4,294,967,296 bytes. An unmatched drive reports 0 free
            // bytes, so this check also stops the install.
            long Minspace = (long)1024 * 1024 * 1024 * 4;
            if (freeSpace < Minspace)
            {
                System.Windows.MessageBox.Show("检测到所在磁盘剩余空间小于2GB\n安装过程中大约需要2GB以内的临时空间\n请清理空间后重试", "磁盘空间不足");
                m_L.Visibility = System.Windows.Visibility.Hidden;
                return;
            }

            // The long rewrite runs on a background thread so the window stays responsive and the
            // process can exit without waiting for it. Buttons are disabled in the same handler,
            // so no second run starts.
            Thread 安装线程 = new Thread(new ThreadStart(安装中)); //创建一个线程
            安装线程.IsBackground = true;
            //启动线程
            安装线程.Start();

            //禁用按钮
            m_安装.Content = "安装中...";
            m_安装.IsEnabled = false;
            m_卸载.IsEnabled = false;
            m_L.Visibility = System.Windows.Visibility.Visible;
        }

        public void 安装中()
        {
            // Runs on the worker thread and applies every table entry, starting at index 0.
            补丁包.MPK替换_自wpk(mpk目录, 0);

            // Control updates are marshalled through Dispatcher.Invoke because WPF controls may
            // only be touched from the thread that created them.
            Dispatcher.Invoke(new System.Action(() =>
            {
                m_安装.Content = "安装";
                m_安装.IsEnabled = true;
                m_卸载.IsEnabled = true;
                m_L.Visibility = System.Windows.Visibility.Hidden;
            }), DispatcherPriority.Background);
            System.Windows.MessageBox.Show("补丁安装完成！", "提示");
        }

        /// <summary>传入需要检测的磁盘名[驱动器名]，返回该磁盘的剩余容量[单位B]
        /// </summary>
        public static long GetHardDiskFreeSpace(string str_HardDiskName)
        {
            long totalFreeSpace = 0L;
            // Returns 0 when no drive matches. For example, "C" becomes "C:\" and is compared with
            // each DriveInfo.Name.
            str_HardDiskName = str_HardDiskName + ":\\";
            System.IO.DriveInfo[] drives = System.IO.DriveInfo.GetDrives();
            foreach (System.IO.DriveInfo drive in drives)
            {
                if (drive.Name == str_HardDiskName)
                {
                    totalFreeSpace = drive.TotalFreeSpace;
                }
            }
            return totalFreeSpace;
        }

        /// <summary>
        /// 按下“安装更新补丁”按钮
        /// </summary>
        private void m_updata_Click(object sender, RoutedEventArgs e)
        {
            // Uses a separate WpkPatcher so the main package stays loaded. Unlike installation,
            // this runs on the UI thread and skips the backup and free-space checks, so the window
            // does not respond until it finishes.
            WpkPatcher 更新补丁 = new WpkPatcher();
            更新补丁.LoadPatch(更新文件);

            if (System.Windows.MessageBox.Show(更新补丁.游戏 + "\n" + 更新补丁.补丁名 + "\n" + 更新补丁.版本, "是否继续安装？", MessageBoxButton.YesNo) == MessageBoxResult.No)
            {
                return;
            }

            // The update is applied to the current, possibly patched, mpk files. Existing _bak
            // files are kept, so uninstalling still restores the files from before the first
            // patch.
            更新补丁.MPK替换_自wpk(mpk目录, 0);
            System.Windows.MessageBox.Show("更新补丁安装完成！", "提示");
        }


        private void BtnClose_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Image_MouseLeftButtonDown_1(object sender, MouseButtonEventArgs e)
        {
            
        }
        /// <summary>
        /// 按下“卸载补丁”按钮
        /// </summary>
        private void m_卸载_Click(object sender, RoutedEventArgs e)
        {
            // Both backups must exist. Each patched mpk is deleted first because File.Move fails
            // when its destination already exists.
            mpk目录 = 程序目录 + @"USRDIR";
            if (System.IO.File.Exists(mpk目录 + @"\script_bak.mpk") &&
                System.IO.File.Exists(mpk目录 + @"\system_bak.mpk"))
            {
                if (System.Windows.MessageBox.Show("是否要卸载补丁？", "提示",MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    System.IO.File.Delete(mpk目录 + @"\script.mpk");
                    System.IO.File.Move(mpk目录 + @"\script_bak.mpk", mpk目录 + @"\script.mpk");

                    System.IO.File.Delete(mpk目录 + @"\system.mpk");
                    System.IO.File.Move(mpk目录 + @"\system_bak.mpk", mpk目录 + @"\system.mpk");

                    System.Windows.MessageBox.Show("已卸载补丁，退回到原本语言(仅文本)", "提示");
                }
            }
            else
            {
                System.Windows.MessageBox.Show("未找到备份文件，可能是您还未安装补丁", "提示");
            }
        }
        /// <summary>
        /// 按下“查看存档”按钮
        /// </summary>
        private void m_存档_Click(object sender, RoutedEventArgs e)
        {
            // 存档位置 is appended to the Documents folder with no separator added, so the stored
            // value must supply its own leading backslash. Nothing happens if the folder does not
            // exist.
            string 存档目录 = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal) + 存档位置;
            if (Directory.Exists(存档目录))
            {
                Process.Start(存档目录);
            }
        }


        private void m_logo_KeyDown(object sender, KeyEventArgs e)
        {
            password.TabIndex = -1;
        }

        private void password_KeyDown(object sender, KeyEventArgs e)
        {
            // Only the Return key triggers the check, and the message box appears only when the
            // text matches exactly.
            if (e.Key.ToString() == "Return")
            {
                if (password.Text == "1.048596")
                {
                    MessageBox.Show("链接：http://share.example/s/placeholder 密码：<SHARE_PASSWORD>", "一切都是命运石之门的选择！");
                }
            }
        }
    }
}
