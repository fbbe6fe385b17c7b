/*
 * Lists firmware-updatable devices and flashes a chosen firmware archive to one of them, either
 * over FTP to a Transmitter or over a serial port to a SerialDevice. A worker thread probes every
 * serial port about once a second with a short command handshake, adds newly answering devices to
 * the combo box and drops ones that stopped answering, marshalling every control change onto the
 * UI thread with Invoke. Clicking the button picks a .crmx zip, and the nested FtpUploader or
 * SerialUploader then runs on its own thread, extracting the password-protected .dli entries and
 * pushing progress back through UpdateStatus and UpdateStatusLabel. The updateRunning flag is
 * shared between the serial upload and the scan so that devices are not pruned while flashing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Ionic.Zip;
using Lesnikowski.FTP.Client;
using System.Threading;
using Impostor;
using System.IO.Ports;
using System.IO;

namespace MelriVan
{
    /// <summary>
    /// The combo box holds Transmitter and SerialDevice objects side by side, and button1_Click
    /// picks the upload path from the runtime type of the selected item.
    /// </summary>
    public class UpdateForm : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Label label1;
        private ComboBox comboBox1;
        private OpenFileDialog openFileDialog1;
        private Button button1;
        private ProgressBar progressBar1;
        private Label label2;
        private Label statusLabel;

        /// <summary>
        /// Maps the product id a device returns for '?' to its display name; a port whose id is not
        /// a key here is skipped by the scan.
        /// </summary>
        private Dictionary<uint, String> serialProducts = new Dictionary<uint, String>();
        /// <summary>
        /// Keyed by the 14-byte serial number string from the 'n' reply. The scan thread adds
        /// entries, and RemoveDevice removes them on the UI thread.
        /// </summary>
        private Dictionary<String, SerialDevice> foundSerialDevices = new Dictionary<string, SerialDevice>();
        private void PopulateDictionary()
        {
            serialProducts.Add(822083584, "MelriVan RX");
        }
        /// <summary>
        /// Supplies the first half of the zip password in both uploaders.
        /// </summary>
        private const int DISTRIBUTOR = 0;
        private static int distributor;
        /// <summary>
        /// Gives the Transport singleton this form before calling Initialize, then starts the
        /// serial scan.
        /// </summary>
        public UpdateForm()
        {
            this.InitializeComponent();
            PopulateDictionary();
            Transport.Instance.Parent = this;
            Transport.Instance.Initialize();
            // This is a foreground thread; it ends only when FormClosing clears scanRunning and
            // the current pass finishes.
            Thread scanForDevicesThread = new Thread(new ThreadStart(ScanForSerialDevices));
            scanForDevicesThread.Start();
            
        }

        /// <summary>
        /// Variant that receives its Transmitters up front and does not touch Transport; serial
        /// devices are still discovered by the scan.
        /// </summary>
        public UpdateForm(List<Transmitter> transmitters)
        {
            this.InitializeComponent();
            PopulateDictionary();

            foreach (Transmitter transmitter in transmitters)
            {
                comboBox1.Items.Add(transmitter);
            }
            if (comboBox1.Items.Count > 0)
            {
                comboBox1.SelectedIndex = 0;
            }

            Thread scanForDevicesThread = new Thread(new ThreadStart(ScanForSerialDevices));
            scanForDevicesThread.Start();

        }

        /// <summary>
        /// Selects index 0 only when the new item is the first one, so an existing selection is
        /// never changed.
        /// </summary>
        public void AddTransmitter(Transmitter device)
        {
            comboBox1.Items.Add(device);

            if (comboBox1.Items.Count == 1)
            {
                comboBox1.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Called on the UI thread through AddDeviceDelegate from the scan loop.
        /// </summary>
        public void AddDevice(SerialDevice device)
        {
            comboBox1.Items.Add(device);
            if (comboBox1.Items.Count == 1)
            {
                comboBox1.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Removes by reference, so it must get the same instance that was added. When exactly one
        /// item is left, it is reselected, which covers the case where the removed item was the
        /// selection.
        /// </summary>
        public void RemoveDevice(SerialDevice device)
        {
            foundSerialDevices.Remove(device.SerialNumber);
            comboBox1.Items.Remove(device);
            if (comboBox1.Items.Count == 1)
            {
                comboBox1.SelectedIndex = 0;
            }
        }

        private bool scanRunning = true;
        /// <summary>
        /// For each port the handshake is fixed: '-' must be answered by '+', then '?' gives a
        /// 4-byte product id, 'v' a 4-byte version and 'n' a 14-byte serial number. Any timeout or
        /// exception just moves on to the next port.
        /// </summary>
        private void ScanForSerialDevices()
        {
            while(scanRunning)
            {
                // Taken before any port is probed. A device that answers in this pass gets a
                // LastSeen at or after this value, so the prune below keeps it.
                long unixNow = Utilities.GetCurrentUnixTime();
                foreach (string serialPortName in SerialPort.GetPortNames())
                {
                    // A fresh port object per name per pass, closed in finally, so the port is
                    // free between probes.
                    SerialPort serialPort = new SerialPort(serialPortName);
                    serialPort.BaudRate = 115200;
                    serialPort.Parity = Parity.None;
                    serialPort.StopBits = StopBits.Two;
                    serialPort.DataBits = 8;
                    // A silent port makes ReadChar throw after one second, and the catch moves to
                    // the next port.
                    serialPort.ReadTimeout = 1000;
                    try
                    {
                        byte[] bytes = new byte[0];

                        serialPort.Open();
                        serialPort.Write(new byte[] { (byte)'-' }, 0, 1);
                        char c = (char)serialPort.ReadChar();

                        // continue inside try still runs the finally block, so the port is closed
                        // on every path.
                        if (c != '+') continue;

                        serialPort.Write(new byte[] { (byte)'?' }, 0, 1);
                        bytes = SerialPortReadWrapper(ref serialPort, 4);
                        // BitConverter reads the four bytes in the machine's byte order.
                        uint productId = BitConverter.ToUInt32(bytes, 0);

                        if (!serialProducts.ContainsKey(productId)) continue;
                        
                        serialPort.Write(new byte[] { (byte)'v'}, 0, 1);
                        bytes = SerialPortReadWrapper(ref serialPort, 4);
                        // Drops the first byte of the version reply and reverses the other three,
                        // e.g. {x, 3, 2, 1} becomes {1, 2, 3} and then "1.2.3".
                        bytes = Utilities.SubArray(bytes, 1, 3);
                        bytes = Utilities.ReverseArray(bytes);
                        String firmwareVersion = Utilities.ArrayToSeparatedString(bytes, '.');
                        if (firmwareVersion == "255.255.255") firmwareVersion = "No firmware";
                        String label = serialProducts[productId] + " (" + firmwareVersion + ")";

                        serialPort.Write(new byte[] { (byte)'n' }, 0, 1);
                        bytes = SerialPortReadWrapper(ref serialPort, 14);
                        String serialNumber = Utilities.ArrayToString(bytes);
                        // Devices already known only get LastSeen refreshed so the prune step
                        // keeps them. New ones are added to the combo box through Invoke, because
                        // this loop runs on a worker thread and controls may only be touched on
                        // the UI thread. They are recorded only once the Invoke has gone through.
                        if (foundSerialDevices.ContainsKey(serialNumber))
                        {
                            foundSerialDevices[serialNumber].LastSeen = Utilities.GetCurrentUnixTime();
                            continue;
                        }
                        else
                        {
                            SerialDevice device = new SerialDevice(firmwareVersion, serialPortName, productId, label, serialNumber);
                            device.LastSeen = Utilities.GetCurrentUnixTime();
                            AddDeviceDelegate del = new AddDeviceDelegate(AddDevice);
                            // Invoke blocks until AddDevice has run on the UI thread. If it
                            // throws, for example because the form is closing, the catch skips the
                            // Add below, so the device is not recorded.
                            Invoke(del, device);
                            foundSerialDevices.Add(serialNumber, device);
                        }

                    }
                    catch (Exception exc)
                    {
                        continue;
                    }
                    finally
                    {
                        serialPort.Close();
                    }
                }

                //Remove devices that did not respond during this scan
                if (!updateRunning)
                {
                    // Pruning is skipped while a serial update runs, because the device being
                    // flashed holds its port and cannot answer the probe.
                    List<string> serialNumbersToRemove = new List<string>();
                    foreach (string serialNumber in foundSerialDevices.Keys)
                    {
                        // Example: if the pass started at time 1000 and a device last answered at
                        // 998, it is removed. A device that answered this pass has a LastSeen of
                        // at least 1000 and stays.
                        if (foundSerialDevices[serialNumber].LastSeen < unixNow) serialNumbersToRemove.Add(serialNumber);
                    }
                    // The keys are collected first because RemoveDevice also removes from
                    // foundSerialDevices, and changing a dictionary while enumerating its Keys
                    // throws.
                    foreach (string serialNumber in serialNumbersToRemove)
                    {
                        SerialDevice toRemove = foundSerialDevices[serialNumber];
                        RemoveDeviceDelegate del = new RemoveDeviceDelegate(RemoveDevice);
                        // Invoke throws once the form has closed during this pass
                        try
                        {
                            Invoke(del, toRemove);
                        }
                        catch (Exception exc)
                        {
                            break;
                        }
                    }
                    serialNumbersToRemove.Clear();
                }
                // Sets the scan interval and the delay before a stopped scanRunning is noticed.
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Serial Read can return fewer bytes than asked, so it recurses for the rest and merges
        /// the pieces. Example: asking for 4 when Read returns 3 makes one more call for 1. An
        /// exception returns an empty array for the part not yet read, so the result can be shorter
        /// than requested, and ToUInt32 then throws into the scan's catch.
        /// </summary>
        private byte[] SerialPortReadWrapper(ref SerialPort portToReadFrom, ushort bytesToRead)
        {
            // Ends the recursion once the full count has been read.
            if (bytesToRead < 1) return new byte[0];

            try
            {
                byte[] bytes = new byte[bytesToRead];
                int bytesRead = portToReadFrom.Read(bytes, 0, bytesToRead);
                bytes = Utilities.SubArray(bytes, 0, bytesRead);
                int offset = 0;
                return Utilities.MergeArrays(bytes, SerialPortReadWrapper(ref portToReadFrom, (ushort)(bytesToRead - bytesRead)), ref offset);
            }
            catch (Exception exc)
            {
                return new byte[0];
            }
        }
        /// <summary>
        /// These delegates let worker threads call form methods through Control.Invoke.
        /// </summary>
        public delegate void AddDeviceDelegate(SerialDevice device);
        public delegate void AddTransmitterDelegate(Transmitter device);
        public delegate void RemoveDeviceDelegate(SerialDevice device);

        /// <summary>
        /// Describes one serial device found by the scan. The same instance is stored in
        /// foundSerialDevices and in the combo box.
        /// </summary>
        public class SerialDevice
        {
            public SerialDevice(String firmwareVersion, String connectedSerialPort, uint productId, String label, String serialNumber)
            {
                FirmwareVersion = firmwareVersion;
                ConnectedSerialPort = connectedSerialPort;
                ProductId = productId;
                Label = label;
                SerialNumber = serialNumber;
            }
            public string FirmwareVersion { get; set; }
            public string ConnectedSerialPort { get; set; }
            public uint ProductId { get; set; }
            public string Label { get; set; }
            /// <summary>
            /// The combo box shows this text, e.g. the product name followed by the version in
            /// brackets.
            /// </summary>
            public override string ToString()
            {
                return Label;
            }
            /// <summary>
            /// Set from GetCurrentUnixTime at each answer and compared with the start time of the
            /// scan pass.
            /// </summary>
            public long LastSeen { get; set; }
            public string SerialNumber { get; set; }

            
        }

        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Set only for serial uploads and cleared again by UpdateStatus.
        /// </summary>
        private bool updateRunning = false;
        private void button1_Click(object sender, EventArgs e)
        {

            // Cleared first so that cancelling the dialog leaves an empty name, which the check
            // below uses to stop; the ShowDialog result itself is not read.
            openFileDialog1.FileName = "";
            openFileDialog1.Filter = "CRMX Firmware files (*.crmx)|*.crmx";
            openFileDialog1.CheckFileExists = true;
            openFileDialog1.ShowDialog();

            String zipPath = openFileDialog1.FileName;
            if (zipPath == "") return;
            if (comboBox1.Items.Count == 0) return;

            Object selectedItem = comboBox1.SelectedItem;
            //Check what type these are
            if (selectedItem is Transmitter)
            {
                Transmitter tx = (Transmitter)selectedItem;
                // The FTP upload runs on its own thread and reports back through parent.Invoke.
                FtpUploader uploader = new FtpUploader(tx, zipPath, this);
                Thread ftpThread = new Thread(new ThreadStart(uploader.FtpUpdateFromZipFile));
                ftpThread.Start();

            }
            else if (selectedItem is SerialDevice)
            {
                // Set before the thread starts so that the next prune pass already skips removal.
                updateRunning = true;
                SerialDevice device = (SerialDevice)selectedItem;

                SerialUploader uploader = new SerialUploader(device, zipPath, this);
                Thread serialThread = new Thread(new ThreadStart(uploader.SerialUpdateFromZipFile));
                serialThread.Start();
            }
        }

        public delegate void UpdateStatusDelegate(int bytesToTransfer, int bytesTransferred);

        /// <summary>
        /// Two sentinel pairs: (-1, -1) resets the bar after an upload ends, and (0, 0) switches it
        /// to marquee while the length of the remaining wait is unknown. Any other pair is a byte
        /// count.
        /// </summary>
        public void UpdateStatus(int bytesToTransfer, int bytesTransferred)
        {
            //-1 means we are done
            if (bytesToTransfer == -1 && bytesTransferred == -1)
            {
                updateRunning = false;
                this.progressBar1.Style = ProgressBarStyle.Blocks;
                this.progressBar1.Value = 0;
                return;
            }
            // The FTP path sends this pair after the upload and before waiting for the reboot.
            if (bytesToTransfer == 0 && bytesTransferred == 0)
            {
                updateRunning = false;
                this.progressBar1.Style = ProgressBarStyle.Marquee;
                this.progressBar1.MarqueeAnimationSpeed = 30;
                return;
            }
            this.statusLabel.Text = bytesTransferred + " of " + bytesToTransfer + " bytes transferred";
            // Maximum is set before Value because a Value above the current Maximum throws.
            this.progressBar1.Maximum = bytesToTransfer;
            this.progressBar1.Value = bytesTransferred;
        }

        public delegate void UpdateStatusLabelDelegate(string message);

        /// <summary>
        /// Must run on the UI thread; the uploaders reach it through UpdateStatusLabelDelegate.
        /// </summary>
        public void UpdateStatusLabel(String message)
        {
            this.statusLabel.Text = message;
        }

        private void UpdateForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Only stops the scan loop; that thread ends after its current pass and sleep.
            scanRunning = false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates and lays out the controls and wires the combo box, button and FormClosing
        /// handlers.
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.comboBox1 = new System.Windows.Forms.ComboBox();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.button1 = new System.Windows.Forms.Button();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.label2 = new System.Windows.Forms.Label();
            this.statusLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 15);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(44, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Device:";
            // 
            // comboBox1
            // 
            this.comboBox1.FormattingEnabled = true;
            this.comboBox1.Location = new System.Drawing.Point(62, 12);
            this.comboBox1.Name = "comboBox1";
            this.comboBox1.Size = new System.Drawing.Size(148, 21);
            this.comboBox1.TabIndex = 1;
            this.comboBox1.SelectedIndexChanged += new System.EventHandler(this.comboBox1_SelectedIndexChanged);
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(216, 10);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(97, 23);
            this.button1.TabIndex = 2;
            this.button1.Text = "Select Firmware";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(15, 39);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(298, 23);
            this.progressBar1.TabIndex = 3;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(15, 69);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(40, 13);
            this.label2.TabIndex = 4;
            this.label2.Text = "Status:";
            // 
            // statusLabel
            // 
            this.statusLabel.AutoSize = true;
            this.statusLabel.Location = new System.Drawing.Point(61, 69);
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Size = new System.Drawing.Size(119, 13);
            this.statusLabel.TabIndex = 5;
            this.statusLabel.Text = "Searching for devices...";
            // 
            // UpdateForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(326, 99);
            this.Controls.Add(this.statusLabel);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.comboBox1);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "UpdateForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Firmware Upgrade";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.UpdateForm_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Uploads the .dli entries of the archive to a Transmitter over FTP, then reboots it and
        /// waits for it to come back.
        /// </summary>
        private class FtpUploader
        {
            private Transmitter tx;
            private String zipFile;
            private UpdateForm parent;
            public FtpUploader(Transmitter tx, String zipFile, UpdateForm parent)
            {
                this.tx = tx;
                this.zipFile = zipFile;
                this.parent = parent;
            }

            /// <summary>
            /// Running totals over all .dli entries. client_Progress adds the files already sent to
            /// the progress of the current file.
            /// </summary>
            private int totalBytesToTransfer = 0;
            private int totalBytesTransferred = 0;
            /// <summary>
            /// Holds the entry being uploaded, filled here and read by FtpUploadFile.
            /// </summary>
            private MemoryStream memStream = null;
            private String[] passwords = new String[5] { "PASSWORD_1", "PASSWORD_2", "PASSWORD_3", "PASSWORD_4", "PASSWORD_5" };

            /// <summary>
            /// The order matters: connect, read the greeting, log in and send RFMT, switch to
            /// passive mode, hook progress, then upload every .dli entry, send RBOT and wait for
            /// the reboot. A failed connect or upload shows a message and returns early.
            /// </summary>
            public void FtpUpdateFromZipFile()
            {
                using (Ftp client = new Ftp())
                {
                    //Establish connection
                    try
                    {
                        parent.Invoke(new UpdateForm.UpdateStatusLabelDelegate(parent.UpdateStatusLabel), "Establishing connection with device...");
                        client.Connect(Utilities.ArrayToSeparatedString(tx.IpAddress, '.'));
                    }
                    catch (Exception e)
                    {
                        parent.Invoke(new UpdateForm.UpdateStatusLabelDelegate(parent.UpdateStatusLabel),"Update failed.");
                        MessageBox.Show("Could not connect to device. Check IP settings");
                        return;
                    }

                    //Flush intro buffer
                    client.Reader.ReadLine();

                    //Login
                    FtpResponse response = client.SendCommand("USER novaupdater");
                    response = client.SendCommand("PASS YOUR_DEVICE_PASSWORD");
                    response = client.SendCommand("RFMT");
                    // Passive mode is set before any upload starts.
                    client.Mode = FtpMode.Passive;

                    //Register progress handler
                    client.Progress += new EventHandler<ProgressEventArgs>(client_Progress);

                    //Start update
                    using (ZipFile zip = ZipFile.Read(this.zipFile))
                    {
                        // The password is the distributor code as 8 big-endian hex digits followed
                        // by tx.ProductId bytes in hex, in their existing order.
                        zip.Password = BitConverter.ToString(Utilities.ReverseArray(BitConverter.GetBytes(UpdateForm.DISTRIBUTOR))).Replace("-", "") +
                            BitConverter.ToString(tx.ProductId).Replace("-", "");
                        //Determine total bytes for run
                        foreach (ZipEntry entry in zip)
                        {
                            // The first pass only sums the uncompressed sizes of the .dli entries
                            // so that the bar's maximum is known before anything is sent.
                            if (entry.FileName.EndsWith(".dli"))
                            {
                                totalBytesToTransfer += (int)entry.UncompressedSize;
                            }
                        }

                        //Do ftp upload if DLI files
                        foreach (ZipEntry entry in zip)
                        {
                            if (entry.FileName.EndsWith(".dli"))
                            {
                                try
                                {
                                    memStream = new MemoryStream();
                                    entry.Extract(memStream);
                                    FtpUploadFile(entry.FileName, tx, client);
                                    // Added after the upload finishes, so the next file's progress
                                    // events start from this total.
                                    totalBytesTransferred += (int)memStream.Length;
                                }
                                catch (Exception e)
                                {
                                    MessageBox.Show(e.Message);
                                    parent.Invoke(new UpdateForm.UpdateStatusLabelDelegate(parent.UpdateStatusLabel), "Searching for devices...");
                                    return;
                                }
                            }
                        }
                    }
                    //Update status box
                    parent.Invoke(new UpdateForm.UpdateStatusDelegate(parent.UpdateStatus), 0, 0);
                    parent.Invoke(new UpdateForm.UpdateStatusLabelDelegate(parent.UpdateStatusLabel), "Flashing device...");
                    //Send system restart
                    response = client.SendCommand("RBOT");
                    //Keep track of system restarts
                    tx.TimeAtLastReboot = Utilities.GetCurrentUnixTime();

                    //Close current connection
                    try
                    {
                        // Exceptions from Close are swallowed so that the reboot wait still runs.
                        client.Close();
                    }
                    catch (Exception e)
                    {
                    }

                    //Wait to restart
                    while (tx.TimeAtLastReboot != 0)
                    {
                        // Polls every 100 ms and moves on only once TimeAtLastReboot has been
                        // reset to 0.
                        Thread.Sleep(100);
                    }
                    parent.Invoke(new UpdateForm.UpdateStatusDelegate(parent.UpdateStatus), -1, -1);
                    parent.Invoke(new UpdateForm.UpdateStatusLabelDelegate(parent.UpdateStatusLabel), "Update complete.");
                }
            }

            /// <summary>
            /// GetBuffer returns the whole backing array, which can be longer than the data, so it
            /// is trimmed to memStream.Length before upload.
            /// </summary>
            private void FtpUploadFile(string fileName, Transmitter tx, Ftp client)
            {

                byte[] byteBuffer = memStream.GetBuffer();
                byteBuffer = Utilities.SubArray(byteBuffer, 0, (int)memStream.Length);
                client.Upload(fileName, byteBuffer);

            }

            /// <summary>
            /// Runs on the FTP thread. Example: with 5000 bytes already sent from earlier files and
            /// 200 from the current one, it reports 5200 of totalBytesToTransfer.
            /// </summary>
            private void client_Progress(object sender, ProgressEventArgs e)
            {
                UpdateForm.UpdateStatusDelegate del = new UpdateForm.UpdateStatusDelegate(parent.UpdateStatus);
                parent.Invoke(del, totalBytesToTransfer, ((int)e.TotalBytesTransferred) + totalBytesTransferred);
            }
        }

        /// <summary>
        /// Flashes the .dli entries of the archive to a SerialDevice, one 140-byte packet at a
        /// time.
        /// </summary>
        private class SerialUploader
        {
            private UpdateForm.SerialDevice device;
            private String zipFile;
            private UpdateForm parent;
            private MemoryStream memStream = null;
            /// <summary>
            /// Each packet goes out as one 'f' byte plus 140 data bytes, so 141 bytes per packet on
            /// the wire.
            /// </summary>
            private static readonly int PACKET_LENGTH = 140;
            private SerialPort serialPort;

            public SerialUploader(UpdateForm.SerialDevice device, String zipFile, UpdateForm parent)
            {
                this.device = device;
                this.zipFile = zipFile;
                this.parent = parent;
                // Same line settings as the scan, but with a 5-second read timeout. The port is
                // opened in SerialUpdateFile and closed in SerialUpdateFromZipFile.
                this.serialPort = new SerialPort(device.ConnectedSerialPort);
                serialPort.BaudRate = 115200;
                serialPort.Parity = Parity.None;
                serialPort.StopBits = StopBits.Two;
                serialPort.DataBits = 8;
                serialPort.ReadTimeout = 5000;
            }

            /// <summary>
            /// Every outcome ends with UpdateStatus(-1, -1), which also clears updateRunning and
            /// lets the scan prune again.
            /// </summary>
            public void SerialUpdateFromZipFile()
            {

                using (ZipFile zip = ZipFile.Read(this.zipFile))
                {
                    // Both halves are reversed to big-endian hex, e.g. a product id of 0x01020304
                    // gives "01020304". A file built for another product fails to extract and
                    // lands in the catch below.
                    zip.Password =
                        BitConverter.ToString(Utilities.ReverseArray( BitConverter.GetBytes(UpdateForm.DISTRIBUTOR))).Replace("-", "") +
                        BitConverter.ToString(Utilities.ReverseArray(BitConverter.GetBytes(device.ProductId))).Replace("-", "");

                    //Do serial upload of DLI files
                    foreach (ZipEntry entry in zip)
                    {
                        if (entry.FileName.EndsWith(".dli"))
                        {
                            try
                            {
                                memStream = new MemoryStream();
                                entry.Extract(memStream);
                                // Each .dli entry is flashed in its own pass, and the port is
                                // closed after each one, whether it worked or not.
                                if (SerialUpdateFile())
                                {
                                    serialPort.Close();
                                    MessageBox.Show("Update complete.");
                                    // Removing the device takes it out of foundSerialDevices as
                                    // well, so the next scan adds it again as new, with a label
                                    // showing its new firmware version.
                                    parent.Invoke(new UpdateForm.RemoveDeviceDelegate(parent.RemoveDevice), device);
                                    parent.Invoke(new UpdateForm.UpdateStatusDelegate(parent.UpdateStatus), -1, -1);
                                    parent.Invoke(new UpdateForm.UpdateStatusLabelDelegate(parent.UpdateStatusLabel), "Update complete.");
                                }
                                else
                                {
                                    serialPort.Close();
                                    MessageBox.Show("Failed to upload firmware.");
                                    parent.Invoke(new UpdateForm.UpdateStatusDelegate(parent.UpdateStatus), -1, -1);
                                    parent.Invoke(new UpdateForm.UpdateStatusLabelDelegate(parent.UpdateStatusLabel), "Update failed.");
                                }
                            }
                            catch (Exception e)
                            {
                                // Reached on extraction errors such as a wrong password, or on any
                                // other exception while flashing this entry.
                                serialPort.Close();
                                MessageBox.Show("Wrong firmware for selected product.");
                                parent.Invoke(new UpdateForm.UpdateStatusDelegate(parent.UpdateStatus), -1, -1);
                                parent.Invoke(new UpdateForm.UpdateStatusLabelDelegate(parent.UpdateStatusLabel), "Searching for devices...");
                                return;
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Returns false if the port cannot be opened, the payload is not a whole number of
            /// packets, the device does not answer 'e', or any packet is refused.
            /// </summary>
            private bool SerialUpdateFile()
            {
                if (TryOpenSerialPort(100))
                {
                    byte[] fileBytes = memStream.GetBuffer();
                    fileBytes = Utilities.SubArray(fileBytes, 0, (int)memStream.Length);
                    //Strip off version
                    byte[] fileBytesTrimmed = new byte[fileBytes.Length - 8];
                    // The first 8 bytes of the entry are dropped and only the rest is sent.
                    Array.Copy(fileBytes, 8, fileBytesTrimmed, 0, fileBytesTrimmed.Length);
                    fileBytes = fileBytesTrimmed;


                    // Example: 288 bytes minus the 8-byte header leaves 280, which is exactly 2
                    // packets. With 290 bytes, 282 remain, giving 3 packets and a product of 420,
                    // so the file is refused.
                    int numberOfPackets = (int)Math.Ceiling((double)fileBytes.Length / PACKET_LENGTH);
                    if (numberOfPackets * PACKET_LENGTH != fileBytes.Length)
                    {
                        return false;
                    }
                    //Begin upload mode
                    try
                    {
                        // 'e' starts upload mode. Any reply character is accepted, and a timeout
                        // returns false.
                        this.serialPort.Write(new byte[] { (byte)'e' }, 0, 1);
                        serialPort.ReadChar();
                    }
                    catch (Exception e)
                    {
                        return false;
                    }

                    for (int i = 0; i < numberOfPackets; i++)
                    {
                        // Reported before each packet is sent, in wire bytes. Example: with 2
                        // packets it reports 141 of 282, then 282 of 282.
                        parent.Invoke(new UpdateForm.UpdateStatusDelegate(parent.UpdateStatus), numberOfPackets*(PACKET_LENGTH+1), (1+i)*(PACKET_LENGTH+1));
                        byte[] packetBytes = new byte[PACKET_LENGTH];
                        Array.Copy(fileBytes, i * PACKET_LENGTH, packetBytes, 0, PACKET_LENGTH);
                        if(!UploadBytes(packetBytes))
                        {
                            return false;
                        }
                    }
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Adds the 'f' command byte to the packet, sends it, and treats only a '1' reply as
            /// acceptance. A timeout or any other reply gives false.
            /// </summary>
            private bool UploadBytes(byte[] bytesToUpload)
            {
                try
                {
                    bytesToUpload = Utilities.Add((byte)'f', bytesToUpload);
                    serialPort.Write(bytesToUpload, 0, bytesToUpload.Length);
                    char response = (char)serialPort.ReadChar();
                    if (response == '1') return true;
                    else return false;
                }
                catch (Exception e)
                {
                    return false;
                }
            }

            /// <summary>
            /// Tries up to retries times, 10 ms apart, to open the port, since the scan thread may
            /// still hold it briefly.
            /// </summary>
            private bool TryOpenSerialPort(int retries)
            {
                // With 100 retries this waits roughly one second in all before giving up.
                if (retries <= 0) return false;

                try
                {
                    this.serialPort.Open();
                    return true;
                }
                catch (Exception e)//Something bad happened, try to reopen the port
                {
                    Thread.Sleep(10);
                    return TryOpenSerialPort(retries - 1);
                }
            }
        }
    }
}
