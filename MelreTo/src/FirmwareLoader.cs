/*
 * Keeps a list of ConnectedDevice entries in step with the serial ports that SerialPortWatcher
 * reports for the USB identities in the update catalog, and redraws the rows through
 * DeviceListHandler after each change. A one-second timer drives the polling. The timer starts
 * once the form is shown and stops when it closes. Row events come back with a Control whose Tag
 * DeviceFor reads as an index into devices, so the view's rows must follow that list's order.
 * Flashing goes through UpdateFirmware, which pauses polling while the board re-enumerates and
 * then starts identification again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MelreTo.Properties;
using ObdaVel.Enumerate;
using ObdaVel.Model.Enduser;
using ObdaVel.Tools;

namespace MelreTo
{
    /// <summary>
    /// The main window: the list of connected boards, one row each, and the manual update switch.
    /// </summary>
    public class FirmwareLoader : Form
    {
        private readonly Panel pnlDevices;
        private readonly CheckBox chkManualUpdate;
        private readonly Timer timerPoll;
        private readonly DeviceListHandler deviceListHandler;
        private readonly SerialPortWatcher portWatcher;
        /// <summary>
        /// Entries are kept in the order their ports arrived. Rows find their device by position,
        /// so removing an entry shifts the indexes of every later one, and both port handlers
        /// redraw the view after changing the list.
        /// </summary>
        private readonly List<ConnectedDevice> devices = new List<ConnectedDevice>();

        public FirmwareLoader()
        {
            Text = "MelreTo Firmware Loader";
            BackColor = Color.FromArgb(45, 45, 48);
            ClientSize = new Size(800, 120);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;

            chkManualUpdate = new CheckBox { Text = "Manual update", Left = 14, Top = 12, AutoSize = true, ForeColor = Color.White, Parent = this };
            pnlDevices = new Panel { Left = 0, Top = 44, Width = 800, Parent = this };

            deviceListHandler = new DeviceListHandler(this, pnlDevices);
            deviceListHandler.Auto_Update += AutoUpdate;
            deviceListHandler.Manual_Update += ManualUpdate;
            deviceListHandler.NarrowDevice += NarrowDevice;
            deviceListHandler.SetVariant += SetVariant;
            deviceListHandler.DoubleClick += ShowUsbDeviceId;
            chkManualUpdate.CheckedChanged += (s, e) => deviceListHandler.ShowManualUpdate = chkManualUpdate.Checked;

            // Only the boards the catalog knows are listed.
            var identities = Program.UpdateData.GetAllProductUpdates()?.SelectMany(p => p.UsbIdentities) ?? Enumerable.Empty<USBIdentityT>();
            // Each catalog USB identity becomes a vendor and product filter. When the catalog did
            // not load, the ?? fallback gives the watcher an empty sequence instead of null.
            portWatcher = new SerialPortWatcher(identities.Select(id => new USBDeviceFilter(id.VendorId, id.ProductId)));
            portWatcher.OnNewPort += OnNewPort;
            portWatcher.OnLostPort += OnLostPort;
            // Interval is in milliseconds. A Windows Forms timer ticks on the UI thread, so Poll,
            // and the OnNewPort and OnLostPort handlers it raises, run there and can touch the
            // controls directly.
            timerPoll = new Timer { Interval = 1000 };
            timerPoll.Tick += (s, e) => portWatcher.Poll();

            // Draws the list while it is still empty, before the first poll has found any port.
            deviceListHandler.refresh_deviceview(devices);
            // The first poll runs as soon as the window appears instead of a second later. The
            // timer starts only then, so no tick can fire before the form exists.
            Shown += (s, e) => { portWatcher.Poll(); timerPoll.Start(); };
            FormClosed += (s, e) => timerPoll.Stop();
        }

        private void OnNewPort(USBSerialPort port)
        {
            // The row is drawn before identification is started, so a new board shows up at once.
            // IdentifyDeviceAsync is called without waiting on any result.
            var device = new ConnectedDevice(port);
            devices.Add(device);
            deviceListHandler.refresh_deviceview(devices);
            device.IdentifyDeviceAsync();
        }

        private void OnLostPort(USBSerialPort port)
        {
            // Every entry whose port equals the lost one is removed. Redrawing afterwards gives
            // the remaining rows Tags that match their shifted indexes.
            devices.RemoveAll(d => d.Port.Equals(port));
            deviceListHandler.refresh_deviceview(devices);
        }

        /// <summary>
        /// The sender's Tag is the device's index in the list.
        /// </summary>
        private ConnectedDevice DeviceFor(object sender)
        {
            // Example: a control on the third row carries Tag 2 and gives devices[2]. A null Tag
            // fails at the unboxing cast, and a Tag that is not an int throws
            // InvalidCastException.
            return devices[(int)((Control)sender).Tag];
        }

        private void AutoUpdate(object sender, EventArgs e)
        {
            UpdateFirmware(DeviceFor(sender), device => device.ApplyFirmware());
        }

        private void ManualUpdate(object sender, EventArgs e)
        {
            var device = DeviceFor(sender);
            // The lambda reads dialog.FileName when UpdateFirmware calls it, which happens inside
            // this using block and before the dialog is disposed.
            using (var dialog = new OpenFileDialog { Filter = Resources.ManualFirmwareLoadFileFilter })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    UpdateFirmware(device, d => d.ApplyFirmware(dialog.FileName));
                }
            }
        }

        /// <summary>
        /// The board leaves and comes back while it is flashed, so the list is not polled meanwhile;
        /// afterwards the board is probed again.
        /// </summary>
        private void UpdateFirmware(ConnectedDevice device, Action<ConnectedDevice> apply)
        {
            // Without this stop, a tick during flashing could see the board's port missing, and
            // OnLostPort would then drop the device and shift the indexes of the other rows.
            timerPoll.Stop();
            try
            {
                apply(device);
            }
            catch (FirmwareUpdateException ex)
            {
                // Only FirmwareUpdateException is caught and shown. Any other exception still
                // restarts the timer in finally but passes on, and the line that re-identifies the
                // device is then skipped.
                MessageBox.Show(this, ex.Message, Resources.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                timerPoll.Start();
            }
            // This runs after a successful flash or after a reported FirmwareUpdateException.
            device.IdentifyDeviceAsync();
        }

        private void NarrowDevice(object sender, EventArgs e)
        {
            var device = DeviceFor(sender);
            int choice = Choose(Resources.ButtonManuallySelectTypeCaption, device.PotentialProducts.Select(p => p.Description));
            // Choose returns -1 on cancel, which leaves the product unchanged. Any other index
            // lines up with PotentialProducts, because the descriptions were built from it in the
            // same order.
            if (choice >= 0)
            {
                device.SetProduct(device.PotentialProducts[choice].Sku);
            }
        }

        private void SetVariant(object sender, EventArgs e)
        {
            var device = DeviceFor(sender);
            var variants = device.Product.Variants;
            int choice = Choose(Resources.ButtonSetVariantCaption,
                new[] { Resources.DeviceSetVariant_SetDefaultVariant }.Concat(variants.Select(v => v.VariantDescription)));
            if (choice < 0)
            {
                return;
            }
            try
            {
                // Item 0 is the added default entry, so item i maps to variants[i - 1]. For
                // example, picking the second item (index 1) sets variants[0], and picking index 0
                // passes null.
                device.SetVariant(choice == 0 ? null : variants[choice - 1]);
                MessageBox.Show(this, Resources.DeviceSetVariantCompletionMessage, Resources.ButtonSetVariantCaption);
            }
            catch (DeviceIdentificationTimeoutException)
            {
                // Only an identification timeout is reported here. Any other exception from
                // SetVariant propagates to the caller.
                MessageBox.Show(this, Resources.DeviceSetVariant_FailureMessage, Resources.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ShowUsbDeviceId(object sender, EventArgs e)
        {
            MessageBox.Show(this, string.Format(Resources.UsbDeviceIDBody, DeviceFor(sender).Port.DeviceId), Resources.UsbDeviceIDTitle);
        }

        /// <summary>
        /// Lets the user pick one of the items; returns its index, or -1 when cancelled.
        /// </summary>
        private int Choose(string title, IEnumerable<string> items)
        {
            // A new form is built on each call and disposed on return. AcceptButton and
            // CancelButton let Enter and Esc close it with their DialogResult, and closing it from
            // the title bar also gives Cancel.
            using (var form = new Form { Text = title, ClientSize = new Size(320, 80), FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false })
            {
                var list = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Left = 12, Top = 12, Width = 296, Parent = form };
                list.Items.AddRange(items.ToArray<object>());
                // Preselecting the first item means OK never returns -1 for a list that has items.
                list.SelectedIndex = 0;
                form.AcceptButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 152, Top = 46, Parent = form };
                form.CancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 233, Top = 46, Parent = form };
                // SelectedIndex is read after ShowDialog returns and before the using block
                // disposes the form.
                return form.ShowDialog(this) == DialogResult.OK ? list.SelectedIndex : -1;
            }
        }
    }
}
