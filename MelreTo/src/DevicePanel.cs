/*
 * Draws one device row, showing the name, port, firmware version, status text and up to two action
 * buttons, and keeps it in step with its ConnectedDevice by observing it. Each status notification
 * can arrive on a worker thread; it is marshalled to the UI thread and ends in updateButtonState,
 * which rewires the left button for auto-update, type selection or variant selection depending on
 * the status. Button clicks and port double-clicks are raised as events with the clicked control
 * as sender. The row unsubscribes from its device once its panel is detached from its parent.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MelreTo
{
    class DevicePanel : IObserver<ConnectedDevice>
    {
        // Variables
        public Panel ContainerPanel;
        public Label lbDevice;
        public Label lbPort;
        public Label lbVersion;
        public Label lbStatus;
        public Button btnLeftAction;
        public Button btnRightAction;
        /// <summary>
        /// Position of the device in the list the row was built from; also stored in the Tag of the
        /// port label and both buttons.
        /// </summary>
        public int DeviceIndex;
        public ConnectedDevice Device;
        private bool _showManualUpdate = false;
        private bool _actionsEnabled = true;
        public bool ShowManualUpdate
        {
            get { return _showManualUpdate; }
            set { this.setShowManualUpdate(value); }
        }
        public bool ActionsEnabled
        {
            get { return _actionsEnabled; }
            set { this.setActionsEnabled(value); }
        }
        /// <summary>
        /// Stores the flag, then redraws on the UI thread, using a blocking Invoke when called from
        /// another thread.
        /// </summary>
        private void setShowManualUpdate(bool enabled)
        {
            _showManualUpdate = enabled;
            if (ContainerPanel.InvokeRequired)
            {
                Action a = new Action(() => { updateButtonState(); });
                ContainerPanel.Invoke(a);
            }
            else
            {
                updateButtonState();
            }
        }

        /// <summary>
        /// Copies the stored flag onto both buttons; reached only on the UI thread through
        /// setActionsEnabled.
        /// </summary>
        void _setActionsEnable_updateWidgets()
        {
            if (btnLeftAction != null)
            {
                btnLeftAction.Enabled = _actionsEnabled;
            }
            if (btnRightAction != null)
            {
                btnRightAction.Enabled = _actionsEnabled;
            }
        }
        /// <summary>
        /// Marshals to the UI thread like setShowManualUpdate. It is also called from
        /// updateButtonState, which already runs there, so InvokeRequired is false in that case.
        /// </summary>
        private void setActionsEnabled(bool enabled)
        {
            _actionsEnabled = enabled;

            if (ContainerPanel.InvokeRequired)
            {
                Action a = new Action(() => { _setActionsEnable_updateWidgets(); });
                ContainerPanel.Invoke(a);
            }
            else
            {
                _setActionsEnable_updateWidgets();
            }
        }

        // Constructor
        public DevicePanel(int top, Panel parent, ConnectedDevice device, int device_idx)
        {
            // Builds a 772 by 50 pixel row at the given top inside parent, placing each child
            // control at fixed pixel offsets, with the two buttons at 590 and 680.
            DeviceIndex = device_idx;
            Device = device;

            ContainerPanel = new Panel();
            ContainerPanel.BackColor = Color.FromArgb(90, 90, 90);
            ContainerPanel.Left = 14;
            ContainerPanel.Top = top;
            ContainerPanel.Width = 772;
            ContainerPanel.Height = 50;
            ContainerPanel.Parent = parent;

            lbDevice = new Label();
            lbDevice.Left = 26;
            lbDevice.Top = 16;
            lbDevice.Width = 200;
            lbDevice.Height = 30;
            lbDevice.ForeColor = Color.White;
            lbDevice.Font = new Font("Microsoft Sans Serif", 9, FontStyle.Bold);
            lbDevice.Parent = ContainerPanel;

            lbPort = new Label();
            lbPort.Left = 236;
            lbPort.Top = 16;
            lbPort.Width = 60;
            lbPort.Height = 30;
            lbPort.ForeColor = Color.White;
            lbPort.Font = new Font("Microsoft Sans Serif", 9, FontStyle.Bold);
            lbPort.Parent = ContainerPanel;
            lbPort.Tag = device_idx;
            lbPort.DoubleClick += new System.EventHandler(port_DoubleClick);

            lbVersion = new Label();
            lbVersion.Left = 306;
            lbVersion.Top = 16;
            lbVersion.Width = 100;
            lbVersion.Height = 30;
            lbVersion.ForeColor = Color.White;
            lbVersion.Font = new Font("Microsoft Sans Serif", 9, FontStyle.Bold);
            lbVersion.Parent = ContainerPanel;

            lbStatus = new Label();
            lbStatus.Left = 416;
            lbStatus.Top = 16;
            lbStatus.Width = 170;
            lbStatus.Height = 30;
            lbStatus.ForeColor = Color.White;
            lbStatus.Font = new Font("Microsoft Sans Serif", 9, FontStyle.Bold);
            lbStatus.Parent = ContainerPanel;

            btnLeftAction = new Button();
            btnLeftAction.Name = "Auto-Update-" + device_idx.ToString();
            btnLeftAction.Tag = device_idx;
            btnLeftAction.Left = 590;
            btnLeftAction.Top = 12;
            btnLeftAction.Width = 85;
            btnLeftAction.Height = 23;
            btnLeftAction.ForeColor = Color.White;
            btnLeftAction.FlatStyle = FlatStyle.Flat;
            btnLeftAction.Font = new Font("Microsoft Sans Serif", 7, FontStyle.Regular);
            btnLeftAction.Parent = ContainerPanel;
            // Hidden until updateButtonState finds a status that gives the left button a job; its
            // Click handler is attached there, not here.
            btnLeftAction.Visible = false;
            btnLeftAction.Enabled = _actionsEnabled;

            btnRightAction = new Button();
            btnRightAction.Name = "Manual-Update-" + device_idx.ToString();
            btnRightAction.Tag = device_idx;
            // The right button always means manual update; only its visibility and enabled state
            // change later.
            btnRightAction.Text = MelreTo.Properties.Resources.ButtonManualUpdateCaption;
            btnRightAction.Left = 680;
            btnRightAction.Top = 12;
            btnRightAction.Width = 90;
            btnRightAction.Height = 23;
            btnRightAction.ForeColor = Color.White;
            btnRightAction.FlatStyle = FlatStyle.Flat;
            btnRightAction.Visible = this.ShowManualUpdate;
            btnRightAction.Font = new Font("Microsoft Sans Serif", 7, FontStyle.Regular);
            btnRightAction.Click += new System.EventHandler(ManualUpdate_Click);
            btnRightAction.Parent = ContainerPanel;
            btnRightAction.Enabled = _actionsEnabled;

            // Fills the labels and wires the left button from the device's current state before
            // subscribing.
            updateButtonState();
            ContainerPanel.BringToFront();
            // The subscription ends when a refresh of the list takes the row out, so the device
            // doesn't keep a removed row alive.
            observerDisposer = device.Subscribe(this);
            ContainerPanel.ParentChanged += (s, e) => { if (ContainerPanel.Parent == null) observerDisposer.Dispose(); };
        }

        /// <summary>
        /// Runs on the UI thread. It first detaches all three possible left-button handlers, so
        /// repeated calls never stack them; removing a handler that is not attached does nothing.
        /// The status then picks the label text and at most one handler: UpdateAvailable shows an
        /// auto-update button and NeedsNarrowing a select-type button.
        /// </summary>
        public void updateButtonState()
        {
            if (Device.Product != null)
            {
                lbDevice.Text = Device.Product.Description;
            }
            else
            {
                lbDevice.Text = MelreTo.Properties.Resources.UnknownDevice;
            }
            lbPort.Text = Device.Port.PortName;
            lbVersion.Text = Device.DetectedFirmwareVersion;
            btnLeftAction.Click -= SetVariant_Click;
            btnLeftAction.Click -= AutoUpdate_Click;
            btnLeftAction.Click -= NarrowDevice_Click;
            btnLeftAction.Visible = false;
            // Variant selection is offered only for CurrentVersion and NewerVersion, only in
            // manual-update mode, and only for a product with two or more variants. Those statuses
            // otherwise leave the left button unused.
            bool show_variants = false;
            switch (Device.Status)
            {
                case ConnectedDevice.DeviceStatus.CurrentVersion:
                    lbStatus.Text = MelreTo.Properties.Resources.DeviceStatusCurrentVersion;
                    show_variants = true;
                    break;
                case ConnectedDevice.DeviceStatus.UpdateAvailable:
                    lbStatus.Text = MelreTo.Properties.Resources.DeviceStatusUpdateAvailable;
                    btnLeftAction.Text = MelreTo.Properties.Resources.ButtonAutoUpdateCaption;
                    btnLeftAction.Click += AutoUpdate_Click;
                    btnLeftAction.Visible = true;
                    break;
                case ConnectedDevice.DeviceStatus.UnknownDevice:
                    lbStatus.Text = MelreTo.Properties.Resources.DeviceStatusUnknown;
                    break;
                case ConnectedDevice.DeviceStatus.NewerVersion:
                    lbStatus.Text = MelreTo.Properties.Resources.DeviceStatusNewerVersion;
                    show_variants = true;
                    break;
                case ConnectedDevice.DeviceStatus.UnknownVersion:
                    lbStatus.Text = MelreTo.Properties.Resources.DeviceStatusUnknownVersion;
                    break;
                case ConnectedDevice.DeviceStatus.NotYetProbed:
                    lbStatus.Text = MelreTo.Properties.Resources.DetectingDevice;
                    break;
                case ConnectedDevice.DeviceStatus.NeedsNarrowing:
                    lbStatus.Text = MelreTo.Properties.Resources.DeviceStatusNeedsNarrowing;
                    btnLeftAction.Text = MelreTo.Properties.Resources.ButtonManuallySelectTypeCaption;
                    btnLeftAction.Click += NarrowDevice_Click;
                    btnLeftAction.Visible = true;
                    break;
                case ConnectedDevice.DeviceStatus.Inaccessible:
                    lbStatus.Text = MelreTo.Properties.Resources.DeviceInaccessible;
                    break;
            }
            if (show_variants && this.ShowManualUpdate)
            {
                if (Device.Product != null && Device.Product.Variants != null && Device.Product.Variants.Count > 1)
                {
                    btnLeftAction.Text = MelreTo.Properties.Resources.ButtonSetVariantCaption;
                    btnLeftAction.Click += SetVariant_Click;
                    btnLeftAction.Visible = true;
                }
            }

            btnRightAction.Visible = this.ShowManualUpdate;
            // The busy flag disables both buttons while the port is in use, whatever the status.
            ActionsEnabled = !Device.PortBusy;
        }

        // Event Handlers
        public event EventHandler Auto_Update;
        public event EventHandler Manual_Update;
        public event EventHandler DoubleClick;
        public event EventHandler NarrowDevice;
        public event EventHandler SetVariant;
        /// <summary>
        /// The sender passed on is the clicked button, whose Tag holds DeviceIndex.
        /// </summary>
        private void AutoUpdate_Click(object sender, EventArgs e)
        {
            if (Auto_Update != null) Auto_Update(sender, e);
        }
        private void ManualUpdate_Click(object sender, EventArgs e)
        {
            if (Manual_Update != null) Manual_Update(sender, e);
        }
        private void port_DoubleClick(object sender, EventArgs e)
        {
            if ( DoubleClick != null) DoubleClick(sender, e);
        }
        private void NarrowDevice_Click(object sender, EventArgs e)
        {
            if ( NarrowDevice != null ) NarrowDevice(sender, e);
        }

        private void SetVariant_Click(object sender, EventArgs e)
        {
            if ( SetVariant != null ) SetVariant(sender, e);
        }

        #region IObserver Implementation
        // Update display on device change.
        public void OnNext(ConnectedDevice value)
        {
            // Uses a blocking Invoke, so the notifying thread, such as a probe task, waits until
            // the row has redrawn.
            if (ContainerPanel.InvokeRequired)
            {
                Action a = new Action( () => { updateButtonState(); });
                ContainerPanel.Invoke(a);
            }
            else
            {
                updateButtonState();
            }
        }
        /// <summary>
        /// An error or completion signal from the observed source disables the row's buttons.
        /// </summary>
        public void OnError(Exception error)
        {
            this.ActionsEnabled = false;
        }
        public void OnCompleted()
        {
            this.ActionsEnabled = false;
        }
        /// <summary>
        /// Released by the ParentChanged handler set in the constructor.
        /// </summary>
        private IDisposable observerDisposer;
        #endregion
    }
}
