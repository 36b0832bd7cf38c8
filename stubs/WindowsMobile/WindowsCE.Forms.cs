// Stand-in for Microsoft.WindowsCE.Forms (MessageWindow, Message) of the device's .NET Compact Framework.
// A MessageWindow is a UDP socket on 127.0.0.1; its Hwnd is the socket's port. PostMessage sends
// msg, wParam and lParam to the port in m.HWnd, so messages pass between processes as on the device.
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Microsoft.WindowsCE.Forms
{
    public struct Message
    {
        public IntPtr HWnd { get; set; }
        public int Msg { get; set; }
        public IntPtr WParam { get; set; }
        public IntPtr LParam { get; set; }

        public static Message Create(IntPtr hWnd, int msg, IntPtr wparam, IntPtr lparam)
        {
            Message m = new Message();
            m.HWnd = hWnd;
            m.Msg = msg;
            m.WParam = wparam;
            m.LParam = lparam;
            return m;
        }
    }

    public class MessageWindow : IDisposable
    {
        private readonly UdpClient socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        private readonly SynchronizationContext context = SynchronizationContext.Current;

        public MessageWindow()
        {
            Thread receiver = new Thread(Receive);
            receiver.IsBackground = true;
            receiver.Start();
        }

        public IntPtr Hwnd
        {
            get { return new IntPtr(((IPEndPoint)socket.Client.LocalEndPoint).Port); }
        }

        public static void PostMessage(ref Message m)
        {
            SyncRegistry(false);
            MemoryStream data = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(data);
            writer.Write(m.Msg);
            writer.Write(m.WParam.ToInt64());
            writer.Write(m.LParam.ToInt64());
            using (UdpClient sender = new UdpClient())
            {
                sender.Send(data.ToArray(), (int)data.Length, new IPEndPoint(IPAddress.Loopback, m.HWnd.ToInt32()));
            }
        }

        protected virtual void WndProc(ref Message m)
        {
        }

        public void Dispose()
        {
            socket.Close();
        }

        /// <summary>
        /// The device has one registry for all its programs; Mono keeps each key's values cached in
        /// the process and writes changes back seconds later. When a message goes out or comes in,
        /// this process's changes are written back; when one comes in, its cache is dropped too.
        /// So both sides of a message see the same registry.
        /// </summary>
        private static void SyncRegistry(bool dropCache)
        {
            Type handlers = typeof(Microsoft.Win32.Registry).Assembly.GetType("Microsoft.Win32.KeyHandler");
            if (handlers == null)
            {
                return; // not Mono: the registry is shared already
            }
            const BindingFlags any = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            lock (handlers)
            {
                Hashtable byDir = (Hashtable)handlers.GetField("dir_to_handler", any).GetValue(null);
                foreach (object handler in byDir.Values)
                {
                    if ((bool)handlers.GetField("dirty", any).GetValue(handler))
                    {
                        handlers.GetMethod("Flush", any).Invoke(handler, null);
                    }
                }
                if (dropCache)
                {
                    byDir.Clear();
                    ((Hashtable)handlers.GetField("key_to_handler", any).GetValue(null)).Clear();
                }
            }
        }

        private void Receive()
        {
            while (true)
            {
                byte[] data;
                try
                {
                    IPEndPoint from = null;
                    data = socket.Receive(ref from);
                }
                catch (Exception)
                {
                    return; // closed
                }
                SyncRegistry(true);
                BinaryReader reader = new BinaryReader(new MemoryStream(data));
                Message m = Message.Create(Hwnd, reader.ReadInt32(), new IntPtr(reader.ReadInt64()), new IntPtr(reader.ReadInt64()));
                if (context != null)
                {
                    context.Post(state => { Message posted = (Message)state; WndProc(ref posted); }, m);
                }
                else
                {
                    WndProc(ref m);
                }
            }
        }
    }
}
