using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rain;
using Rain.Conf;

namespace EvdeTix.Pot
{
    /// <summary>
    /// 笔迹服务：在本机端口（appSettings POT_PORT）上接收笔迹引擎发来的笔迹帧，交给幕布绘制。
    /// Each frame is one line of UTF-8 JSON: an object with "frames" is a TDP, one with
    /// "data_points" is a DrawData. One engine connection is served at a time.
    /// </summary>
    public class PotServer : IDisposable
    {
        /// <summary>
        /// 笔尖位置与大小（设备坐标）
        /// </summary>
        public class PotPoint
        {
            public double x;
            public double y;
            public double w;
            public double h;
        }

        /// <summary>
        /// 一个笔迹点；t: 0 笔，1 橡皮
        /// </summary>
        public class PenPoint
        {
            public PotPoint pt;
            public int t;
        }

        /// <summary>
        /// 多笔笔迹：每个数组是一笔
        /// </summary>
        public class TDP
        {
            public int dev_width;
            public int dev_height;
            public List<PenPoint[]> frames;
        }

        /// <summary>
        /// 一笔笔迹
        /// </summary>
        public class DrawData
        {
            public int dev_width;
            public int dev_height;
            public List<PenPoint> data_points;
        }

        private readonly DanmakuCurtain dc;
        private readonly TcpListener listener;
        private TcpClient engine;

        /// <summary>
        /// True while the listener runs; false when the port could not be opened or after Dispose.
        /// </summary>
        public bool ServerWorking { get; private set; }

        public PotServer(DanmakuCurtain curtain)
        {
            dc = curtain;
            listener = new TcpListener(IPAddress.Loopback, int.Parse(ConfigurationManager.AppSettings["POT_PORT"]));
            try
            {
                listener.Start();
                ServerWorking = true;
            }
            catch (SocketException ex)
            {
                Globals.ThisAddIn.log("PotServer: " + ex.Message, Config.LogLevel.ERROR);
                return;
            }
            new Thread(Serve) { IsBackground = true, Name = "PotServer" }.Start();
        }

        /// <summary>
        /// 重新初始化笔迹引擎：断开当前引擎连接，引擎重连后从新的连接发送
        /// </summary>
        public void InitPotEngine()
        {
            TcpClient current = engine;
            if (current != null)
                current.Close();
        }

        public void Dispose()
        {
            ServerWorking = false;
            listener.Stop();
            InitPotEngine();
        }

        private void Serve()
        {
            while (ServerWorking)
            {
                try
                {
                    engine = listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    // The listener was stopped (Dispose) or failed; either way it serves no more.
                    ServerWorking = false;
                    return;
                }
                try
                {
                    using (var reader = new StreamReader(engine.GetStream(), Encoding.UTF8))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            if (line.Trim().Length > 0)
                                Draw(line);
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
                {
                    // The connection was dropped (InitPotEngine, Dispose or the engine itself).
                }
                engine.Close();
                engine = null;
            }
        }

        /// <summary>
        /// 解析一帧并交给幕布绘制；坏帧记日志后跳过
        /// </summary>
        private void Draw(string line)
        {
            try
            {
                JObject frame = JObject.Parse(line);
                if (frame["frames"] != null)
                    dc.DrawStrokes(frame.ToObject<TDP>());
                else if (frame["data_points"] != null)
                    dc.DrawStrokes(frame.ToObject<DrawData>());
            }
            catch (Exception ex)
            {
                Globals.ThisAddIn.log("PotServer frame: " + ex.Message, Config.LogLevel.ERROR);
            }
        }
    }
}
