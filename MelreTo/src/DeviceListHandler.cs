/*
 * Builds one DevicePanel row per connected device inside a host panel, sizes the panel and the
 * form to fit, and relays every row's events outward. The sender passed along is the clicked
 * button or the double-clicked port label, whose Tag holds the row's index in the device list, so
 * handlers can find the device. The ShowManualUpdate flag is kept here, pushed to existing rows
 * and applied to rows built later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace MelreTo
{
    // DeviceListHandler

    class DeviceListHandler
    {
        // Constructor
        protected FirmwareLoader ParentForm;
        protected Panel ParentPanel;
        private List<DevicePanel> allDevicePanels = new List<DevicePanel>();
        private bool _showManualUpdate = false;

        public DeviceListHandler(FirmwareLoader form, Panel panel)
        {
            ParentForm = form;
            ParentPanel = panel;
        }

        /// <summary>
        /// The stored value also seeds every row that the next refresh creates.
        /// </summary>
        public bool ShowManualUpdate
        {
            get { return _showManualUpdate; }
            set
            {
                foreach ( var pnl in allDevicePanels )
                {
                    pnl.ShowManualUpdate = value;
                }
                _showManualUpdate = value;
            }
        }

        // Events
        public event EventHandler Auto_Update;
        public event EventHandler Manual_Update;
        public event EventHandler DoubleClick;
        public event EventHandler NarrowDevice;
        public event EventHandler SetVariant;

        // Building and painting device list
        public void refresh_deviceview(List<ConnectedDevice> devices)
        {
            // Clearing the controls detaches the old rows, and each old DevicePanel drops its
            // device subscription when its container loses its parent.
            ParentPanel.Controls.Clear();

            allDevicePanels.Clear();

            // Each row takes 58 pixels, a 50-pixel panel plus spacing, with the first row 4 pixels
            // down. Three devices give a 174-pixel panel and a 366-pixel form.
            ParentPanel.Height = (58 * devices.Count);
            ParentForm.Height = ParentPanel.Height + 192;

            ParentPanel.BringToFront();

            for (int i = 0; i < devices.Count; i++)
            {
                // The index is stored in the row and in its controls' Tags, so it matches the
                // devices list only until the next refresh.
                DevicePanel pnl = new DevicePanel((4 + (58 * i)), ParentPanel, devices[i], i);
                pnl.ShowManualUpdate = _showManualUpdate;
                pnl.Auto_Update += new System.EventHandler(AutoUpdate_Click);
                pnl.Manual_Update += new System.EventHandler(ManualUpdate_Click);
                pnl.DoubleClick += new System.EventHandler(port_DoubleClick);
                pnl.NarrowDevice += new System.EventHandler(NarrowDevice_Click);
                pnl.SetVariant += new System.EventHandler(SetVariant_Click);
                allDevicePanels.Add(pnl);
            }
        }

        // Event handlers

        private void AutoUpdate_Click(object sender, EventArgs e)
        {
            // Relays only when someone has subscribed; the sender stays the row's control, not the
            // DevicePanel.
            if (Auto_Update != null) Auto_Update(sender, e);
        }
        private void ManualUpdate_Click(object sender, EventArgs e)
        {
            if (Manual_Update != null) Manual_Update(sender, e);
        }
        private void port_DoubleClick(object sender, EventArgs e)
        {
            if (DoubleClick != null) DoubleClick(sender, e);
        }
        private void NarrowDevice_Click(object sender, EventArgs e)
        {
            if (NarrowDevice != null) NarrowDevice(sender, e);
        }
        private void SetVariant_Click(object sender, EventArgs e)
        {
            if (SetVariant != null) SetVariant(sender, e);
        }

    }
}
