/*
 * Chooses the transport from the single argument: a serial port name opens a UvMeterClient on that
 * port, and "ble" builds the client on a BLE stream. Both paths then pass the ready client to Run,
 * so Run can assume the client is already opened or initialized. Main turns every outcome into an
 * exit code: 2 for wrong usage, 1 for any exception or when no BLE device is found, and 0
 * otherwise.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using SolroVan.SerialStream.BleAdaptor;
using SolroVan.UvMeter;

namespace UvMeterExample
{
    /// <summary>
    /// Opens the meter on a serial port, prints its information, measures once and shows the newest stored record;
    /// with "ble" it finds the meter over BLE instead.
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: UvMeterExample PORT | ble");
                return 2;
            }
            try
            {
                if (args[0] == "ble")
                    return await RunBle();
                // The using block disposes the client even when Run throws; Disconnect is reached
                // only on success.
                using (var client = new UvMeterClient())
                {
                    client.Open(args[0]);
                    Run(client);
                    client.Disconnect();
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Error: " + ex.Message);
                return 1;
            }
        }

        private static async Task<int> RunBle()
        {
            var service = new BLEService();
            service.DeviceDiscovered += (sender, device) => Console.WriteLine("Found " + device);
            Console.WriteLine(service.StateText + " Scanning for 3 s...");
            await service.StartScanning(3000);
            // When the scan lists several devices, only the first one in BLEDevices is used and
            // the rest are ignored.
            var first = service.BLEDevices.FirstOrDefault();
            if (first == null)
            {
                Console.Error.WriteLine("No BLE device with the Nordic UART Service found");
                return 1;
            }
            // The device is connected first, then the stream is set up on it, and only then is the
            // stream handed to the client.
            await service.ConnectAsync(first);
            var stream = new BLESerialStream();
            await stream.InitAsync(first);
            using (var client = new UvMeterClient())
            {
                client.Initialize(stream);
                Run(client);
                client.Disconnect();
            }
            return 0;
        }

        private static void Run(UvMeterClient client)
        {
            var info = client.DeviceInfo;
            Console.WriteLine("Model {0}, SN {1}, probe {2}, firmware {3}, hardware {4}, family {5}",
                info.ModelName, info.SN, info.ProbeNumber, info.SoftwareVersion, info.HardwareVersion, info.ProductFamily);

            client.Measure(100);
            // If the meter is not ready within the wait, an ExecutionException is thrown; Main
            // catches it and returns exit code 1.
            if (!client.WaitReady(2000))
                throw new ExecutionException();
            var result = client.ReadMeasureResult();
            Console.WriteLine("UVA {0} uW/cm2, UVB {1} uW/cm2, UVC {2} uW/cm2, energy {3} uW/cm2, temperature {4} C, integral time {5} s",
                result.UVA, result.UVB, result.UVC, result.Energy, result.Temperature, result.IntegralTime);

            int count = client.GetRecordCount();
            Console.WriteLine("{0} stored records", count);
            if (count > 0)
            {
                // This runs only when records exist, so index 0 is never requested from an empty
                // store; the output treats that index as the newest record.
                var newest = client.ReadRecordByIndex(0);
                Console.WriteLine("Newest record #{0} at {1}: UVA {2}, UVB {3}, UVC {4} uW/cm2", newest.Id, newest.Timestamp, newest.UVA, newest.UVB, newest.UVC);
            }
        }
    }
}
