// Stand-in for the Lesnikowski.FTP.Client library, which no package registry serves: a small FTP
// client over TCP with only the members that UpdateForm uses, uploading in passive binary mode.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Lesnikowski.FTP.Client
{
    public enum FtpMode
    {
        Passive
    }

    public class FtpResponse
    {
        public FtpResponse(int code, String message)
        {
            Code = code;
            Message = message;
        }
        public int Code { get; private set; }
        public String Message { get; private set; }
    }

    public class ProgressEventArgs : EventArgs
    {
        public ProgressEventArgs(long totalBytesTransferred)
        {
            TotalBytesTransferred = totalBytesTransferred;
        }
        public long TotalBytesTransferred { get; private set; }
    }

    public class Ftp : IDisposable
    {
        private const int PORT = 21;
        private const int BLOCK_SIZE = 4096;
        private TcpClient control;
        private StreamWriter writer;

        public StreamReader Reader { get; private set; }
        public FtpMode Mode { get; set; }
        public event EventHandler<ProgressEventArgs> Progress;

        public void Connect(String host)
        {
            control = new TcpClient(host, PORT);
            Reader = new StreamReader(control.GetStream(), Encoding.ASCII);
            writer = new StreamWriter(control.GetStream(), Encoding.ASCII);
            writer.NewLine = "\r\n";
            writer.AutoFlush = true;
        }

        public FtpResponse SendCommand(String command)
        {
            writer.WriteLine(command);
            return ReadResponse();
        }

        /// <summary>
        /// A reply of several lines starts with "123-" and ends with a line starting "123 ".
        /// </summary>
        private FtpResponse ReadResponse()
        {
            String line = ReadLine();
            StringBuilder message = new StringBuilder(line);
            if (line.Length > 3 && line[3] == '-')
            {
                String last = line.Substring(0, 3) + " ";
                while (!line.StartsWith(last))
                {
                    line = ReadLine();
                    message.Append('\n').Append(line);
                }
            }
            return new FtpResponse(int.Parse(line.Substring(0, 3)), message.ToString());
        }

        private String ReadLine()
        {
            String line = Reader.ReadLine();
            if (line == null) throw new IOException("The server closed the connection.");
            return line;
        }

        private static FtpResponse Check(FtpResponse response)
        {
            if (response.Code >= 400) throw new IOException(response.Message);
            return response;
        }

        public void Upload(String remoteName, byte[] data)
        {
            Check(SendCommand("TYPE I"));
            // 227 Entering Passive Mode (h1,h2,h3,h4,p1,p2)
            String reply = Check(SendCommand("PASV")).Message;
            int start = reply.IndexOf('(') + 1;
            String[] fields = reply.Substring(start, reply.IndexOf(')') - start).Split(',');
            String host = String.Join(".", fields, 0, 4);
            int port = int.Parse(fields[4]) * 256 + int.Parse(fields[5]);

            using (TcpClient dataConnection = new TcpClient(host, port))
            {
                Check(SendCommand("STOR " + remoteName));
                NetworkStream stream = dataConnection.GetStream();
                int sent = 0;
                while (sent < data.Length)
                {
                    int count = Math.Min(BLOCK_SIZE, data.Length - sent);
                    stream.Write(data, sent, count);
                    sent += count;
                    if (Progress != null) Progress(this, new ProgressEventArgs(sent));
                }
            }
            Check(ReadResponse());
        }

        public void Close()
        {
            try
            {
                SendCommand("QUIT");
            }
            finally
            {
                Dispose();
            }
        }

        public void Dispose()
        {
            if (control != null) control.Close();
            control = null;
        }
    }
}
