using ObdaVel.Enumerate;
using ObdaVel.Forms;
using ObdaVel.Model;
using ObdaVel.Model.Enduser;
using System.Diagnostics;

namespace ObdaVel.Tools
{
    /// <summary>
    /// A way of flashing a board: the programmer that ParamsForProgrammer names runs in a ToolDialog.
    /// </summary>
    public abstract class FirmwareUpdateMethod
    {
        protected FirmwareUpdateMethod()
        {
        }

        /// <summary>
        /// Shows the programmer's run modally and returns whether it succeeded.
        /// </summary>
        public virtual bool PerformUpdate()
        {
            using (var dialog = new ToolDialog("Updating firmware...", ParamsForProgrammer()))
            {
                dialog.ShowDialog();
                return dialog.WasSuccessful;
            }
        }

        protected abstract ProcessStartInfo ParamsForProgrammer();

        /// <summary>
        /// Returns null for a strategy that has no update method.
        /// </summary>
        public static FirmwareUpdateMethod MakeUpdater(UpdateData data, ProductUpdateT product, USBSerialPort port, string firmwareFile)
        {
            switch (product.UpdateStrategy)
            {
                case UpdateStrategy.Arduino:
                    var board = new BoardType
                    {
                        Name = product.Sku,
                        AvrdudeMicrocontroller = product.AvrdudeMicrocontroller,
                        FirmwareMethod = product.FirmwareMethod,
                        NeedsLowspeedTouch = product.NeedsLowspeedTouch,
                    };
                    return new ArduinoUpdateMethod(data, board, port, firmwareFile);
                case UpdateStrategy.DFU:
                    return new DFUUpdateMethod(data.PathForFile("Loader\\dfu-util.exe"), port, firmwareFile);
                default:
                    return null;
            }
        }
    }
}
