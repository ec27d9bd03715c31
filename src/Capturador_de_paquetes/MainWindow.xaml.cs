/*
 * Captures live traffic on a chosen SharpPcap adapter and lists, in a DataGrid, every IPv4 packet
 * sent from or to one typed IP address, with options to clear the list or save it as text. The
 * constructor binds Packets to the grid and fills the adapter list. ScanButton_Click validates
 * input and calls StartCapture, which opens the adapter at the combo box index and attaches a
 * handler that carries the typed IP. OnPacketArrival parses each frame on the capture thread and
 * posts matching rows to the UI thread. StopButton_Click calls StopCapture, which detaches the
 * handler and closes the device; device, packetArrivalHandler and packetCounter are shared across
 * these steps.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PacketDotNet;
using SharpPcap;
using Microsoft.Win32;
using System.IO;

namespace NetworkMonitorApp
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set by StartCapture to the selected adapter and reset to null by StopCapture; Started
        /// tells whether a capture is running.
        /// </summary>
        private ICaptureDevice? device;

        /// <summary>
        /// Kept so that the same delegate instance can be removed later, because a newly built
        /// lambda would not match it for -=.
        /// </summary>
        private PacketArrivalEventHandler? packetArrivalHandler;

        /// <summary>
        /// Bound to the DataGrid and changed only on the UI thread, since the capture thread posts
        /// its rows through the dispatcher.
        /// </summary>
        public ObservableCollection<PacketInfo> Packets { get; set; }

        /// <summary>
        /// Holds the last ID handed out, so the next row gets packetCounter + 1; it is reset
        /// whenever Packets is cleared.
        /// </summary>
        private int packetCounter = 0;

        public MainWindow()
        {
            InitializeComponent();
            Packets = new ObservableCollection<PacketInfo>();
            // Packets must exist before it is bound, or the grid would be bound to null.
            PacketDataGrid.ItemsSource = Packets;
            LoadNetworkAdapters();

            // Solo actualizar el estado, sin iniciar automáticamente el escaneo
            UpdateStatus("Presiona el botón de escanear para comenzar el escaneo");
        }

        /// <summary>
        /// Adds descriptions in CaptureDeviceList order, and StartCapture later uses the combo
        /// index on that same list, so position 0 in the box is device 0. With no devices the box
        /// stays empty, SelectedIndex stays -1, and StartCapture rejects it.
        /// </summary>
        private void LoadNetworkAdapters()
        {
            try
            {
                var devices = CaptureDeviceList.Instance;
                if (devices.Count < 1)
                {
                    MessageBox.Show("No se encontraron adaptadores de red.");
                    return;
                }

                foreach (var dev in devices)
                {
                    AdapterComboBox.Items.Add(dev.Description);
                }

                // Seleccionar el primer adaptador por defecto
                AdapterComboBox.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al cargar los adaptadores de red: " + ex.Message);
            }
        }

        private void ScanButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Verificar si ya hay una captura en curso antes de intentar iniciar otra
                if (device != null && device.Started)
                {
                    MessageBox.Show("La captura ya está en curso.");
                    return;
                }

                string ipToScan = IpTextBox.Text.Trim();
                if (string.IsNullOrEmpty(ipToScan))
                {
                    MessageBox.Show("Por favor, ingrese una IP válida.");
                    return;
                }

                // Clearing before the start makes IDs begin again at 1 for the new run.
                Packets.Clear();
                packetCounter = 0;  // Reiniciar el contador
                // StartCapture catches its own exceptions, so success is judged by checking
                // device.Started afterwards.
                StartCapture(ipToScan);
                // StartCapture shows its own error; the buttons and status stay as they are.
                if (device == null || !device.Started)
                    return;
                ScanButton.IsEnabled = false;
                StopButton.IsEnabled = true;
                UpdateStatus("Escaneando...");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ocurrió un error al iniciar la captura: {ex.Message}");
                UpdateStatus("Error al iniciar el escaneo.");
            }
        }

        private void StopButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // StopCapture handles its own errors, so the buttons are reset even if no capture
                // was running.
                StopCapture();
                ScanButton.IsEnabled = true;
                StopButton.IsEnabled = false;
                UpdateStatus("Escaneo detenido.");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ocurrió un error al detener la captura: {ex.Message}");
                UpdateStatus("Error al detener el escaneo.");
            }
        }

        private void StartCapture(string ipToScan)
        {
            try
            {
                var devices = CaptureDeviceList.Instance;
                if (devices.Count < 1)
                {
                    MessageBox.Show("No se encontraron dispositivos de red.");
                    UpdateStatus("No se encontraron dispositivos de red.");
                    return;
                }

                int selectedDeviceIndex = AdapterComboBox.SelectedIndex;
                if (selectedDeviceIndex < 0 || selectedDeviceIndex >= devices.Count)
                {
                    MessageBox.Show("Por favor, seleccione un adaptador de red válido.");
                    UpdateStatus("No se seleccionó un adaptador válido.");
                    return;
                }

                // Detaches the old handler from the old device, so a reused adapter does not also
                // feed rows filtered on an earlier IP.
                if (device != null && packetArrivalHandler != null)
                {
                    device.OnPacketArrival -= packetArrivalHandler;
                }

                device = devices[selectedDeviceIndex];
                // The lambda captures ipToScan, so editing the text box during a capture does not
                // change the filter.
                packetArrivalHandler = (sender, e) => OnPacketArrival(sender, e, ipToScan);
                device.OnPacketArrival += packetArrivalHandler;

                // DeviceModes.None opens the adapter without promiscuous mode, so it sees only
                // traffic this host sends or receives. The read timeout is 1000 ms.
                device.Open(DeviceModes.None, 1000);
                
                // From here packets are raised on SharpPcap's capture thread, not the UI thread.
                device.StartCapture();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ocurrió un error durante la captura: {ex.Message}");
                UpdateStatus("Error durante la captura.");
            }
        }

        /// <summary>
        /// Parsing runs on the capture thread, while filtering and row creation run later on the UI
        /// thread.
        /// </summary>
        private void OnPacketArrival(object sender, PacketCapture e, string ipToScan)
        {
            try
            {
                // ToArray gives the parser an array that the posted lambda can keep using after
                // this callback returns.
                var packet = Packet.ParsePacket(e.GetPacket().LinkLayerType, e.Data.ToArray());
                // Returns null for frames with no IPv4 layer, such as ARP or IPv6.
                var ipv4Packet = packet.Extract<IPv4Packet>();

                // Packets is bound to the DataGrid, so rows must be added on the UI thread.
                // packetCounter is also only touched there, so no lock is needed. InvokeAsync does
                // not wait for the row, so StopCapture on the UI thread can join the capture thread.
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Non-IPv4 frames, and packets neither from nor to ipToScan, are dropped
                    // without bumping the counter, so IDs stay consecutive.
                    if (ipv4Packet != null && (ipv4Packet.SourceAddress.ToString() == ipToScan || ipv4Packet.DestinationAddress.ToString() == ipToScan))
                    {
                        // The checks run in the order TCP, UDP, then ICMP, and any other IPv4
                        // payload is labelled "Unknown".
                        var tcpPacket = packet.Extract<TcpPacket>();
                        var udpPacket = packet.Extract<UdpPacket>();
                        var icmpPacket = packet.Extract<IcmpV4Packet>();

                        string protocol = "Unknown";
                        if (tcpPacket != null)
                            protocol = "TCP";
                        else if (udpPacket != null)
                            protocol = "UDP";
                        else if (icmpPacket != null)
                            protocol = "ICMP";

                        // Incrementar el contador de paquetes
                        packetCounter++;

                        // Ports are 0 when there is neither a TCP nor a UDP layer, as with ICMP.
                        Packets.Add(new PacketInfo
                        {
                            ID = packetCounter,
                            SourceIP = ipv4Packet.SourceAddress.ToString(),
                            DestinationIP = ipv4Packet.DestinationAddress.ToString(),
                            SourcePort = tcpPacket?.SourcePort ?? udpPacket?.SourcePort ?? 0,
                            DestinationPort = tcpPacket?.DestinationPort ?? udpPacket?.DestinationPort ?? 0,
                            Protocol = protocol
                        });
                    }
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ocurrió un error al procesar el paquete: {ex.Message}");
            }
        }

        /// <summary>
        /// Does nothing unless a capture is running. It stops the capture thread before it detaches
        /// the handler and closes the device, and then nulls device so the next scan selects and
        /// opens it again.
        /// </summary>
        private void StopCapture()
        {
            try
            {
                if (device != null && device.Started)
                {
                    device.StopCapture();
                    if (packetArrivalHandler != null)
                    {
                        device.OnPacketArrival -= packetArrivalHandler;
                        packetArrivalHandler = null;
                    }
                    device.Close();
                    device = null;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ocurrió un error al detener la captura: {ex.Message}");
            }
        }

        /// <summary>
        /// Invoke is synchronous. Called from the UI thread, as all callers in this class are, it
        /// runs the lambda in place.
        /// </summary>
        private void UpdateStatus(string message)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                StatusTextBlock.Text = message;
            });
        }

        // Método para manejar el botón de acción en la parte inferior derecha
        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            // The action is chosen by comparing the item's text. With nothing selected this is
            // null and falls to the default case.
            var selectedAction = (ActionComboBox.SelectedItem as ComboBoxItem)?.Content.ToString();

            switch (selectedAction)
            {
                case "Guardar Información":
                    SaveToFile();
                    break;

                case "Salir":
                    Application.Current.Shutdown();
                    break;

                default:
                    MessageBox.Show("Seleccione una acción válida.");
                    break;
            }
        }

        /// <summary>
        /// Writes one line per row in the order shown in the list. StreamWriter(path) overwrites an
        /// existing file, and cancelling the dialog writes nothing.
        /// </summary>
        private void SaveToFile()
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog
            {
                FileName = "Captura",
                DefaultExt = ".txt",
                Filter = "Text documents (.txt)|*.txt"
            };

            bool? result = saveFileDialog.ShowDialog();
            if (result == true)
            {
                string filePath = saveFileDialog.FileName;
                using (StreamWriter writer = new StreamWriter(filePath))
                {
                    foreach (var packet in Packets)
                    {
                        writer.WriteLine($"ID: {packet.ID}, Source IP: {packet.SourceIP}, Destination IP: {packet.DestinationIP}, Source Port: {packet.SourcePort}, Destination Port: {packet.DestinationPort}, Protocol: {packet.Protocol}");
                    }
                }

                MessageBox.Show("Información guardada correctamente.");
            }
        }

        // Restablecer contador cuando se limpia la tabla
        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            // If a capture is running, the next matching packet simply gets ID 1.
            Packets.Clear();  // Limpia la lista de paquetes
            packetCounter = 0;  // Restablece el contador
            UpdateStatus("Datos limpiados.");
        }
    }

    /// <summary>
    /// One grid row; the string properties start empty rather than null.
    /// </summary>
    public class PacketInfo
    {
        public int ID { get; set; }
        public string SourceIP { get; set; } = string.Empty;
        public string DestinationIP { get; set; } = string.Empty;
        /// <summary>
        /// 0 when the packet had no TCP or UDP layer.
        /// </summary>
        public int SourcePort { get; set; }
        public int DestinationPort { get; set; }
        public string Protocol { get; set; } = string.Empty;
    }
}
