/*
 * Hosts the updater's main window, which raises events when the user starts or stops an update,
 * picks a file or toggles version control, and which other code subscribes to through IMainWindow.
 * The constructor sets the title from the assembly version, ticks the version-control checkbox and
 * shows that checkbox only when a text file can be opened in the working directory. ShowDetails,
 * ClearDetailsTextBlock and AddTextToDetailsTextBlock run their work through the control's
 * Dispatcher, so they can be called from threads other than the UI thread. The window's height
 * follows the details expander as it opens and closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using Microsoft.Win32;

namespace ZENVIRO
{
    public delegate void FilenameChangedEventHandler( object sender, FilenameChangedEventArgs args );
    public delegate void VersionControlChangedEventHandler( object sender, VersionControlChangedEventArgs args );

    /// <summary>
    /// Carries the path the user picked in the open-file dialog.
    /// </summary>
    public class FilenameChangedEventArgs : EventArgs
    {
        public string Filename { get; private set; }

        public FilenameChangedEventArgs( string filename )
        {
            Filename = filename;
        }
    }

    /// <summary>
    /// Carries whether version control is on (true) or off (false).
    /// </summary>
    public class VersionControlChangedEventArgs : EventArgs
    {
        public bool Status { get; private set; }

        public VersionControlChangedEventArgs( bool status )
        {
            Status = status;
        }
    }

    /// <summary>
    /// Lets subscribers attach to the window's events and set its DataContext without depending on
    /// the concrete window class.
    /// </summary>
    interface IMainWindow
    {
        event EventHandler StartUpdate;
        event EventHandler StopUpdate;
        event VersionControlChangedEventHandler VersionControlChanged;
        event FilenameChangedEventHandler FilenameChanged;
        object DataContext { set; get; }
    }

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, IMainWindow
    {
        /// <summary>
        /// A relative name, so it is resolved against the process's current working directory
        /// rather than the executable's folder.
        /// </summary>
        private const string CheckVersionControlTextFileName = "Torvavel_Updater.txt";

        public event EventHandler StopUpdate;
        public event EventHandler StartUpdate;
        public event FilenameChangedEventHandler FilenameChanged;
        public event VersionControlChangedEventHandler VersionControlChanged;

        public MainWindow()
        {
            InitializeComponent();
            this.Title = "BCS.Updater v" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // Ticking the box here fires the Checked handler, but no VersionControlChanged
            // subscriber can be attached yet, so no event goes out.
            _VersionControlCheckBox.IsChecked = true;
            CheckVersionControl();
            MinHeight = MinWindowHeight;
            MinWidth = MinWindowWidth;
            Width = StartWindowWidth;
        }

        private void CheckVersionControl()
        {
            _VersionControlCheckBox.Visibility = Visibility.Hidden;
            _VersionControlLabel.Visibility = Visibility.Hidden;

            FileStream versionControlTextfile;
            try
            {
                versionControlTextfile = new FileStream(CheckVersionControlTextFileName, FileMode.Open, FileAccess.Read);
            }
            catch (System.Exception)
            {
                // Any failure to open the file, such as a missing file, leaves the checkbox and
                // label hidden.
                return;
            }

            if (versionControlTextfile.CanRead)
            {
                _VersionControlCheckBox.Visibility = Visibility.Visible;
                _VersionControlLabel.Visibility = Visibility.Visible;
            }

            if (versionControlTextfile != null)
                versionControlTextfile.Close();

        }

        #region Show Details

        public void ShowDetails()
        {
            // Invoke blocks the caller until the UI thread has expanded the panel.
            _DetailsExpander.Dispatcher.Invoke( new SetHandler( ExpandDetailsExpander ), null );
        }

        public const int MinWindowHeight = 315;
        public const int MinWindowWidth = 640;
        /// <summary>
        /// With a 640 minimum width, the window starts 60 pixels wider than it can be shrunk to.
        /// </summary>
        public const int StartWindowWidth = 700;
        public const int MinExpandedWindowHeight = 420;

        private void ExpandDetailsExpander()
        {
            _DetailsExpander.IsExpanded = true;
        }

        private delegate void SetHandler();
        #endregion

        #region Details output
        public void ClearDetailsTextBlock()
        {
            // TextHandler takes a string, so this binds to the private string overload below,
            // which ignores the empty string it is passed.
            _DetailsTextBlock.Dispatcher.Invoke( new TextHandler( ClearDetailsTextBlock ), "" );
        }

        public void AddTextToDetailsTextBlock( string text )
        {
            _DetailsTextBlock.Dispatcher.Invoke( new TextHandler( UpdateDetailsTextBlock ), text );
        }

        private void UpdateDetailsTextBlock( string text )
        {
            // Null or empty text is dropped; otherwise each entry gets the current short time, so
            // "Done" at 14:05 appends a line like "14:05 Done" (format depends on culture).
            if (!string.IsNullOrEmpty( text ))
                _DetailsTextBlock.Text += DateTime.Now.ToShortTimeString() + " " + text + '\n';
        }

        private void ClearDetailsTextBlock( string text )
        {
            _DetailsTextBlock.Text = "";
        }

        private delegate void TextHandler( string text );
        #endregion

        #region Event handlers

        private void _UpdateButton_Click( object sender, RoutedEventArgs e )
        {
            // Throw StartUpdate event
            if (StartUpdate != null)
                StartUpdate( this, EventArgs.Empty );
        }

        private void _OpenFileButton_Click( object sender, System.Windows.RoutedEventArgs e )
        {
            // Show OpenFileDialog and retrieve filename
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Title = "Choose update-file";
            dlg.Filter = "Update files (.bcf)|*.bcf";

            // ShowDialog returns a nullable bool, so comparing with true treats both false and
            // null as cancelled.
            if (dlg.ShowDialog() == true)
            {
                String fileName = dlg.FileName;

                // If a file was selected, update UI
                if (!string.IsNullOrEmpty( fileName ))
                {
                    _FileNameTextBlock.Text = fileName;

                    // Raise FilenameChanged event
                    if (FilenameChanged != null)
                        FilenameChanged( this, new FilenameChangedEventArgs( fileName ) );
                }
            }
        }


        private void _StopButton_Click( object sender, RoutedEventArgs e )
        {
            // Raise StopUpdate event
            if (StopUpdate != null)
                StopUpdate( this, EventArgs.Empty );
        }

        private void _DetailsTextBlock_Loaded( object sender, RoutedEventArgs e )
        {
            // Scrolls to the latest entry when the text block is first loaded.
            _DetailsScroller.ScrollToEnd();
        }

        private void _DetailsExpander_Expanded( object sender, RoutedEventArgs e )
        {
            // increase window height when expander is expanded
            if ( this.Height < MinExpandedWindowHeight )
                this.Height = MinExpandedWindowHeight;
        }

        private void _DetailsExpander_Collapsed( object sender, RoutedEventArgs e )
        {
            // decrease window height when expander is collapsed
            this.Height = MinHeight;
        }
        
        #endregion

        private void _VersionControlCheckBox_Checked( object sender, RoutedEventArgs e )
        {
            if ( VersionControlChanged != null )
                VersionControlChanged( this, new VersionControlChangedEventArgs( true ) );
        }

        private void _VersionControlCheckBox_Unchecked( object sender, RoutedEventArgs e )
        {
            if ( VersionControlChanged != null )
                VersionControlChanged( this, new VersionControlChangedEventArgs( false ) );
        }

        private void _RefreshButton_Click( object sender, RoutedEventArgs e )
        {
            // Re-sends the checkbox's current state so subscribers act on it again without the
            // user toggling the box.
            VersionControlChanged( this, new VersionControlChangedEventArgs( _VersionControlCheckBox.IsChecked.Value ) );
        }
    }
}
