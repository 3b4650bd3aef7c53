using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Geom
{
    [Guid("4619319E-1F02-4E44-9752-BE1E0FFB0535")]
    public interface IRobotClient
    {
        void Init();
        double Get(int nAxis);
    }

    [Guid("CCACE4E1-B1E4-43D9-BBE0-A8A1C0BB83C9")]
    public class RobotClient : IRobotClient
    {
        NetworkStream mStm;

        public void Init()
        {
            // The robot controller's address; the settings GEOM_ROBOT_HOST and GEOM_ROBOT_PORT (environment)
            // point it elsewhere.
            TcpClient cl = new TcpClient(Environment.GetEnvironmentVariable("GEOM_ROBOT_HOST") ?? "192.168.1.222",
                int.TryParse(Environment.GetEnvironmentVariable("GEOM_ROBOT_PORT"), out int port) ? port : 10);
            mStm = cl.GetStream();

            // Start the listener
            Thread t = new Thread(Listener);
            t.Start();
        }

        void Listener()
        {
            List<byte> b = new List<byte>();
            ASCIIEncoding enc = new ASCIIEncoding();

            while (true)
            {
                // Byte 27 or the end of the stream (-1) stops the listener and a newline ends a record.
                int n = mStm.ReadByte();
                if (n == 27 || n == -1)
                    return;

                if (n == 10)
                {
                    // decode line
                    String s = enc.GetString(b.ToArray());
                    b.Clear();
                    // Skips an 8-character prefix, then each of 6 comma fields drops its first 3
                    // characters before parsing. A short or malformed line is skipped whole, and
                    // the last good values stay.
                    try
                    {
                        String[] toks = s.Substring(8).Split(new char[] { ',' });
                        double[] a = new double[6];
                        for (int i = 0; i < 6; i++)
                            a[i] = double.Parse(toks[i].Substring(3), CultureInfo.InvariantCulture);
                        A = a;
                    }
                    catch (Exception e) when (e is ArgumentException || e is IndexOutOfRangeException || e is FormatException || e is OverflowException)
                    {
                    }
                }
                else
                    b.Add((byte)n);
            }
        }

        double[] A = new double[6];

        public double Get(int nAxis)
        {
            return A[nAxis];
        }
    }
}
