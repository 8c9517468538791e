// Stand-in for the DiskSense unit (a device): runs Unit until killed.
// Usage: DiskSenseUnit.exe [--version 4.6.0] [--forensic true|false] [--ds2 true|false]
//                          [--ips ip/mask,ip/mask] [--capacity bytes]
using System;
using System.Linq;
using System.Threading;

namespace DiskSenseUnit
{
    static class Program
    {
        static void Main(string[] args)
        {
            var unit = new Unit();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string value = args[i + 1];
                switch (args[i])
                {
                    case "--version": unit.Version = value; break;
                    case "--forensic": unit.IsForensic = bool.Parse(value); break;
                    case "--ds2": unit.IsDiskSense2 = bool.Parse(value); break;
                    case "--ips": unit.Ips = value.Split(',').ToList(); break;
                    case "--capacity": unit.Capacity = long.Parse(value); break;
                    default: throw new ArgumentException("Unknown option " + args[i]);
                }
            }
            unit.Start();
            Console.WriteLine("DiskSense stand-in unit " + unit.Version + " listening on 127.0.0.1");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
