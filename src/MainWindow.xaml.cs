/*
 * Runs the skin browser window. On initialization it creates a SkinDatabase, which loads itself on
 * the thread pool, and a one-second Timer polls IsReady until loading ends, then posts a list
 * refresh to the dispatcher. The list always shows displayedList, which SkinDatabase.GetList
 * refills in place for the full list and for searches started with Enter. Double-clicking an item
 * swaps the list panel for a details panel filled by UpdateSkinInfo, which fetches the screenshot
 * on a pool thread. Installs also run on a pool thread, and every control update is posted back
 * through the Dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Threading;

using System.Collections.ObjectModel;
using System.Windows.Threading;

namespace SkinCollection
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The one collection bound to skinList; GetList clears and refills it, so the bound object
        /// never changes.
        /// </summary>
        private ObservableCollection<SkinInfo> displayedList = new ObservableCollection<SkinInfo>();
        private SkinDatabase skinDatabase = null;
        private bool databaseLoaded = false;
        /// <summary>
        /// Kept in a field so the callback can dispose it once loading has finished.
        /// </summary>
        private Timer timer;

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Starts loading the database once the window's elements exist.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            LoadDatabase();
        }

        /// <summary>
        /// Timer callback on a thread-pool thread, fired every 1000 ms. It returns early until the
        /// background load sets isReady, then disposes the timer so polling stops. It does not
        /// touch skinList itself and goes through InvokeListUpdate to reach the UI thread.
        /// </summary>
        private void DatabaseLoadingCheck(Object state)
        {
            if (skinDatabase == null)
                return;
            if (!skinDatabase.IsReady())
                return;
            timer.Dispose();
            databaseLoaded = true;
            InvokeListUpdate();
        }

        private void LoadDatabase()
        {
            databaseLoaded = false;
            skinDatabase = new SkinDatabase();

            // A due time of 0 makes the first check run at once, then every 1000 ms.
            timer = new Timer(DatabaseLoadingCheck, null, 0, 1000);
        }

        /// <summary>
        /// Must run on the UI thread, because GetList changes the bound displayedList.
        /// </summary>
        private void RefreshList()
        {
            skinDatabase.GetList(displayedList, null);
            skinList.ItemsSource = displayedList;
        }

        private void InvokeListUpdate()
        {
            if (skinDatabase == null)
                return;
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(()
                =>
            {
                RefreshList();
            }));
        }

        /// <summary>
        /// Called on a pool thread because the download blocks; only building the image and setting
        /// the control are posted to the dispatcher. A null path, meaning no screenshot or a failed
        /// download, leaves the image hidden.
        /// </summary>
        private void LoadScreenShot(SkinInfo si)
        {
            string localFile = skinDatabase.DownloadScreenShotForSkin(si);
            if (localFile == null)
                return;
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(()
            =>
            {
                // LoadBitmapImage returns null for a missing or undecodable file, and the
                // screenshot then stays hidden.
                BitmapImage shot = SkinInfo.LoadBitmapImage(localFile);
                if (shot == null)
                    return;
                try
                {
                    screenshot.Source = shot;
                    screenshot.Visibility = System.Windows.Visibility.Visible;
                }
                catch
                {
                }
            }));
        }

        /// <summary>
        /// CheckLocal hashes the installed file and finds its entry in the version history. A
        /// matching current version hides the install button, an older match offers an update, and
        /// no match shows the not-installed label. localVersion is null both when no file exists
        /// and when the file's hash is not in the history, so both cases show as not installed. The
        /// button is re-enabled here after install_Click disabled it.
        /// </summary>
        private void UpdateSkinInfo(SkinInfo si)
        {
            if (si == null)
                return;
            si.CheckLocal();

            install.IsEnabled = true;
            if (si.localVersion != null)
            {
                versionInfo.Content = si.localVersion.version == si.version ? "актуальная" : "есть новее";
                if (si.localVersion.version == si.version)
                {
                    install.Visibility = System.Windows.Visibility.Hidden;
                }
                else
                {
                    install.Visibility = System.Windows.Visibility.Visible;
                    install.Content = "Обновить";
                }
            }
            else
            {
                versionInfo.Content = "не установлено";
                install.Visibility = System.Windows.Visibility.Visible;
                install.Content = "Установить";
            }
            authorName.Content = si.author != null ? si.author : "неизвестен";
            modelName.Content = si.model != null ? si.model : "неизвестно";
            squadName.Content = si.squad != null ? si.squad : "нет";
            // load image
            screenshot.Visibility = System.Windows.Visibility.Hidden;

            // The screenshot was hidden just above, so the previous skin's image is not shown
            // while this one loads. Only LoadScreenShot makes it visible again.
            ThreadPool.QueueUserWorkItem(o =>
            {
                LoadScreenShot(si);
            });
        }

        /// <summary>
        /// Runs on a pool thread. Afterwards UpdateSkinInfo hashes the file again on the UI thread,
        /// so the labels show what is actually on disk even if the install failed silently.
        /// </summary>
        private void InstallSkin(SkinInfo si)
        {
            skinDatabase.InstallSkin(si);
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(()
            =>
            {
                UpdateSkinInfo(si);
            }));
        }

        private void skinList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            SkinInfo selectedSkin = skinList.SelectedValue as SkinInfo;
            UpdateSkinInfo(selectedSkin);
            listPanel.Visibility = System.Windows.Visibility.Hidden;
            skinInfoPanel.Visibility = System.Windows.Visibility.Visible;
        }

        private void closeSkinInfo_Click(object sender, RoutedEventArgs e)
        {
            listPanel.Visibility = System.Windows.Visibility.Visible;
            skinInfoPanel.Visibility = System.Windows.Visibility.Hidden;
        }

        private void install_Click(object sender, RoutedEventArgs e)
        {
            SkinInfo selectedSkin = skinList.SelectedValue as SkinInfo;
            if (selectedSkin == null)
                return;

            // Disabled and relabelled while the install runs, which blocks repeated clicks;
            // UpdateSkinInfo enables it again.
            install.IsEnabled = false;
            install.Content = "работаю";

            ThreadPool.QueueUserWorkItem(o =>
            {
                InstallSkin(selectedSkin);
            });
        }

        private void SearchSkins(string whatToSearch)
        {
            if (skinDatabase == null)
                return;
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(()
            =>
            {
                // An empty search string becomes null, so clearing the bar and pressing Enter
                // shows the full list again.
                skinDatabase.GetList(displayedList, whatToSearch == "" ? null : whatToSearch);
                skinList.ItemsSource = displayedList;
            }));
        }

        private void searchBar_KeyDown(object sender, KeyEventArgs e)
        {
            // The search runs only on Return, not on every keystroke.
            if (e.Key != Key.Return)
                return;

            string text = searchBar.Text;
            SearchSkins(text);
        }
    }
}
