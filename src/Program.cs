using priveRia.Communication;
using priveRia.Flash;
using priveRia.Model;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

namespace WCU_Flash
{
    /// <summary>
    /// The start: loads the application and the driver image and flashes them into every unit
    /// given, printing the log rows, sections and progress, then one summary line per unit.
    /// </summary>
    public static class Program
    {
        private const string USAGE =
            "WCU_Flash [--admin] <adapter> <port> <bitrate> <functional-id> <application.srec> <driver.hex> <request-id>:<response-id> [...]\n" +
            "  adapter        PCAN | TALRETOR | TALRETOR_STRING\n" +
            "  port           PCAN channel handle in hex (51), or the serial device of a converter\n" +
            "  bitrate        CAN bit rate, e.g. 500K\n" +
            "  functional-id  hex CAN id for session, DTC, RxTx and reset requests\n" +
            "  request/response ids  hex, one pair per unit; unit n gets Address n\n" +
            "  --admin        repeat the run until a line is typed";

        public static void Main(string[] args)
        {
            // Exit ends the drivers' threads too.
            Environment.Exit(Run(args, Console.In, Console.Out));
        }

        /// <summary>
        /// Returns 0 when every unit ends Green, 1 when one does not or a file fails to load, and 2
        /// for a wrong usage. A line read from input stops the run.
        /// </summary>
        public static int Run(string[] args, TextReader input, TextWriter output)
        {
            List<string> arguments = new List<string>(args);
            bool isAdmin = arguments.Remove("--admin");
            ViewModel viewModel = new ViewModel { IsAdminModeEnabled = isAdmin };
            uint functionalId = 0;
            if (arguments.Count < 7
                || !Enum.TryParse(arguments[0], out CanDevice device) || device == CanDevice.NONE
                || !uint.TryParse(arguments[3], NumberStyles.HexNumber, null, out functionalId)
                || !AddUnits(viewModel, arguments.GetRange(6, arguments.Count - 6)))
            {
                output.WriteLine(USAGE);
                return 2;
            }
            viewModel.IsPcanSelected = device == CanDevice.PCAN;

            FlashHandler flashHandler = new FlashHandler(new CanHandler(), viewModel);
            flashHandler.SetCanDevice(device);
            flashHandler.SetComportName(arguments[1]);
            flashHandler.SetCanBaudrate(arguments[2]);
            flashHandler.canPhyAddress = functionalId;
            flashHandler.OnProgrammingInfoUpdated += (sender, e) => output.WriteLine(string.Join("\t", e.Info.GetStringArray()));
            if (!flashHandler.ParseFile(Path.GetFullPath(arguments[4])) || !flashHandler.ParseFile(Path.GetFullPath(arguments[5])))
            {
                return 1;
            }

            flashHandler.OnSectionInfoUpdated += (sender, e) => output.WriteLine("Section finished: " + string.Join(", ", e.Indexes));
            int messageCount = flashHandler.srecFile.GetMessageCountOfFile() + flashHandler.driverFile.GetMessageCountOfFile();
            int shownTenth = 0;
            flashHandler.OnCANMessageTransmitted += (sender, e) =>
            {
                // The counter starts again at 0 for every unit.
                int tenth = Math.Min(10, ++flashHandler.TotalCanMessageCounter * 10 / messageCount);
                if (tenth < shownTenth)
                {
                    shownTenth = tenth;
                }
                if (tenth > shownTenth)
                {
                    shownTenth = tenth;
                    output.WriteLine("Progress: " + tenth * 10 + " %");
                }
            };
            AutoResetEvent uploadFinished = new AutoResetEvent(false);
            flashHandler.OnUploadFinished += (sender, e) => uploadFinished.Set();

            new Thread(() =>
            {
                if (input.ReadLine() != null)
                {
                    viewModel.IsAdminModeEnabled = false;
                    flashHandler.StopFlash();
                }
            }) { IsBackground = true }.Start();

            flashHandler.StartFlash();
            do
            {
                uploadFinished.WaitOne();
            }
            while (viewModel.IsAdminModeEnabled);
            // The run closes the connection itself; closing it here as well means it is closed
            // before the summary, whichever comes first.
            flashHandler.StopFlash();

            bool allGreen = true;
            foreach (MuxDevice unit in viewModel.MuxDevices)
            {
                output.WriteLine(string.Join("\t", unit.Address, unit.FlashingStatus, unit.SuccessCounter, unit.FailCounter));
                allGreen &= unit.FlashingStatus == "Green";
            }
            return allGreen ? 0 : 1;
        }

        /// <summary>
        /// Each "request:response" pair in hex becomes a ready unit; unit n gets Address n.
        /// </summary>
        private static bool AddUnits(ViewModel viewModel, List<string> pairs)
        {
            foreach (string pair in pairs)
            {
                string[] ids = pair.Split(':');
                if (ids.Length != 2
                    || !uint.TryParse(ids[0], NumberStyles.HexNumber, null, out uint requestId)
                    || !uint.TryParse(ids[1], NumberStyles.HexNumber, null, out uint responseId))
                {
                    return false;
                }
                viewModel.MuxDevices.Add(new MuxDevice { Address = viewModel.MuxDevices.Count + 1, RequestId = requestId, ResponseId = responseId, IsReady = true });
            }
            return true;
        }
    }
}
