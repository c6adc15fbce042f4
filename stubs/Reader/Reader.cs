// 替身：代替网络 RFID 读卡器设备。经 TCP 连接 NETRFID，按 UserControlClient 发出的命令应答。
// 用法：Reader.exe 主机 端口 地址 [卡号:欠压 ...]，欠压为 1 或 0，例如 Reader.exe 127.0.0.1 4001 1 12345678:0 87654321:1
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace RfidReader
{
    public class Reader
    {
        public byte m_addr;                 //读卡器地址
        public byte m_sj;                   //衰减值
        public int m_nCommands;             //收到的命令数
        public List<KeyValuePair<uint, bool>> m_cards = new List<KeyValuePair<uint, bool>>(); //视野内的卡：卡号，欠压

        public static void Main(string[] args)
        {
            Reader reader = new Reader();
            reader.m_addr = byte.Parse(args[2]);
            for (int i = 3; i < args.Length; i++)
            {
                string[] card = args[i].Split(':');
                reader.m_cards.Add(new KeyValuePair<uint, bool>(uint.Parse(card[0]), card[1] == "1"));
            }
            reader.Run(args[0], int.Parse(args[1]));
        }

        //连接并应答命令，直到连接关闭
        public void Run(string host, int port)
        {
            using (TcpClient tcpClient = new TcpClient(host, port))
            {
                NetworkStream networkStream = tcpClient.GetStream();
                byte[] buf = new byte[256];
                int n;
                while ((n = networkStream.Read(buf, 0, buf.Length)) > 0)
                {
                    m_nCommands++;
                    Console.WriteLine("收到：" + BitConverter.ToString(buf, 0, n));
                    byte[] answer = Answer(buf, n);
                    if (answer != null)
                    {
                        networkStream.Write(answer, 0, answer.Length);
                    }
                }
            }
        }

        private byte[] Answer(byte[] cmd, int n)
        {
            if (n >= 5 && cmd[0] == 0xFF && cmd[1] == 0xFF && cmd[2] == 0x08)
            {
                return new byte[] { 0xFF, 0xFF, m_addr, 0xEE, 0xEE };   //读地址
            }
            if (n < 4 || cmd[0] != m_addr)
            {
                return null;
            }
            switch (cmd[2])
            {
                case 0xC8:  //设置地址
                    m_addr = cmd[3];
                    return new byte[] { 0xFF, 0xFF, m_addr, 0xEE, 0xEE };
                case 0xCC:  //设置衰减
                    m_sj = cmd[3];
                    return new byte[] { 0xFF, 0xFF, m_addr, m_sj, 0xEE, 0xEE };
                case 0x4C:  //读衰减
                    return new byte[] { 0xFF, 0xFF, m_addr, m_sj, 0xEE, 0xEE };
                case 0x56:  //读卡
                    return CardFrame();
            }
            return null;
        }

        //FF FF 地址 卡数，每张卡 5 字节，EE EE；编码与 UserControlClient 的解码相逆（其 authtable 全为 0）
        private byte[] CardFrame()
        {
            int count = m_cards.Count;
            byte[] frame = new byte[6 + 5 * count];
            frame[0] = 0xFF;
            frame[1] = 0xFF;
            frame[2] = m_addr;
            frame[3] = (byte)count;
            for (int i = 0; i < count; i++)
            {
                uint tagID = m_cards[i].Key;
                int j = 4 + 5 * i;
                frame[j + 1] = (byte)((tagID >> 24) ^ 104);
                frame[j + 2] = (byte)(((tagID >> 16) & 0xFF) ^ 81);
                frame[j + 3] = (byte)(((tagID >> 8) & 0xFF) ^ 70);
                frame[j + 4] = (byte)((tagID & 0xFF) ^ 89);
                frame[j] = (byte)((m_cards[i].Value ? 0x80 : 0x00) ^ (frame[j + 4] & 0x7F));
            }
            frame[frame.Length - 2] = 0xEE;
            frame[frame.Length - 1] = 0xEE;
            return frame;
        }
    }
}
