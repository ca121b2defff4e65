/*
 * Connects a MainWindow to the rest of the program as its data context. The constructor subscribes
 * to the window's four events and re-raises each one with the presenter as sender, so listeners
 * never deal with the window itself. The bound properties are plain backing fields, and every
 * setter goes through SetProperty, which raises PropertyChanged. The output methods pass text and
 * requests straight to the window. ShowMessageBox is the only member here that goes through the
 * window's Dispatcher.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace ZENVIRO
{
    /// <summary>
    /// Data context of the main window: hands the window's events on to the updater and the
    /// updater's values on to the window's bindings. The updater sets the properties from worker
    /// and timer threads.
    /// </summary>
    public class MainWindowPresenter : INotifyPropertyChanged
    {
        /// <summary>
        /// Kept for the presenter's lifetime. The window's events are subscribed here and never
        /// unsubscribed, so the window and the presenter keep each other reachable.
        /// </summary>
        private readonly MainWindow _view;

        /// <summary>
        /// Each event is raised with the presenter as sender and the window's own args object
        /// passed on unchanged. Each is null until something subscribes, and the raise methods
        /// check for that.
        /// </summary>
        public event EventHandler StartUpdate;
        public event EventHandler StopUpdate;
        public event FilenameChangedEventHandler FilenameChanged;
        public event VersionControlChangedEventHandler VersionControlChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        public MainWindowPresenter( MainWindow view )
        {
            _view = view;
            _view.StartUpdate += _view_StartUpdate;
            _view.StopUpdate += _view_StopUpdate;
            _view.FilenameChanged += _view_FilenameChanged;
            _view.VersionControlChanged += _view_VersionControlChanged;
            // DataContext is set last, so the handlers are already in place when bindings start
            // reading. Until the updater sets them, strings and the Brush are null, bools are
            // false and ints are 0. The three Visibility properties read Visible, because that is
            // the enum's zero value.
            _view.DataContext = this;
        }

        #region Bound properties

        private string _statusText;
        public string StatusText
        {
            get { return _statusText; }
            set { SetProperty( ref _statusText, value ); }
        }

        private Visibility _statusVisability;
        public Visibility StatusVisability
        {
            get { return _statusVisability; }
            set { SetProperty( ref _statusVisability, value ); }
        }

        private Visibility _deviceVisability;
        public Visibility DeviceVisability
        {
            get { return _deviceVisability; }
            set { SetProperty( ref _deviceVisability, value ); }
        }

        private Visibility _updateVisability;
        public Visibility UpdateVisability
        {
            get { return _updateVisability; }
            set { SetProperty( ref _updateVisability, value ); }
        }

        private bool _update;
        public bool Update
        {
            get { return _update; }
            set { SetProperty( ref _update, value ); }
        }

        private bool _canUpdate;
        public bool CanUpdate
        {
            get { return _canUpdate; }
            set { SetProperty( ref _canUpdate, value ); }
        }

        private bool _openFileEnabled;
        public bool OpenFileEnabled
        {
            get { return _openFileEnabled; }
            set { SetProperty( ref _openFileEnabled, value ); }
        }

        private bool _refreshButtonEnabled;
        public bool RefreshButtonEnabled
        {
            get { return _refreshButtonEnabled; }
            set { SetProperty( ref _refreshButtonEnabled, value ); }
        }

        private Brush _progressBarColour;
        public Brush ProgressBarColour
        {
            get { return _progressBarColour; }
            set { SetProperty( ref _progressBarColour, value ); }
        }

        private int _actualProgressValue;
        public int ActualProgressValue
        {
            get { return _actualProgressValue; }
            set { SetProperty( ref _actualProgressValue, value ); }
        }

        private int _maxProgressValue;
        public int MaxProgressValue
        {
            get { return _maxProgressValue; }
            set { SetProperty( ref _maxProgressValue, value ); }
        }

        private string _deviceNameCharger;
        public string DeviceNameCharger
        {
            get { return _deviceNameCharger; }
            set { SetProperty( ref _deviceNameCharger, value ); }
        }

        private string _articleNumberCharger;
        public string ArticleNumberCharger
        {
            get { return _articleNumberCharger; }
            set { SetProperty( ref _articleNumberCharger, value ); }
        }

        private string _serialNumberCharger;
        public string SerialNumberCharger
        {
            get { return _serialNumberCharger; }
            set { SetProperty( ref _serialNumberCharger, value ); }
        }

        private string _firmwareVersionCharger;
        public string FirmwareVersionCharger
        {
            get { return _firmwareVersionCharger; }
            set { SetProperty( ref _firmwareVersionCharger, value ); }
        }

        private string _firmwareVersionUpdateFile;
        public string FirmwareVersionUpdateFile
        {
            get { return _firmwareVersionUpdateFile; }
            set { SetProperty( ref _firmwareVersionUpdateFile, value ); }
        }

        /// <summary>
        /// Bindings pick up the change on the UI thread, so a worker thread may set the value.
        /// </summary>
        private void SetProperty<T>( ref T field, T value, [CallerMemberName] string propertyName = null )
        {
            // There is no equality check, so setting the same value again still notifies.
            // CallerMemberName supplies the calling property's name, for example "StatusText" from
            // the StatusText setter, and that name is what bindings match on.
            field = value;
            if (PropertyChanged != null)
                PropertyChanged( this, new PropertyChangedEventArgs( propertyName ) );
        }

        #endregion

        #region View output

        /// <summary>
        /// Calls the window on the caller's thread, with no Dispatcher step here, unlike
        /// ShowMessageBox.
        /// </summary>
        public void AddDetailsText( string text )
        {
            _view.AddTextToDetailsTextBlock( text );
        }

        public void ClearDetailsText()
        {
            _view.ClearDetailsTextBlock();
        }

        public void ShowDetails()
        {
            _view.ShowDetails();
        }

        /// <summary>
        /// Shown on the window's dispatcher, so worker threads may call it; the caller waits until
        /// the box is closed.
        /// </summary>
        public void ShowMessageBox( string text, bool isError )
        {
            // isError only selects the icon. The button is always OK and the caption is always the
            // window's title.
            MessageBoxImage icon = isError ? MessageBoxImage.Error : MessageBoxImage.Information;
            // When called on the UI thread itself, Dispatcher.Invoke runs the delegate at once
            // instead of queueing it.
            _view.Dispatcher.Invoke( () => MessageBox.Show( text, _view.Title, MessageBoxButton.OK, icon ) );
        }

        #endregion

        #region View events

        /// <summary>
        /// Only the sender changes. The EventArgs instance is the one the window raised.
        /// </summary>
        private void _view_StartUpdate( object sender, EventArgs e )
        {
            if (StartUpdate != null)
                StartUpdate( this, e );
        }

        private void _view_StopUpdate( object sender, EventArgs e )
        {
            if (StopUpdate != null)
                StopUpdate( this, e );
        }

        /// <summary>
        /// The same FilenameChangedEventArgs instance the window created reaches the listeners.
        /// </summary>
        private void _view_FilenameChanged( object sender, FilenameChangedEventArgs args )
        {
            if (FilenameChanged != null)
                FilenameChanged( this, args );
        }

        private void _view_VersionControlChanged( object sender, VersionControlChangedEventArgs args )
        {
            if (VersionControlChanged != null)
                VersionControlChanged( this, args );
        }

        #endregion
    }
}
