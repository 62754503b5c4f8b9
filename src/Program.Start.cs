using System;
using System.Threading;
using Microsoft.Lync.Model;
using Microsoft.Office.Uc;
using Melnoro.MediaGateway.Interop;


namespace Melnoro.BToE.Connector
{
    partial class Program
    {
        /// <summary>
        /// Links up with the service first, so its Settings can arrive at once. Each round takes the client,
        /// follows it until a stop or a restart, then lets it go; while BToE is disabled, no client is taken.
        /// </summary>
        static void Main(string[] args)
        {
            IPC.OnMessage += IPC_OnMessage;
            if (IPC.SetModule(new IPCModule()) < 0)
                IPC.Log("BToE service not reached");

            while (!evStop.WaitOne(0))
            {
                // A restart asked for before this point is served by this round.
                evRestart.Reset();
                if (!btoeEnabled)
                {
                    WaitHandle.WaitAny(new WaitHandle[] { evStop, evRestart });
                    continue;
                }

                client = GetLyncClient();
                if (client == null)
                    break;

                DeviceManager deviceManager = ((ILyncClient)client.InnerObject).DeviceManager;
                client.StateChanged += Client_StateChanged;
                deviceManager.OnActiveAudioDeviceChanged += DeviceManager_OnActiveAudioDeviceChanged;
                CheckAudioDeviceActive();
                if (client.State == ClientState.SignedIn)
                    Client_SignedIn();

                WaitHandle.WaitAny(new WaitHandle[] { evStop, evRestart });

                client.StateChanged -= Client_StateChanged;
                deviceManager.OnActiveAudioDeviceChanged -= DeviceManager_OnActiveAudioDeviceChanged;
                client.ConversationManager.ConversationAdded -= ConversationManager_ConversationAdded;
                client.ConversationManager.ConversationRemoved -= ConversationManager_ConversationRemoved;
                ClearConversations();
                client = null;
            }
        }

        static void Restart()
        {
            evRestart.Set();
        }
    }
}
