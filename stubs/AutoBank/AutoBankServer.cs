// Stand-in for the maker's Auto Bank payment service behind SERVER_WEB/api/ingame_bank.php, which
// can't be had here. It serves action=info and action=qr over HTTP on 127.0.0.1, in the plain and
// in the proxy (absolute URL) request form. Being a billing stand-in it answers unpaid: a balance
// starts at 0 and only Credit, called in-process by a test, changes it.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;

namespace AutoBank
{
    public class AutoBankServer
    {
        /// <summary>
        /// Width and height of a QR image, in pixels: 29 modules of 4 px.
        /// </summary>
        public const int QrSize = 116;
        public const string BankName = "Stand-in Bank";
        public const string AccountNo = "9704000001";
        public const string AccountName = "AUTO BANK STAND-IN";

        private class Account
        {
            public long vnd;
            public long total;
            public string lastTxId = "";
            public long lastAmount;
        }

        private readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>();
        private TcpListener listener;

        /// <summary>
        /// The query of each request served, in order.
        /// </summary>
        public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>
        /// Listens on 127.0.0.1 at the port, or at a free one for 0.
        /// </summary>
        public void Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public void Stop() { listener.Stop(); }

        /// <summary>
        /// Records a transfer to the account with this transfer code.
        /// </summary>
        public void Credit(string transferCode, long amount, string txId)
        {
            lock (accounts)
            {
                Account account = AccountOf(transferCode);
                account.vnd += amount;
                account.total += amount;
                account.lastTxId = txId;
                account.lastAmount = amount;
            }
        }

        /// <summary>
        /// "NAP" and the ASCII letters and digits of the username and character name, upper case.
        /// </summary>
        public static string TransferCode(string username, string charName)
        {
            return "NAP" + new string((username + charName).ToUpperInvariant().Where(c => c < 128 && char.IsLetterOrDigit(c)).ToArray());
        }

        private Account AccountOf(string code)
        {
            if (!accounts.TryGetValue(code, out Account account)) accounts[code] = account = new Account();
            return account;
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    string[] requestLine = (reader.ReadLine() ?? "").Split(' ');
                    while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                    if (requestLine.Length < 2)
                        return;

                    // The target is "/path?query" or, through a proxy, "http://host/path?query".
                    var uri = new Uri(new Uri("http://localhost"), requestLine[1]);
                    var query = HttpUtility.ParseQueryString(uri.Query);
                    Requests.Enqueue(uri.Query.TrimStart('?'));

                    string status = "200 OK";
                    string type = "text/plain; charset=utf-8";
                    byte[] body;
                    if (uri.AbsolutePath != "/api/ingame_bank.php")
                    {
                        status = "404 Not Found";
                        body = Encoding.UTF8.GetBytes("ok=0\n");
                    }
                    else if (query["action"] == "info")
                    {
                        body = Encoding.UTF8.GetBytes(Info(query["username"] ?? "", query["char_name"] ?? ""));
                    }
                    else if (query["action"] == "qr")
                    {
                        type = "image/png";
                        body = QrPng(query["amount"] + "|" + query["code"]);
                    }
                    else
                    {
                        status = "400 Bad Request";
                        body = Encoding.UTF8.GetBytes("ok=0\n");
                    }

                    string head = $"HTTP/1.1 {status}\r\nContent-Type: {type}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n";
                    stream.Write(Encoding.ASCII.GetBytes(head));
                    stream.Write(body);
                }
                catch (IOException) { }
            }
        }

        private string Info(string username, string charName)
        {
            string code = TransferCode(username, charName);
            lock (accounts)
            {
                Account account = AccountOf(code);
                return "ok=1\n" +
                       $"transfer_code={code}\n" +
                       $"bank_name={BankName}\n" +
                       $"account_no={AccountNo}\n" +
                       $"account_name={AccountName}\n" +
                       $"vnd={account.vnd}\n" +
                       $"tongnap={account.total}\n" +
                       $"last_tx_id={account.lastTxId}\n" +
                       $"last_amount={account.lastAmount}\n";
            }
        }

        /// <summary>
        /// A grey-scale PNG of 29 x 29 black or white modules drawn from the SHA-256 of the payload.
        /// It stands in for the bank's QR image and is not a scannable QR code.
        /// </summary>
        private static byte[] QrPng(string payload)
        {
            const int modules = QrSize / 4;
            var bits = new List<bool>();
            for (int block = 0; bits.Count < modules * modules; block++)
            {
                byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(payload + "#" + block));
                foreach (byte b in hash)
                    for (int i = 0; i < 8; i++) bits.Add((b >> i & 1) == 1);
            }

            var raw = new MemoryStream();
            for (int y = 0; y < QrSize; y++)
            {
                raw.WriteByte(0); // no filter
                for (int x = 0; x < QrSize; x++)
                    raw.WriteByte(bits[y / 4 * modules + x / 4] ? (byte)0 : (byte)255);
            }

            var compressed = new MemoryStream();
            using (var zlib = new ZLibStream(compressed, CompressionLevel.NoCompression, true))
                raw.WriteTo(zlib);

            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 });
            var header = new byte[13];
            BinaryPrimitives.WriteInt32BigEndian(header, QrSize);
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), QrSize);
            header[8] = 8; // bit depth; colour type 0 (grey), default compression, filter, no interlace
            WriteChunk(png, "IHDR", header);
            WriteChunk(png, "IDAT", compressed.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void WriteChunk(Stream png, string type, byte[] data)
        {
            byte[] typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            var number = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
            png.Write(number);
            png.Write(typed);
            BinaryPrimitives.WriteUInt32BigEndian(number, Crc32(typed));
            png.Write(number);
        }

        private static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            return ~crc;
        }
    }
}
