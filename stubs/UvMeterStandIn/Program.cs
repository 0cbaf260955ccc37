// Stand-in for the UV meter (a device): dotnet run --project stubs/UvMeterStandIn -- PORT [--uva X] [--uvb X] [--uvc X] [--family N]
using System;
using System.Globalization;

namespace UvMeterStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0 || args.Length % 2 == 0)
            {
                Console.Error.WriteLine("usage: UvMeterStandIn PORT [--uva X] [--uvb X] [--uvc X] [--family N]   (light in uW/cm2; family 1 lux, 2 luminance)");
                return 2;
            }
            float uva = 1500, uvb = 300, uvc = 50;
            byte family = 0;
            for (int i = 1; i < args.Length; i += 2)
            {
                float value = float.Parse(args[i + 1], CultureInfo.InvariantCulture);
                switch (args[i])
                {
                    case "--uva": uva = value; break;
                    case "--uvb": uvb = value; break;
                    case "--uvc": uvc = value; break;
                    case "--family": family = (byte)value; break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
                }
            }
            using (var meter = new MeterStandIn(args[0], uva, uvb, uvc, family))
            {
                Console.WriteLine("UV meter stand-in answering as slave 1 on {0}: UVA {1}, UVB {2}, UVC {3} uW/cm2, family {4}", args[0], uva, uvb, uvc, family);
                meter.Run();
            }
            return 0;
        }
    }
}
