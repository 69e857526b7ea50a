/*
 * Tracks one USB serial port and what is known about the device on it: the candidate products, the
 * chosen product, the firmware version read from it, and a status that comes from comparing that
 * version with the product's expected one. IdentifyDeviceAsync runs IdentifyDevice on a worker
 * thread. IdentifyDevice opens a serial monitor and sleeps in Monitor.Wait until the
 * identification callback pulses it or ten seconds pass, then narrows the product list and calls
 * updateStateForVersion. SetVariant uses the same Wait/PulseAll handshake to send variant and
 * encoder commands, then schedules a fresh probe. Every change to status or PortBusy is pushed at
 * once to subscribed observers, on whatever thread made the change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObdaVel.Enumerate;

using ObdaVel;
using ObdaVel.Model;
using ObdaVel.Model.Enduser;
using System.Threading.Tasks;
using System.Threading;
using System.IO;
using System.Windows.Forms;
using ObdaVel.Tools;

namespace MelreTo
{
    // Connected Device

    public class ConnectedDevice : IObservable<ConnectedDevice>
    {
        /// <summary>
        /// Stays null until exactly one candidate remains or SetProduct picks one;
        /// updateStateForVersion treats null as an unidentified or ambiguous device.
        /// </summary>
        public ProductUpdateT Product { get; private set; } = null;
        /// <summary>
        /// Products matching the probed device; more than one leaves the device in NeedsNarrowing.
        /// IdentifyDevice replaces the whole list, and the checks on it below allow for a null
        /// list.
        /// </summary>
        public List<ProductUpdateT> PotentialProducts { get; private set; } = new List<ProductUpdateT>();
        /// <summary>
        /// True while a probe, a variant change or the filename overload of ApplyFirmware holds the
        /// serial port; DevicePanel disables its buttons while it is set.
        /// </summary>
        public bool PortBusy { get; set; } = false;

        /// <summary>
        /// Created for each probe or variant change, then disposed and nulled in its finally block,
        /// so it is non-null only while one of those runs. It is also the object the Wait/PulseAll
        /// handshake locks on.
        /// </summary>
        private SerialDeviceMonitor _deviceMonitor;
        /// <summary>
        /// The one in-flight identification task, shared by overlapping callers of
        /// IdentifyDeviceAsync.
        /// </summary>
        private Task<bool> _identifyDeviceTask;
        private readonly object _identifyDeviceLock = new object();
        /// <summary>
        /// Milliseconds to wait for the device to identify itself: 10000 ms is 10 s.
        /// </summary>
        private static int deviceTimeout = 10000;

        /// <summary>
        /// Subscribers to status changes; the list itself is also the lock for adding, removing and
        /// copying them.
        /// </summary>
        List<IObserver<ConnectedDevice>> Observers = new List<IObserver<ConnectedDevice>>();
        /// <summary>
        /// Returned by Subscribe. Disposing it removes the observer under the same lock that
        /// Subscribe and notifyStatusChange use, and a second Dispose does nothing because of the
        /// Contains check.
        /// </summary>
        public class ConnectedDeviceStatusUnsubscriber : IDisposable
        {
            private List<IObserver<ConnectedDevice>> _observers;
            private IObserver<ConnectedDevice> _observer;

            public ConnectedDeviceStatusUnsubscriber(List<IObserver<ConnectedDevice>> observers, IObserver<ConnectedDevice> observer)
            {
                this._observers = observers;
                this._observer = observer;
            }

            public void Dispose()
            {
                lock (_observers)
                {
                    if (_observer != null && _observers.Contains(_observer))
                        _observers.Remove(_observer);
                }
            }
        }
        /// <summary>
        /// A non-null product becomes both the only candidate and the chosen product; with null,
        /// the candidate list stays empty and Product stays null. The observer list is still empty
        /// here, so this notification reaches nobody.
        /// </summary>
        public ConnectedDevice(USBSerialPort port, ProductUpdateT product = null)
        {
            if (product != null)
            {
                this.PotentialProducts.Add(product);
            }
            this.Product = product;
            this.Port = port;
            this.Status = DeviceStatus.NotYetProbed;
            notifyStatusChange();
        }
        /// <summary>
        /// Keeps the caller's list object as it is. Only a one-entry list fixes Product, so an
        /// empty or multi-entry list leaves it null.
        /// </summary>
        public ConnectedDevice(USBSerialPort port, List<ProductUpdateT> potentialProducts)
        {
            this.PotentialProducts = potentialProducts;
            this.Port = port;
            this.Status = DeviceStatus.NotYetProbed;
            if (potentialProducts.Count == 1)
            {
                this.Product = potentialProducts[0];
            }
            notifyStatusChange();
        }

        public USBSerialPort Port { get; private set; }

        /// <summary>
        /// NotYetProbed is also the status after a probe that saw no version number, and
        /// Inaccessible marks a port that refused access.
        /// </summary>
        public enum DeviceStatus
        {
            UnknownDevice,
            NotYetProbed,
            NeedsNarrowing,
            CurrentVersion,
            UpdateAvailable,
            NewerVersion,
            UnknownVersion,
            Inaccessible
        }

        public string DetectedFirmwareVersion { get; set; }
        public DeviceStatus Status { get; private set; }

        /// <summary>
        /// Hands back the running identification task if there is one, so overlapping callers share
        /// one probe rather than opening the port twice. A finished task is dropped and a new
        /// Task.Run is started, and the lock makes this check-and-start atomic.
        /// </summary>
        public Task<bool> IdentifyDeviceAsync()
        {
            lock (_identifyDeviceLock)
            {
                if (_identifyDeviceTask != null)
                {
                    if (_identifyDeviceTask.IsCompleted)
                    {
                        _identifyDeviceTask = null;
                    }
                }
                return _identifyDeviceTask ?? (_identifyDeviceTask = Task.Run(this.IdentifyDevice));
            }
        }

        /// <summary>
        /// Sets Status from Product and DetectedFirmwareVersion. It returns true only when a
        /// version string was present, whether or not it parsed. Example: a device reporting a
        /// version below Product.FirmwareVersion compares below zero and becomes UpdateAvailable;
        /// an equal version gives CurrentVersion and a higher one NewerVersion.
        /// </summary>
        internal bool updateStateForVersion()
        {
            if (this.Product == null)
            {
                // With no product, several candidates mean the user must choose one; zero or one
                // candidate is treated as an unknown device.
                if (this.PotentialProducts != null && this.PotentialProducts.Count > 1)
                {
                    this.Status = DeviceStatus.NeedsNarrowing;
                }
                else
                {
                    this.Status = DeviceStatus.UnknownDevice;
                }
                notifyStatusChange();
                return false;
            }
            if (this.DetectedFirmwareVersion != null)
            {
                try
                {
                    FirmwareVersion candidate_version = FirmwareVersion.Parse(this.DetectedFirmwareVersion);
                    FirmwareVersion reference_version = FirmwareVersion.Parse(this.Product.FirmwareVersion);

                    int cmp = candidate_version.CompareTo(reference_version);

                    if (cmp < 0)
                    {
                        this.Status = DeviceStatus.UpdateAvailable;
                    }
                    else if (cmp == 0)
                    {
                        this.Status = DeviceStatus.CurrentVersion;
                    }
                    else
                    {
                        this.Status = DeviceStatus.NewerVersion;
                    }
                    notifyStatusChange();
                    return true;
                }
                catch (ArgumentException)
                {
                    this.Status = DeviceStatus.UnknownVersion;
                    notifyStatusChange();
                    return true; // Got a version number, but couldn't parse it
                }
            }
            this.Status = DeviceStatus.NotYetProbed;
            notifyStatusChange();
            return false;  // Didn't see any version number
        }

        /// <summary>
        /// Blocks the calling thread for up to deviceTimeout. If the device identified itself, it
        /// returns updateStateForVersion's result. Otherwise it returns false with Status
        /// UnknownDevice, or Inaccessible on UnauthorizedAccessException.
        /// </summary>
        public bool IdentifyDevice()
        {
            this.PortBusy = true;
            this.notifyStatusChange();
            // 115200 is the baud rate given to the monitor, the same one SetVariant uses.
            _deviceMonitor = new SerialDeviceMonitor(Port.PortName, 115200);

            // Get a lock, and hold it until we leave the function.
            // When we call Wait (which puts us to sleep until another
            // thread calls PulseAll), it releases the lock so that
            // other threads can have a turn.
            Monitor.Enter(_deviceMonitor);
            try
            {
                _deviceMonitor.OnIdentifiedDevice += SawDeviceIdentification;
                _deviceMonitor.Start();
                // The Wait result is ignored. On a timeout the monitor's SawDeviceIdentification
                // check below decides the outcome.
                Monitor.Wait(_deviceMonitor, deviceTimeout);
                // Read even after a timeout; the null-conditional leaves the version null when the
                // monitor has none.
                this.DetectedFirmwareVersion = _deviceMonitor.FirmwareVersion?.ToString();

                if (_deviceMonitor.SawDeviceIdentification)
                {
                    // Matches by detected type, hardware revision and port. A single match becomes
                    // the product; any other count leaves Product as it was.
                    this.PotentialProducts = Program.UpdateData.FindMatchingProductUpdates(_deviceMonitor.DetectedType, _deviceMonitor.FirmwareVersion?.HwRev, this.Port);
                    if (this.PotentialProducts != null && this.PotentialProducts.Count == 1)
                    {
                        this.Product = this.PotentialProducts[0];
                    }
                    return updateStateForVersion();
                }
                this.Status = DeviceStatus.UnknownDevice;
            }
            catch (UnauthorizedAccessException)
            {
                this.Status = DeviceStatus.Inaccessible;
            }
            finally
            {
                // Runs on every exit path, the return above included: it stops the monitor,
                // releases the lock taken on it, disposes it, clears PortBusy and tells observers
                // the new state.
                _deviceMonitor.Stop();
                Monitor.Exit(_deviceMonitor);
                _deviceMonitor.Dispose();
                _deviceMonitor = null;
                this.PortBusy = false;
                notifyStatusChange();
            }
            return false;
        }

        /// <summary>
        /// Waits for the device to identify itself, then sends "!v" with the variant name
        /// ("standard" when variant is null) and one "!e" line per encoder divisor. For example, a
        /// variant with two divisors sends three strings. A timeout throws
        /// DeviceIdentificationTimeoutException to the caller after cleanup, and no re-probe
        /// follows.
        /// </summary>
        public void SetVariant(ProductVariantT variant)
        {
            bool success = false;
            this.PortBusy = true;
            this.notifyStatusChange();
            _deviceMonitor = new SerialDeviceMonitor(Port.PortName, 115200);
            try
            {
                Monitor.Enter(_deviceMonitor);
                _deviceMonitor.OnIdentifiedDevice += SawDeviceIdentification;
                _deviceMonitor.Start();
                // Unlike IdentifyDevice, a timeout here is an error, because the commands are only
                // sent once the device has identified itself.
                if (!Monitor.Wait(_deviceMonitor, deviceTimeout))
                {
                    throw new DeviceIdentificationTimeoutException();
                }
                string variant_name = "standard";
                if (variant != null)
                {
                    variant_name = variant.VariantName;
                }

                _deviceMonitor.SendString(@"!v " + variant_name);

                if (variant != null && variant.EncoderDivs != null)
                {
                    foreach( var div in variant.EncoderDivs )
                    {
                        _deviceMonitor.SendString($"!e {div.EncoderName} {div.Div}");
                    }
                }
                // Set before the pause, so an exception while sending leaves it false and skips
                // the follow-up probe.
                success = true;

                Thread.Sleep(200); // Wait 200ms to give the device a chance to write the new variant to flash
            }
            finally
            {
                _deviceMonitor.Stop();
                Monitor.Exit(_deviceMonitor);
                _deviceMonitor.Dispose();
                _deviceMonitor = null;
                this.PortBusy = false;
                notifyStatusChange();
            }
            // If we managed to set the variant (didn't throw) then probe to discover the new status.
            if (success)
            {
                // Not awaited: after 100 ms the device is probed again through
                // IdentifyDeviceAsync, which reuses any probe already running, so observers see
                // the status after the variant change.
                Task.Run(() => Task.Delay(100).ContinueWith((r) => this.IdentifyDeviceAsync()));
            }
        }

        /// <summary>
        /// Handler for the monitor's identification event. It takes the monitor's lock, which
        /// Monitor.Wait in IdentifyDevice or SetVariant released while sleeping, and the PulseAll
        /// wakes that waiting thread before its timeout. The bool argument is not used.
        /// </summary>
        private void SawDeviceIdentification(bool e)
        {
            // PulseAll releases the lock on all the threads that are
            // waiting on Wait.  Each of them then runs in turn.
            Monitor.Enter(_deviceMonitor);
            try
            {
                Monitor.PulseAll(_deviceMonitor);
            }
            finally
            {
                Monitor.Exit(_deviceMonitor);
            }
        }

        /// <summary>
        /// Picks the product by SKU, then recomputes Status from the version already detected. A
        /// lookup that yields null gives NeedsNarrowing or UnknownDevice.
        /// </summary>
        public void SetProduct(string skuCode)
        {
            this.Product = Program.UpdateData.FindProductUpdateBySku(skuCode);
            updateStateForVersion();
        }


        /*
         * Sanitize a filename by replacing forbidden characters with underscores
         */
        static readonly char[] _invalidFilenameChars = Path.GetInvalidFileNameChars();
        /// <summary>
        /// Makes one pass per character that Path.GetInvalidFileNameChars reports for the platform,
        /// replacing each one with '_'; on Windows, "a/b:c" becomes "a_b_c".
        /// </summary>
        internal static string SanitizeFilename(string bareName)
        {
            foreach (char c in _invalidFilenameChars)
            {
                bareName = bareName.Replace(c, '_');
            }
            return bareName;
        }

        #region MelreTo Firmware Update
        /// <summary>
        /// Flashes the product's own firmware file with the updater chosen by
        /// FirmwareUpdateMethod.MakeUpdater. A missing product, a missing file or an unsupported
        /// update strategy throws FirmwareUpdateException, while a failed update only shows an
        /// error box. Unlike the filename overload, this one does not set PortBusy.
        /// </summary>
        public void ApplyFirmware()
        {
            if (this.Product == null)
            {
                throw new FirmwareUpdateException("Product not set");
            }
            string local_file = Program.UpdateData.PathForFirmwareFile(this.Product.FirmwareFileName);
            if ( !File.Exists(local_file))
            {
                throw new FirmwareUpdateException("Unable to find local firmware file");
            }
            FirmwareUpdateMethod updater = FirmwareUpdateMethod.MakeUpdater(Program.UpdateData, this.Product, this.Port, local_file);
            if (updater != null)
            {
                if ( !updater.PerformUpdate())
                {
                    MessageBox.Show("Failed to update firmware", "Firmware Update Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else
            {
                throw new FirmwareUpdateException("Update method " + this.Product.UpdateStrategy.ToString() + " isn't currently supported");
            }
        }
        /// <summary>
        /// Same checks and updater as ApplyFirmware(), but with a file the caller supplies.
        /// PortBusy is held for the update so the panels disable their buttons, and the finally
        /// block clears it even if PerformUpdate throws.
        /// </summary>
        public void ApplyFirmware(string filename)
        {
            if (this.Product == null)
            {
                throw new FirmwareUpdateException("Product not set");
            }
            if (!File.Exists(filename))
            {
                throw new FirmwareUpdateException("Unable to find local firmware file");
            }
            FirmwareUpdateMethod updater = FirmwareUpdateMethod.MakeUpdater(Program.UpdateData, this.Product, this.Port, filename);
            if (updater != null)
            {
                try
                {
                    this.PortBusy = true;
                    this.notifyStatusChange();
                    if (!updater.PerformUpdate())
                    {
                        MessageBox.Show("Failed to update firmware", "Firmware Update Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                finally
                {
                    this.PortBusy = false;
                    this.notifyStatusChange();                    
                }
            }
            else
            {
                throw new FirmwareUpdateException("Update method " + this.Product.UpdateStrategy.ToString() + " isn't currently supported");
            }
        }
        #endregion

        #region Event handling for subscribers

        /// <summary>
        /// Calls each observer's OnNext at once, on the calling thread, which may be a probe's
        /// worker thread; DevicePanel moves the work to its UI thread with Invoke.
        /// </summary>
        private void notifyStatusChange()
        {
            List<IObserver<ConnectedDevice>> observerList;
            lock (Observers)
            {
                // Make a copy of the list so that we don't iterate while it
                // changes
                observerList = new List<IObserver<ConnectedDevice>>(Observers);
            }
            foreach (IObserver<ConnectedDevice> observer in observerList)
            {
                observer.OnNext(this);
            }
        }
        /// <summary>
        /// Adds the observer once, however often it subscribes, and sends it the current state
        /// right away so it can draw without waiting for a change. That OnNext runs outside the
        /// lock.
        /// </summary>
        public IDisposable Subscribe(IObserver<ConnectedDevice> observer)
        {
            IDisposable disposer = null;
            lock (Observers)
            {
                if (!Observers.Contains(observer))
                    Observers.Add(observer);
                disposer = new ConnectedDeviceStatusUnsubscriber(Observers, observer);
            }
            observer.OnNext(this);
            return disposer;
        }
        #endregion
    }

}
