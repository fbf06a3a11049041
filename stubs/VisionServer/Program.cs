// Stand-in for the vision server (the camera and blob finder are not rebuilt): it listens on port 29913
// and answers each command 0 with the blobs of the text file named on its command line, read anew
// for each request, one blob a line: color cx cy area x1 y1 x2 y2.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace VisionServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            TcpListener listener = TcpListener.Create(29913);
            listener.Start();
            Console.WriteLine("Vision server listening on port 29913");
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => Serve(client, args[0]));
            }
        }

        /// <summary>
        /// Answers with the count, then the eight four-byte fields of each blob, in BitConverter's
        /// byte order; other commands get no answer.
        /// </summary>
        private static void Serve(TcpClient client, string path)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                byte[] command = new byte[4];
                while (stream.ReadAtLeast(command, 4, false) == 4)
                {
                    if (BitConverter.ToUInt32(command, 0) != 0)
                    {
                        continue;
                    }
                    List<string> lines = new List<string>(File.ReadAllLines(path));
                    lines.RemoveAll(String.IsNullOrWhiteSpace);
                    List<byte> reply = new List<byte>(BitConverter.GetBytes((uint)lines.Count));
                    foreach (string line in lines)
                    {
                        string[] fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 0; i < 8; i++)
                        {
                            // cx and cy are floats; the other six fields are unsigned integers.
                            reply.AddRange(i == 1 || i == 2
                                ? BitConverter.GetBytes(Single.Parse(fields[i], CultureInfo.InvariantCulture))
                                : BitConverter.GetBytes(UInt32.Parse(fields[i], CultureInfo.InvariantCulture)));
                        }
                    }
                    stream.Write(reply.ToArray(), 0, reply.Count);
                }
            }
        }
    }
}
