/*
 * UI tests for UpdateForm. Each test starts device scripts with python3 as child processes and
 * opens the window on its own STA thread. The test thread then polls the form's controls through
 * Invoke until the expected list or status text appears. Serial units are found by the link file
 * they create, and output lines that read "probe" are counted into probes. Transmitter scripts put
 * the files they receive under a folder named after their address. xUnit makes a new instance for
 * each test, so Dispose closes that test's forms, kills its processes and deletes its work folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Impostor;
using Ionic.Zip;
using Xunit;

namespace MelriVan.Tests
{
    /// <summary>
    /// Drives the Firmware Upgrade window as a user would, against the device stand-ins in stubs/.
    /// Run through stubs/run, which hides /dev/ttyS* and preloads what the serial stand-in needs.
    /// </summary>
    public class UpdateFormTests : IDisposable
    {
        /// <summary>
        /// These are the zip passwords for archives meant for the RX unit and for a transmitter.
        /// SerialUpdateErrorsAreReported puts the transmitter password on an archive for an RX unit
        /// to get the wrong-firmware message.
        /// </summary>
        private const String RX_PASSWORD = "0000000031000000";
        private const String TRANSMITTER_PASSWORD = "0000000021000000";
        /// <summary>
        /// This climbs four folders up from the test binary's base directory, so it depends on how
        /// deep the build output sits.
        /// </summary>
        private static readonly String STUBS = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
        /// <summary>
        /// The random name gives each test instance its own folder for archives and received
        /// images.
        /// </summary>
        private readonly String workDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly List<Process> standIns = new List<Process>();
        private readonly List<UpdateForm> forms = new List<UpdateForm>();
        private readonly Random random = new Random();
        /// <summary>
        /// This is incremented with Interlocked because process output callbacks run on pool
        /// threads, not on the test thread.
        /// </summary>
        private int probes = 0;

        public UpdateFormTests()
        {
            Directory.CreateDirectory(workDir);
        }

        public void Dispose()
        {
            // Close has to run on the form's own UI thread, so it is sent through Invoke. Disposed
            // forms are skipped, since Invoke on them throws.
            foreach (UpdateForm form in forms)
            {
                if (!form.IsDisposed) form.Invoke(new Action(form.Close));
            }
            foreach (Process standIn in standIns)
            {
                Stop(standIn);
            }
            // This comes after the processes are killed, so no script is still writing into the
            // folder when it is deleted.
            Directory.Delete(workDir, true);
        }

        [Fact]
        public void StartShowsTheWindowSearchingForDevices()
        {
            UpdateForm form = Show(() => new UpdateForm(), 0);

            Assert.Equal("Firmware Upgrade", Ui(form, () => form.Text));
            Assert.Equal("Searching for devices...", Status(form));
        }

        [Fact]
        public void TransmittersGivenByTheCallerAreListedFirstSelected()
        {
            List<Transmitter> known = new List<Transmitter> { Transmitter(5), Transmitter(6) };
            UpdateForm form = Show(() => new UpdateForm(known), 0);

            Assert.Equal(new[] { "Transmitter (127.0.0.5)", "Transmitter (127.0.0.6)" }, Devices(form));
            // Assert.Same checks that the list holds the caller's own Transmitter objects.
            Assert.Same(known[0], Ui(form, () => DeviceList(form).SelectedItem));
        }

        [Fact]
        public void ClosingTheWindowStopsTheScan()
        {
            // Empty arguments leave the script's defaults; another test shows those default units
            // listed as "MelriVan RX (1.2.3)".
            StartSerialUnit("/dev/ttyUSB90", "");
            UpdateForm form = Show(() => new UpdateForm(new List<Transmitter>()), 0);
            // The first counted probe proves the scan is running before the window closes.
            WaitFor(() => probes > 0);

            form.Invoke(new Action(form.Close));
            // The scan may finish the pass it is in
            Thread.Sleep(2500);
            // The first pause lets a pass that has already started finish. After that, the count
            // must not change during the second pause.
            int probesAfterClose = probes;
            Thread.Sleep(2500);
            Assert.Equal(probesAfterClose, probes);
        }

        [Fact]
        public void KnownSerialUnitsAreListedUntilTheyStopAnswering()
        {
            Process unit = StartSerialUnit("/dev/ttyUSB91", "");
            // This unit gets different product and serial arguments, and the assertion below
            // expects it to stay off the list.
            StartSerialUnit("/dev/ttyUSB92", "--product 1 --serial MVXX0000000002");
            // Shown a few seconds after it is made, as a calling program may do
            UpdateForm form = Show(() => new UpdateForm(new List<Transmitter>()), 3000);

            WaitFor(() => Devices(form).Length > 0);
            // The extra wait gives later scan passes time to add the second unit if it were going
            // to appear.
            Thread.Sleep(2500);
            Assert.Equal(new[] { "MelriVan RX (1.2.3)" }, Devices(form));

            Stop(unit);
            // Once its process is killed, the unit must drop off the list within WaitFor's 20
            // seconds.
            WaitFor(() => Devices(form).Length == 0);
        }

        [Fact]
        public void SerialUnitIsFlashedFromTheArchive()
        {
            StartSerialUnit("/dev/ttyUSB93", "");
            UpdateForm form = Show(() => new UpdateForm(), 0);
            // 20 packets give 8 + 20 * 140 = 2808 bytes.
            byte[] image = Image(20, 0);

            Flash(form, "MelriVan RX (1.2.3)", Archive(RX_PASSWORD, image));
            Assert.Equal("Update complete.", DismissMessageBox());
            WaitFor(() => Status(form) == "Update complete.");
            // The unit is expected to receive everything after the 8-byte version header, which is
            // 2800 bytes here.
            Assert.Equal(image.Skip(8), File.ReadAllBytes(ReceivedImage("/dev/ttyUSB93")));
            // After flashing, the unit is expected to answer the scan again and be listed.
            WaitFor(() => Devices(form).Contains("MelriVan RX (1.2.3)"));
        }

        [Fact]
        public void SerialUpdateErrorsAreReported()
        {
            UpdateForm form = Show(() => new UpdateForm(new List<Transmitter>()), 0);

            // An archive made for another product does not open
            Process unit = StartSerialUnit("/dev/ttyUSB94", "--version 255,255,255,255 --serial MVRX0000000004");
            // The RX unit is sent an archive locked with the transmitter password.
            Flash(form, "MelriVan RX (No firmware)", Archive(TRANSMITTER_PASSWORD, Image(2, 0)));
            Assert.Equal("Wrong firmware for selected product.", DismissMessageBox());
            // and the list still drops a unit that is unplugged afterwards
            Stop(unit);
            WaitFor(() => !Devices(form).Contains("MelriVan RX (No firmware)"));

            // An image that is not a whole number of packets is not sent
            StartSerialUnit("/dev/ttyUSB95", "--version 0,1,0,0 --serial MVRX0000000005");
            // Image(2, 1) has 8 + 280 + 1 = 289 bytes. The 281 bytes after the header are not a
            // multiple of 140, so no image file may appear.
            Flash(form, "MelriVan RX (0.0.1)", Archive(RX_PASSWORD, Image(2, 1)));
            Assert.Equal("Failed to upload firmware.", DismissMessageBox());
            WaitFor(() => Status(form) == "Update failed.");
            Assert.False(File.Exists(ReceivedImage("/dev/ttyUSB95")));

            // A refused packet stops the upload
            StartSerialUnit("/dev/ttyUSB96", "--version 0,2,0,0 --serial MVRX0000000006 --refuse 2");
            Flash(form, "MelriVan RX (0.0.2)", Archive(RX_PASSWORD, Image(3, 0)));
            Assert.Equal("Failed to upload firmware.", DismissMessageBox());
            WaitFor(() => Status(form) == "Update failed.");
            // 140 bytes is one packet, so only the packet before the one refused by the "--refuse
            // 2" argument is expected to be kept.
            Assert.Equal(140, new FileInfo(ReceivedImage("/dev/ttyUSB96")).Length);
            // The port is let go, so the unit is still found
            Thread.Sleep(3000);
            // Finding the unit again shows that the failed upload did not leave its port held.
            WaitFor(() => Devices(form).Contains("MelriVan RX (0.0.2)"));

            // A unit that does not answer the start of the upload fails it
            StartSerialUnit("/dev/ttyUSB97", "--version 0,7,0,0 --serial MVRX0000000007 --no-upload");
            // This unit gets the "--no-upload" argument, and the upload must fail with the message
            // asserted below.
            Flash(form, "MelriVan RX (0.0.7)", Archive(RX_PASSWORD, Image(1, 0)));
            Assert.Equal("Failed to upload firmware.", DismissMessageBox());
        }

        [Fact]
        public void NetworkTransmittersAreListedOnceEach()
        {
            StartTransmitter("127.0.0.1", "--no-ftp");
            StartTransmitter("127.0.0.2", "--no-ftp");
            UpdateForm form = Show(() => new UpdateForm(), 0);

            WaitFor(() => Devices(form).Length == 2);
            Thread.Sleep(2500);
            // Announcements arrive in no fixed order, so the names are sorted. The 2.5 s pause
            // before the check would let any duplicate entry from repeated announcements show up.
            Assert.Equal(new[] { "Transmitter (127.0.0.1)", "Transmitter (127.0.0.2)" }, Devices(form).OrderBy(name => name));
        }

        [Fact]
        public void TransmitterIsFlashedOverFtp()
        {
            String received = StartTransmitter("127.0.0.3", "");
            UpdateForm form = Show(() => new UpdateForm(), 0);
            byte[] boot = Image(30, 0);
            byte[] application = Image(100, 0);

            // The boot and application images become 0.dli and 1.dli in the archive. Each must
            // arrive unchanged under the same name.
            Flash(form, "Transmitter (127.0.0.3)", Archive(TRANSMITTER_PASSWORD, boot, application));
            // The status must pass through "Flashing device..." before it reaches "Update
            // complete.".
            WaitFor(() => Status(form) == "Flashing device...");
            WaitFor(() => Status(form) == "Update complete.");
            Assert.Equal(boot, File.ReadAllBytes(Path.Combine(received, "0.dli")));
            Assert.Equal(application, File.ReadAllBytes(Path.Combine(received, "1.dli")));
        }

        [Fact]
        public void TransmitterThatDoesNotAnswerFailsTheUpdate()
        {
            StartTransmitter("127.0.0.4", "--no-ftp");
            UpdateForm form = Show(() => new UpdateForm(), 0);

            Flash(form, "Transmitter (127.0.0.4)", Archive(TRANSMITTER_PASSWORD, Image(1, 0)));
            // "--no-ftp" makes the script announce itself while the upload is expected to fail to
            // connect.
            Assert.Equal("Could not connect to device. Check IP settings", DismissMessageBox());
            Assert.Equal("Update failed.", Status(form));
        }

        private static Transmitter Transmitter(byte lastByte)
        {
            Transmitter transmitter = new Transmitter();
            transmitter.IpAddress = new byte[] { 127, 0, 0, lastByte };
            // This gives the same product id as the bytes behind TRANSMITTER_PASSWORD's archives,
            // { 0x21, 0, 0, 0 }.
            transmitter.ProductId = new byte[] { 0x21, 0, 0, 0 };
            return transmitter;
        }

        /// <summary>
        /// The form is built and run on one new thread so that its handle belongs to that thread.
        /// The test thread blocks until Shown fires, for at most 20 seconds.
        /// </summary>
        private UpdateForm Show(Func<UpdateForm> create, int delay)
        {
            UpdateForm form = null;
            ManualResetEvent shown = new ManualResetEvent(false);
            Thread ui = new Thread(() =>
            {
                form = create();
                // This leaves a gap between building the form and it getting a handle. During that
                // gap, Control.Invoke on the form throws.
                Thread.Sleep(delay);
                // The handler is attached after the delay but before Run, so Shown cannot fire
                // unseen.
                form.Shown += (sender, e) => shown.Set();
                Application.Run(form);
            });
            // WinForms needs a single-threaded apartment.
            ui.SetApartmentState(ApartmentState.STA);
            // As a background thread, a window that never closes cannot keep the test process
            // alive.
            ui.IsBackground = true;
            ui.Start();
            Assert.True(shown.WaitOne(20000), "The window did not come up.");
            forms.Add(form);
            return form;
        }

        private static T Ui<T>(Control control, Func<T> read)
        {
            // Invoke returns object, so the delegate's result is cast back to T.
            return (T)control.Invoke(read);
        }

        private static ComboBox DeviceList(UpdateForm form)
        {
            return (ComboBox)form.Controls["comboBox1"];
        }

        private static String[] Devices(UpdateForm form)
        {
            return Ui(form, () => DeviceList(form).Items.Cast<Object>().Select(item => item.ToString()).ToArray());
        }

        private static String Status(UpdateForm form)
        {
            return Ui(form, () => form.Controls["statusLabel"].Text);
        }

        private static void WaitFor(Func<bool> condition)
        {
            // WaitFor polls every 100 ms. After 20 seconds the failing Assert throws and ends the
            // test.
            DateTime deadline = DateTime.Now.AddSeconds(20);
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, "Timed out waiting.");
                Thread.Sleep(100);
            }
        }

        private static Form WaitForForm(String typeName)
        {
            Form found = null;
            WaitFor(() =>
            {
                try
                {
                    // ToArray copies the collection before searching it. A change made during that
                    // copy is caught below, and the next poll tries again.
                    found = Application.OpenForms.Cast<Form>().ToArray().FirstOrDefault(form => form.GetType().Name == typeName);
                }
                catch (InvalidOperationException)
                {
                    // Another thread opened or closed a form while the list was read
                }
                return found != null;
            });
            return found;
        }

        /// <summary>
        /// Picks the device, clicks Select Firmware, types the archive's path and clicks Open.
        /// </summary>
        private static void Flash(UpdateForm form, String device, String archive)
        {
            WaitFor(() => Devices(form).Contains(device));
            form.Invoke(new Action(() => DeviceList(form).SelectedIndex = Array.IndexOf(Devices(form), device)));
            // BeginInvoke is used because the click opens a modal dialog; Invoke would block until
            // the dialog closed, and the test would hang.
            form.BeginInvoke(new Action(() => ((Button)form.Controls["button1"]).PerformClick()));
            Form dialog = WaitForForm("DialogForm");
            dialog.Invoke(new Action(() =>
            {
                // The dialog's focused control is taken to be the file name box.
                dialog.ActiveControl.Text = archive;
                dialog.Controls.OfType<Button>().First(button => button.Text == "Open").PerformClick();
            }));
        }

        private static String DismissMessageBox()
        {
            Form box = WaitForForm("MessageBoxForm");
            // The message text is read with reflection from the private field msgbox_text.
            String text = (String)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
            // Clicking the box's first button closes it.
            box.Invoke(new Action(() => box.Controls.OfType<Button>().First().PerformClick()));
            return text;
        }

        /// <summary>
        /// An 8-byte version header followed by the packets and any extra bytes.
        /// </summary>
        private byte[] Image(int packets, int extraBytes)
        {
            // The whole image is random, header included. For example, Image(2, 1) is 8 + 280 + 1
            // = 289 bytes.
            byte[] image = new byte[8 + packets * 140 + extraBytes];
            random.NextBytes(image);
            return image;
        }

        /// <summary>
        /// A .crmx archive holding the images as 0.dli, 1.dli and so on.
        /// </summary>
        private String Archive(String password, params byte[][] images)
        {
            // The archive lives in workDir, so Dispose deletes it.
            String path = Path.Combine(workDir, Path.GetRandomFileName() + ".crmx");
            using (ZipFile zip = new ZipFile())
            {
                // In DotNetZip the password applies to entries added after it is set, so it has to
                // come before AddEntry.
                zip.Password = password;
                for (int i = 0; i < images.Length; i++)
                {
                    // Entries are named by their position among the arguments, starting at 0.dli.
                    zip.AddEntry(i + ".dli", images[i]);
                }
                zip.Save(path);
            }
            return path;
        }

        private String ReceivedImage(String link)
        {
            // For example, "/dev/ttyUSB93" maps to workDir/ttyUSB93.bin, the file passed to the
            // serial script as "--image".
            return Path.Combine(workDir, Path.GetFileName(link) + ".bin");
        }

        private Process StartStandIn(String script, String arguments, bool countProbes)
        {
            ProcessStartInfo info = new ProcessStartInfo("python3", Path.Combine(STUBS, script) + " " + arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = countProbes;
            Process standIn = Process.Start(info);
            // The process is recorded as soon as it starts, so Dispose stops it even if a later
            // step fails.
            standIns.Add(standIn);
            if (countProbes)
            {
                // The handler is attached before BeginOutputReadLine, so no line is missed.
                standIn.OutputDataReceived += (sender, e) => { if (e.Data == "probe") Interlocked.Increment(ref probes); };
                standIn.BeginOutputReadLine();
            }
            return standIn;
        }

        private Process StartSerialUnit(String link, String arguments)
        {
            Process unit = StartStandIn("serial/melrivan_rx.py", "--link " + link + " --image " + ReceivedImage(link) + " " + arguments, true);
            // Waiting until the link path exists means the unit is there to be found before the
            // window starts scanning.
            WaitFor(() => File.Exists(link));
            return unit;
        }

        private String StartTransmitter(String ip, String arguments)
        {
            String received = Path.Combine(workDir, ip);
            StartStandIn("transmitter/transmitter.py", "--ip " + ip + " --dir " + received + " " + arguments, false);
            return received;
        }

        private static void Stop(Process standIn)
        {
            // A process that has already exited is skipped, since kill would fail on its id.
            if (standIn.HasExited) return;
            // kill with no signal option sends SIGTERM. The second wait makes sure the exit has
            // been seen before Dispose moves on.
            Process.Start("kill", standIn.Id.ToString()).WaitForExit();
            standIn.WaitForExit();
        }
    }
}
