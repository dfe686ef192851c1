// Stand-in for the embedded controllers (none on these machines): the console entry of the device simulator.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Threading;

namespace RenviRio.DeviceSimulation
{
    /// <summary>
    /// <c>dotnet run --project stubs/DeviceSimulator -- [options]</c>; runs until Ctrl+C or SIGTERM.
    /// </summary>
    public static class Program
    {
        private const string Usage =
@"Usage: DeviceSimulator [options]
  --tcp ADDRESS:PORT     a TCP controller on this loopback endpoint (repeatable;
                         default 127.0.0.1:2000 and 127.0.0.2:2000)
  --slave N              RS-485 slave address behind the first TCP controller (default 1, 0 = none)
  --j1939 ADDRESS:PORT   serve the J1939 bus here, clients use tcp://ADDRESS:PORT
                         (default 127.0.0.1:2900; 'none' = no bus)
  --j1939-address N      source address of the J1939 controller node (default 0x80)
  --config PATH          application configuration JSON the parameters come from (default: none, no parameters)
  --files PATH           folder of the controllers' files, one subfolder each (default: <temp>/DeviceSimulator)
  --quiet                no log lines";

        public static int Main(string[] args)
        {
            DeviceSimulatorOptions options;
            try
            {
                options = Parse(args);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is OverflowException)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(Usage);
                return 2;
            }
            if (options == null)
            {
                Console.WriteLine(Usage);
                return 0;
            }

            using (var stopped = new ManualResetEventSlim(false))
            using (var simulator = new DeviceSimulator(options))
            {
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stopped.Set();
                };
                AppDomain.CurrentDomain.ProcessExit += (sender, e) => stopped.Set();

                simulator.Start();
                Console.WriteLine("Device simulator running; Ctrl+C stops it.");
                stopped.Wait();
                simulator.Stop();
            }
            return 0;
        }

        /// <summary>
        /// The options from the command line; null when help was asked for.
        /// </summary>
        private static DeviceSimulatorOptions Parse(string[] args)
        {
            var options = new DeviceSimulatorOptions { Log = Console.Out };
            List<IPEndPoint> tcp = null;
            for (int i = 0; i < args.Length; i++)
            {
                string Value()
                {
                    if (i + 1 >= args.Length)
                    {
                        throw new ArgumentException($"{args[i]} needs a value");
                    }
                    return args[++i];
                }

                switch (args[i])
                {
                    case "--tcp":
                        tcp = tcp ?? new List<IPEndPoint>();
                        tcp.Add(IPEndPoint.Parse(Value()));
                        break;
                    case "--slave":
                        options.SlaveAddress = ParseByte(Value());
                        break;
                    case "--j1939":
                        var bus = Value();
                        options.J1939EndPoint = bus == "none" ? null : IPEndPoint.Parse(bus);
                        break;
                    case "--j1939-address":
                        options.J1939NodeAddress = ParseByte(Value());
                        break;
                    case "--config":
                        options.ConfigPath = Value();
                        break;
                    case "--files":
                        options.FilesFolder = Value();
                        break;
                    case "--quiet":
                        options.Log = null;
                        break;
                    case "-h":
                    case "--help":
                        return null;
                    default:
                        throw new ArgumentException($"Unknown option {args[i]}");
                }
            }
            if (tcp != null)
            {
                options.TcpEndPoints = tcp;
            }
            return options;
        }

        private static byte ParseByte(string text)
        {
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? byte.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                : byte.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
