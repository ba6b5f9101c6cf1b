/*
 * A WPF window that collects tablet connection requests, lists them, and lets the user pick one to
 * connect to. Requests may arrive on any thread through AddTablet and are passed to the
 * dispatcher, where MyAddTablet merges repeats from the same address using a dictionary kept in
 * step with the bound list. A ten-second timer drops requests that have not been refreshed
 * recently, and hides the window once none remain. Picking an entry hands it to the owner window
 * to connect, then clears both collections and hides the window. Closing only hides the window, so
 * the same instance is reused for later requests.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net;
using System.Windows.Threading;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for TabletConnection.xaml
    /// </summary>
    public partial class TabletConnection : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// The bound list; _connectionMap indexes these same objects by address text, and every
        /// add, remove or clear touches both so they stay in step.
        /// </summary>
        private ObservableCollection<ConnectionRequest> _requests = new ObservableCollection<ConnectionRequest>();
        private Dictionary<string,ConnectionRequest> _connectionMap= 
            new Dictionary<string,ConnectionRequest>();

        /// <summary>
        /// Created in Window_Loaded, so it stays null until the window first loads, which is why
        /// MyAddTablet checks for null.
        /// </summary>
        private DispatcherTimer _timer;

        public TabletConnection( ConnectionHandler connector, MainWindow owner )
        {
            InitializeComponent();

            tabletList.ItemsSource = Requests;

            Connector = connector;
            WindowOwner = owner;
            IgnoreRequests = false;
        }

        public MainWindow WindowOwner { get; set; }

        public ConnectionHandler Connector { get; set; }

        public int SelectedTabletIndex { get; set; }
        public string SelectedTabletName { get; set; }
        public bool IsPaid { get; set; }
        public bool IgnoreRequests { get; set; }

        public ObservableCollection<ConnectionRequest> Requests
        {
            get { return _requests; }
            set { _requests = value; sendPropertyChanged("Requests"); }
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        private void sendPropertyChanged( string property )
        {
            if( PropertyChanged != null )
                PropertyChanged( this, new PropertyChangedEventArgs( property ) );
        }

        #endregion

        //
        // add a tablet...
        //

        public void AddTablet(int isPaid, string name, IPEndPoint ip)
        {
            // While a connection attempt is in progress, incoming requests are dropped so the list
            // is not reopened mid-connect.
            if( Connector.Connecting )
                return;

            // invoke on the app thread...
            this.Dispatcher.BeginInvoke( new Action<int, string, IPEndPoint>( MyAddTablet ), isPaid, name, ip );
        }

        /// <summary>
        /// Runs on the UI thread. The window is shown only when not connected, currently hidden,
        /// and IgnoreRequests is false. The timer is restarted because OnTimer stops it whenever
        /// the list empties.
        /// </summary>
        public void MyAddTablet(int isPaid, string name, IPEndPoint ip)
        {
            // if not connected, we need to show the tablet list...
            if( !Connector.IsConnected )
            {
                if (Visibility != System.Windows.Visibility.Visible)
                {
                    if (!IgnoreRequests)
                    {
                        Show();
                        Activate();
                    }
                }

                if (_timer != null)
                {
                    if (!_timer.IsEnabled)
                    {
                        _timer.Start();
                    }
                }
            }

            ConnectionRequest o = null;
            // The key is the address without the port, so requests from one host on two ports
            // count as one row. A repeat only refreshes its timestamp; its name and paid flag are
            // ignored.
            if( _connectionMap.TryGetValue( ip.Address.ToString(), out o ) )
            {
                o.LastRequest = DateTime.Now;
                sendPropertyChanged("Requests");
                return;
            }

            ConnectionRequest req = new ConnectionRequest(name, ip, isPaid, DateTime.Now);
            _requests.Add(req);
            _connectionMap.Add(ip.Address.ToString(), req);
        }

        /// <summary>
        /// Cancelling the close and hiding keeps this instance alive for later requests.
        /// </summary>
        protected override void OnClosing( System.ComponentModel.CancelEventArgs e )
        {
            e.Cancel = true;
            Hide();
        }

        private void btnOK_Click( object sender, RoutedEventArgs e )
        {
            if( tabletList.SelectedIndex < 0 )
                return;

            // get the selected item...
            this.SelectedTabletIndex = tabletList.SelectedIndex;
            // SelectedIndex is used to index _requests as well, which relies on the list's
            // ItemsSource being Requests in the same order.
            this.SelectedTabletName = ((ConnectionRequest)tabletList.SelectedItem).Name;

            try
            {
                // set the text and connect...
                ConnectionRequest req = _requests[this.SelectedTabletIndex];

                
                this.IsPaid = req.IsPaid;

                WindowOwner.SetText("Connecting to Tablet...");
                // The collections are cleared only after this call returns; if it throws, the list
                // stays as it was and the error is shown instead.
                WindowOwner.ConnectToTablet(req.IsPaid, req.Name, req.IP);

                // clear and disable...
                _requests.Clear();
                _connectionMap.Clear();
                Hide();
            }
            catch( Exception ex )
            {
                MessageBox.Show( "Unable to connect to tablet: " + ex.ToString() );
            }
        }

        private void tabletList_SelectionChanged( object sender, SelectionChangedEventArgs e )
        {
            btnOK.IsEnabled = tabletList.SelectedIndex >= 0;
            btnOK.Focus();
            Keyboard.Focus(btnOK);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Centres over the owner, using ActualWidth and ActualHeight, which hold measured
            // sizes by the time Loaded fires.
            Left = WindowOwner.Left + (WindowOwner.Width - this.ActualWidth) / 2;
            Top = WindowOwner.Top + (WindowOwner.Height - this.ActualHeight) / 2;

            // The ten-second interval is paired with the expiry check in OnTimer, so a request is
            // removed at the first tick at least 11 seconds after its last refresh, up to about 21
            // seconds.
            _timer = new DispatcherTimer(new TimeSpan(0, 0, 10), DispatcherPriority.Normal, OnTimer, this.Dispatcher);
            _timer.Start();
        }

        public void OnTimer(object sender, EventArgs e)
        {
            if (_requests.Count > 0)
            {
                DateTime now = DateTime.Now;
                for (int i = 0; i < _requests.Count; i++)
                {
                    // The cast truncates, so 10.9 seconds gives 10 and the request survives; only
                    // 11 or more whole seconds count as expired.
                    int seconds = (int)(now - _requests[i].LastRequest).TotalSeconds;
                    if (seconds > 10)
                    {
                        _connectionMap.Remove(_requests[i].IP.Address.ToString());
                        _requests.RemoveAt(i);
                        // Stepping back after RemoveAt stops the element that shifted into slot i
                        // from being skipped.
                        i--;
                    }
                }

                // The timer stops only when this pass empties the list; MyAddTablet starts it
                // again on the next request.
                if (_requests.Count == 0)
                {
                    this.Hide();
                    this._timer.Stop();
                }
            }
        }

        private void tabletList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Passes null as the event args, which btnOK_Click does not read; an empty selection
            // is handled there.
            if (e.ChangedButton == MouseButton.Left)
                btnOK_Click(sender, null);
        }

        #region ConnectionRequest class
        /// <summary>
        /// One row per sender address; the setters raise PropertyChanged so bound cells update.
        /// </summary>
        public class ConnectionRequest : INotifyPropertyChanged
        {
            private string _name;
            private IPEndPoint _ip;
            private DateTime _lastRequest;
            private bool _isPaid;

            public ConnectionRequest()
            { }

            public ConnectionRequest(string name, IPEndPoint ip, int isPaid, DateTime time)
            {
                Name = name;
                IP = ip;
                LastRequest = time;
                // Only 1 means paid; any other value is treated as not paid.
                _isPaid = isPaid == 1 ? true : false;
            }

            public string Name
            {
                get { return _name; }
                set { _name = value; sendPropertyChanged("Name"); }
            }

            public IPEndPoint IP
            {
                get { return _ip; }
                // Raises IPString rather than IP, since IPString is the address text derived from
                // this endpoint.
                set { _ip = value; sendPropertyChanged("IPString"); }
            }

            public DateTime LastRequest
            {
                get { return _lastRequest; }
                set { _lastRequest = value; sendPropertyChanged("LastRequest"); }
            }

            public bool IsPaid
            {
                get { return _isPaid; }
                set { _isPaid = value; sendPropertyChanged("IsPaid"); }
            }

            public string IPString
            {
                get { return IP.Address.ToString(); }
            }

            #region INotifyPropertyChanged Members

            public event PropertyChangedEventHandler PropertyChanged;

            private void sendPropertyChanged(string property)
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(property));
            }

            #endregion

        }
        #endregion
    }
}
