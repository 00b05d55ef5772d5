/*
 * Console demo that discovers devices, connects to the first one not in its bootloader and prints
 * what the controller reports through three handlers. The handlers are attached before Connect.
 * The commands then set a voltage target, switch the torch on and off, and send calibration
 * packets.
 */
using System;
using System.Threading;
using ZennoRix.Devices;
using ZennoRix.THC;

namespace Example
{
    /// <summary>
    /// Finds the THC devices, connects to the first one, fires the torch and puts a calibration
    /// </summary>
    class Program
    {
        static void Main()
        {
            IPDevDescr[] devices = THCControl.DiscoverDevices();
            foreach (IPDevDescr found in devices)
                Console.WriteLine("Found " + found + " at " + found.Address + (found.BLMode ? ", in bootloader" : ""));
            // Bootloader devices are skipped; if none answered or all are in bootloader mode, the
            // program exits without connecting.
            IPDevDescr device = Array.Find(devices, d => !d.BLMode);
            if (device == null)
                return;

            THCControl thc = new THCControl(true, "THC example");
            int packets = 0;
            thc.OnIdentData += ident => Console.WriteLine("Ident: " + ident + " at " + ident.Address);
            thc.OnReceive += data =>
            {
                // Post-increment makes this true for packets 0, 5, 10 and so on, so every fifth
                // packet is printed.
                if (packets++ % 5 == 0)
                    Console.WriteLine("Data: {0} V, torch on {1}, arc ok {2}, move up {3}, move down {4}", data.Voltage, data.TorchOn, data.ArcOK, data.MoveUP, data.MoveDOWN);
            };
            thc.OnCalibrationData += calibration =>
            {
                for (int i = 0; i < calibration.count; i++)
                    Console.WriteLine("Calibration point {0}: raw {1} = {2} V", i, calibration.rawpoints[i], calibration.results[i]);
            };

            thc.Connect(device);
            Thread.Sleep(300);
            Console.WriteLine("Target 130 V, torch on");
            thc.SendVoltagePacket(130, 200, 2, 0);
            thc.SendControlPacket(true, true, 100, 500, 200);
            Thread.Sleep(600);
            Console.WriteLine("Torch off");
            thc.SendControlPacket(false, true, 100, 500, 200);
            Thread.Sleep(200);

            thc.SendCalibrationFlushPacket(0);
            thc.SendCalibrationPacket(100, 0);
            thc.SendCalibrationPacket(150, 0);
            thc.SendCalibrationGetPacket(0);
            // The pause gives the calibration reply time to arrive before Disconnect.
            Thread.Sleep(200);
            thc.Disconnect();
        }
    }
}
