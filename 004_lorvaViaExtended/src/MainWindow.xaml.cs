/*
 * Shows the FTDI devices whose names pass a filter, connects the one the user picks, and copies
 * the relay view's settings into a ConfigurableRelay whenever the view reports a change. Discovery
 * events can arrive off the UI thread, so each addition or removal is queued onto the Dispatcher
 * before it touches the collection that the list is bound to.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using _123FTDIConnection;
using _lorvaVia_Extended.Model;
using _zenteRo;

namespace _lorvaVia_Extended
{
    /// <summary>
    /// Lists the lorvaVia devices that the FTDI connection discovers, connects the chosen one and
    /// keeps the relay settings from the relay view.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly FtdiDeviceConnection connection = new FtdiDeviceConnection();
        private readonly ObservableCollection<Device> devices = new ObservableCollection<Device>();
        private readonly ConfigurableRelay relay = new ConfigurableRelay();

        public MainWindow()
        {
            InitializeComponent();
            Device_List.ItemsSource = devices;

            connection.FilterDeviceNames = new List<string> { Device.GetDeviceName(2) };
            // BeginInvoke queues the change on the UI thread and does not block the thread that
            // raised the event, because a WPF-bound ObservableCollection must be changed on its
            // dispatcher's thread.
            connection.DeviceDiscoveredEvent += device => Dispatcher.BeginInvoke(new Action(() => devices.Add(device)));
            connection.DeviceUnpluggedEvent += device => Dispatcher.BeginInvoke(new Action(() => devices.Remove(device)));
            connection.StartDiscovering();
        }

        private void Connect_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens when no row is selected or the selected item is not a Device.
            Device device = Device_List.SelectedItem as Device;
            if (device != null)
            {
                connection.Connect(device);
            }
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            AboutWindow about = new AboutWindow();
            about.Owner = this;
            about.ShowDialog();
        }

        /// <summary>
        /// Runs on each ValueUpdated from Relay_View, so relay always holds the mode and inversion
        /// last shown in the view.
        /// </summary>
        private void Relay_ValueUpdated(object sender, EventArgs e)
        {
            relay.Mode = Relay_View.Mode;
            relay.InvertOutput = Relay_View.InvertOutput;
        }
    }
}
