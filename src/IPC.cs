using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;


namespace Melnoro.MediaGateway.Interop
{
    /// <summary>
    /// The link to the BToE service through a native module. A message travels as an array of ANSI
    /// strings: the command, then one "key=value" string a value. Messages from the service come back
    /// through the callback the module is given, and are raised as OnMessage.
    /// </summary>
    public static class IPC
    {
        public interface IModule
        {
            int Call(IntPtr sa, int length, IntPtr callback, IntPtr userData);
        }

        public class Message
        {
            public string command = string.Empty;
            public Dictionary<string, string> values = new Dictionary<string, string>();
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void Callback(IntPtr sa, int length, IntPtr userData);

        // Kept here for as long as the module may call it.
        static readonly Callback callback = Receive;
        static readonly IntPtr callbackPointer = Marshal.GetFunctionPointerForDelegate(callback);
        static IModule module;

        public static event EventHandler<Message> OnMessage;

        /// <summary>
        /// Keeps the module and hands it the callback at once, so the service can send before anything
        /// is posted. A negative result means the module could not reach the service.
        /// </summary>
        public static int SetModule(IModule ipcModule)
        {
            module = ipcModule;
            return module.Call(IntPtr.Zero, 0, callbackPointer, IntPtr.Zero);
        }

        /// <summary>Returns the module's result; a negative one means the message was not sent.</summary>
        public static int PostMsg(Message msg)
        {
            if (module == null)
                return -1;

            List<string> fields = new List<string>();
            fields.Add(msg.command);
            foreach (KeyValuePair<string, string> kvp in msg.values)
            {
                fields.Add(kvp.Key + "=" + kvp.Value);
            }

            IntPtr sa = Marshal.AllocHGlobal(IntPtr.Size * fields.Count);
            for (int i = 0; i < fields.Count; i++)
            {
                Marshal.WriteIntPtr(sa, i * IntPtr.Size, Marshal.StringToHGlobalAnsi(fields[i]));
            }

            try
            {
                return module.Call(sa, fields.Count, callbackPointer, IntPtr.Zero);
            }
            finally
            {
                for (int i = 0; i < fields.Count; i++)
                {
                    Marshal.FreeHGlobal(Marshal.ReadIntPtr(sa, i * IntPtr.Size));
                }
                Marshal.FreeHGlobal(sa);
            }
        }

        static void Receive(IntPtr sa, int length, IntPtr userData)
        {
            // An exception must not reach the native caller.
            try
            {
                Message msg = new Message();
                for (int i = 0; i < length; i++)
                {
                    string field = Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(sa, i * IntPtr.Size));
                    if (i == 0)
                    {
                        msg.command = field;
                        continue;
                    }

                    string[] kv = field.Split('=', 2);
                    msg.values[kv[0]] = kv.Length > 1 ? kv[1] : string.Empty;
                }

                OnMessage?.Invoke(null, msg);
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
        }

        /// <summary>
        /// One timestamped line on standard error. A text given without args is written as it is, since
        /// exception texts may hold braces.
        /// </summary>
        public static void Log(string format, params object[] args)
        {
            string text = args.Length == 0 ? format : string.Format(format, args);
            Console.Error.WriteLine("{0:HH:mm:ss.fff} {1}", DateTime.Now, text);
        }

        public static void LogException(Exception ex)
        {
            Log(ex.ToString());
        }

        public static void LogException(Exception ex, string text)
        {
            Log(text + ": " + ex.ToString());
        }
    }
}
