/*
 * Bridges a running Lync client and an external service that exchanges IPC messages through a
 * native library. GetLyncClient polls until a usable client exists. On sign-in the user is
 * registered and every audio conversation is tracked in ActiveConversations, keyed by a
 * conversation id. Audio modality state changes pass through CheckCall and become BTOE.Event
 * messages such as OnConnecting, OnNotified, OnConnected, OnHold, OnTransferring and
 * OnDisconnected. Commands from the service arrive in IPC_OnMessage and act on the stored
 * conversations. Static fields carry state between the two directions: a pending call id and phone
 * flag handed from a Call command to the next stored conversation, and a counter and saved device
 * used to switch the client's active audio device to the configured one and back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Extensibility;
using Microsoft.Lync.Model.Conversation;
using Microsoft.Lync.Model.Conversation.AudioVideo;
using Microsoft.Office.Uc;
using Melnoro.MediaGateway.Interop;


namespace Melnoro.BToE.Connector
{
    partial class Program
    {
        /// <summary>
        /// Adapts the native IPCCall export to the IModule interface; Call passes all four
        /// arguments straight through and returns the native result unchanged.
        /// </summary>
        class IPCModule
            : Melnoro.MediaGateway.Interop.IPC.IModule
        {
            /// <summary>
            /// The declared calling convention and parameter types must match the native export
            /// exactly, because a mismatched StdCall signature corrupts the stack at call time.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("Melnoro.BToE.Connector.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
            private static extern int IPCCall(IntPtr sa, int length, IntPtr callback, IntPtr userData);

            public int Call(IntPtr sa, int length, IntPtr callback, IntPtr userData)
            {
                return IPCCall(sa, length, callback, userData);
            }
        }


        /// <summary>
        /// Mutable per-conversation record stored in ActiveConversations. Event handlers, IPC
        /// command handlers and CheckCall read and update it in place.
        /// </summary>
        class ConversationContainer
        {
            /// <summary>
            /// ReferTo and ReferredBy are filled from a participant's CustomProperty in
            /// StoreConversation or Conversation_ParticipantAdded. CheckCall clears them when the
            /// call disconnects, and ReferredBy feeds GetReplaces and the referredBy field of
            /// events.
            /// </summary>
            public string ReferTo = string.Empty;
            public string ReferredBy = string.Empty;
            /// <summary>
            /// Holds a remote uri between steps. With ctpLCOutgoing "0" it keeps the callee from
            /// the Connecting state until Connected posts the deferred OnConnecting. It is also set
            /// when a participant replacement is detected and on disconnect.
            /// </summary>
            public string inviter = string.Empty;
            /// <summary>
            /// Display name of the last non-self participant seen in StoreConversation, or of a
            /// participant who replaced the previous contact; it is sent as displayName when not
            /// empty.
            /// </summary>
            public string displayName = string.Empty;
            /// <summary>
            /// True when the conversation arrived in Notified or Disconnected state or later became
            /// Notified; set false on Connecting. In the Connected case it decides whether a
            /// deferred OnConnecting may be needed.
            /// </summary>
            public bool incomingCall;
            /// <summary>
            /// Set by the first OnDisconnected posted for this container, so that
            /// SelectAudioDevicePrev runs at most once per container for phone calls.
            /// </summary>
            public bool disconnectedSent;
            /// <summary>
            /// Records that OnConnecting was already posted for the current outgoing attempt, so
            /// that the Connected state does not post a second one.
            /// </summary>
            public bool OnConnectingSent;
            /// <summary>
            /// Lets CheckCall act on the Connecting state only once per attempt, because Connecting
            /// can reach CheckCall both from ConversationManager_ConversationAdded and from
            /// Modality_StateChanged. It is reset on Notified, Connected and Disconnected.
            /// </summary>
            public bool ConnectingStateProcessed;
            /// <summary>
            /// The key this container had before GetConversationId moved it under a new id.
            /// Conversation_ParticipantAdded sends it as replaces in OnContactChanged and then
            /// empties it.
            /// </summary>
            public string oldConversationId = string.Empty;

            public Conversation Conversation { get; set; }
            public DateTime ConversationCreated { get; set; }
            /// <summary>
            /// Copied from active_call_id when stored. OnConnecting sends it, OnConnected sends and
            /// clears it, and OnDisconnected clears it. Modality_StateChanged sets it to "unhold"
            /// for a local retrieve.
            /// </summary>
            public string CallID { get; set; }
            /// <summary>
            /// True while a hold or retrieve was requested by the service. Modality_StateChanged
            /// then skips CheckCall, so the resulting state change is not echoed back as OnHold or
            /// OnConnected.
            /// </summary>
            public bool HoldFromRemote { get; set; }
            /// <summary>
            /// Marks a call placed or taken over from the phone. Such calls report events even when
            /// the audio device is inactive, and their OnDisconnected restores the previous audio
            /// device.
            /// </summary>
            public bool callFromPhone { get; set; }
            /// <summary>
            /// Participant from the last ParticipantRemoved event. The next ParticipantAdded
            /// compares against it to detect that the remote contact was replaced; CheckCall clears
            /// it.
            /// </summary>
            public Participant removedContact { get; set; }
        }

        /// <summary>
        /// Numeric values are sent as the "status" field of the LC message (Offline 0, Initial 1,
        /// SignedOut 2, SignedIn 3), so reordering the members changes what the service receives.
        /// </summary>
        enum LCStatus
        {
            Offline = 0,
            Initial,
            SignedOut,
            SignedIn
        };

        /// <summary>
        /// Updated from the Settings operation; a change in its value triggers Restart.
        /// </summary>
        static bool btoeEnabled = false;

        /// <summary>
        /// Case-insensitive substring matched against audio device ids. While it is empty, every
        /// audio device method returns at once and the device-change handler does nothing.
        /// </summary>
        static string audioDeviceId = string.Empty;
        /// <summary>
        /// Outgoing-call reporting mode for calls not from the phone. "2" suppresses OnConnecting
        /// and OnConnected. "0" defers OnConnecting to the Connected state unless the call was
        /// referred. Any other value reports the call at Connecting.
        /// </summary>
        static string ctpLCOutgoing = string.Empty;
        /// <summary>
        /// IsAudioDeviceActive requires both this flag and audioDeviceActive to be true.
        /// </summary>
        static bool audioDeviceAttached = true;
        static bool audioDeviceActive = false;
        /// <summary>
        /// Counts switches made by SelectAudioDevice that are still outstanding.
        /// SelectAudioDevicePrev restores audioDevicePrev only when it returns to zero. Both fields
        /// are read and written only under audioDeviceSync.
        /// </summary>
        static Int32 audioDeviceCounter = 0;
        static object audioDeviceSync = new object();
        static AudioDevice audioDevicePrev = null;

        static LyncClient client = null;
        /// <summary>
        /// Set by the Close operation. GetLyncClient waits on it between polls, so setting it also
        /// ends that polling loop.
        /// </summary>
        static System.Threading.ManualResetEvent evStop = new System.Threading.ManualResetEvent(false);
        static System.Threading.AutoResetEvent evRestart = new System.Threading.AutoResetEvent(false);

        /// <summary>
        /// Seeded from the current tick count and used only to draw random bytes for generated
        /// conversation ids.
        /// </summary>
        static Random rnd = new Random((int)DateTime.Now.Ticks);

        /// <summary>
        /// Keyed by conversation id. Lync event handlers and IPC command handlers both read and
        /// change it with no lock around it.
        /// </summary>
        static Dictionary<string, ConversationContainer> ActiveConversations = new Dictionary<string, ConversationContainer>();
        /// <summary>
        /// Set by a Call command just before the conversation starts. The next StoreConversation
        /// copies both values into the new container and resets them, so only one conversation
        /// inherits them.
        /// </summary>
        static string active_call_id = string.Empty;
        static bool active_callFromPhone = false;
        /// <summary>
        /// Set when Answer names an unknown conversation. The next conversation added in Notified
        /// state is accepted if this id is empty or matches, and both fields are reset on that
        /// Notified conversation either way.
        /// </summary>
        static string active_answerOnPhone_ConversationId = string.Empty;
        static bool active_answerOnPhone = false;
        static string user_uri;

        /// <summary>
        /// Reacts only when the configured device gains or loses the active role. It reports the
        /// change to the service, then either drops every call (lost) or re-announces every call
        /// (gained). A gain caused by SelectAudioDevice for a phone call leaves the counter above
        /// zero, so no restore runs.
        /// </summary>
        static void DeviceManager_OnActiveAudioDeviceChanged(DeviceManager _eventSource, ActiveAudioDeviceChangedEventData _eventData)
        {
            if (string.IsNullOrEmpty(audioDeviceId))
                return;

            // Substring match, ignoring case: with audioDeviceId "usb\\vid" a device id containing
            // "USB\\VID" counts as the configured device.
            bool isActive = _eventData.NewActiveAudioDevice.Id.IndexOf(audioDeviceId, StringComparison.InvariantCultureIgnoreCase) >= 0;
            // Repeated notifications with no change of this flag are ignored, so the service sees
            // only transitions.
            if (audioDeviceActive == isActive)
                return;

            audioDeviceActive = isActive;

            IPC.Log("### AudioDeviceActive: {0}", audioDeviceActive);

            PostAudioDeviceEvent(isActive);

            bool restoreCalls = false;
            if (!audioDeviceActive)
            {
                // Losing the device always drops calls and forgets any saved previous device, so a
                // later SelectAudioDevicePrev cannot switch back to it.
                restoreCalls = true;
                lock (audioDeviceSync)
                {
                    audioDeviceCounter = 0;
                    audioDevicePrev = null;
                }
            }
            else
            {
                lock(audioDeviceSync)
                {
                    // A counter of zero means the user or the system chose the device rather than
                    // SelectAudioDevice, so all calls are re-announced. Above zero, the switch
                    // belongs to a phone call and nothing is restored.
                    if (audioDeviceCounter == 0)
                        restoreCalls = true;
                }
            }

            if (restoreCalls)
            {
                if (audioDeviceActive)
                    RestoreAllCalls();
                else
                    DropAllCalls();
            }
        }

        /// <summary>
        /// Undoes one SelectAudioDevice switch. The counter drops by one and the saved device is
        /// reactivated only when it reaches zero. Example: two phone calls give a counter of 2; the
        /// first disconnect lowers it to 1 and returns, and the second lowers it to 0 and restores
        /// the saved device.
        /// </summary>
        static void SelectAudioDevicePrev()
        {
            if (string.IsNullOrEmpty(audioDeviceId))
                return;

            AudioDevice audioDevice = null;
            lock (audioDeviceSync)
            {
                if (audioDeviceCounter == 0)
                    return;

                // With no saved device the counter is left as is, so an unbalanced call does not
                // make it wrap below zero.
                if (audioDevicePrev == null)
                    return;

                audioDeviceCounter--;
                
                if (audioDeviceCounter != 0)
                    return;

                // The device is copied out under the lock, and the slow COM assignment below runs
                // outside it.
                audioDevice = audioDevicePrev;
                audioDevicePrev = null;
            }

            try
            {
                // The inner COM object's DeviceManager is used because its ActiveAudioDevice can
                // be assigned.
                DeviceManager deviceManager = ((ILyncClient)client.InnerObject).DeviceManager;
                IPC.Log("Select previous audio device: {0}", audioDevice.Name);
                deviceManager.ActiveAudioDevice = audioDevice;
            }
            catch (Exception ex)
            {
                IPC.LogException(ex);
            }
        }

        /// <summary>
        /// Lists every audio device to the log and makes the first one whose id contains
        /// audioDeviceId active. Before switching it saves the current device and raises the
        /// counter. If the device is already active, the counter rises only when it is already
        /// above zero, so a device the user chose is never switched away on disconnect.
        /// </summary>
        static void SelectAudioDevice()
        {
            if (string.IsNullOrEmpty(audioDeviceId))
                return;

            try
            {
                DeviceManager deviceManager = ((ILyncClient)client.InnerObject).DeviceManager;

                IPC.Log("Current audio device: [{0}]", client.DeviceManager.ActiveAudioDevice.Name);
                IPC.Log("Lync Client Audio Devices List:");

                bool found = false;
                foreach (AudioDevice device in deviceManager.AudioDevices.OfType<AudioDevice>())
                {
                    IPC.Log(
                        string.Format(
                        "    AudioDevice: [{0}], Active[{1}], ID[{2}], IsCertified[{3}], Priority[{4}], Type[{5}]",
                        device.Name,
                        device.IsActive,
                        device.Id,
                        device.IsCertified,
                        device.Priority,
                        device.Type
                        ));

                    if (device.Id.IndexOf(audioDeviceId, StringComparison.InvariantCultureIgnoreCase) >= 0)
                    {

                        if (!device.IsActive)
                        {
                            IPC.Log("        Setting active device: {0}", device.Name);
                            lock (audioDeviceSync)
                            {
                                // The previous device is saved before the switch. Its reference is
                                // what SelectAudioDevicePrev assigns back.
                                audioDevicePrev = deviceManager.ActiveAudioDevice;
                                // The counter is raised before the device is assigned, so
                                // OnActiveAudioDeviceChanged sees a non-zero count for this switch
                                // and skips RestoreAllCalls.
                                audioDeviceCounter++;
                            }
                            deviceManager.ActiveAudioDevice = device;
                        }
                        else
                        {
                            IPC.Log("        Device is active: {0}", device.Name);
                            lock (audioDeviceSync)
                            {
                                // Joining an existing switch adds one more reference. Example:
                                // counter 1 from an earlier phone call becomes 2, so both calls
                                // must disconnect before the old device returns.
                                if (audioDeviceCounter > 0)
                                    audioDeviceCounter++;
                            }
                        }
                        found = true;
                        break;
                    }
                }

                if(!found)
                    IPC.Log("BTOE Audio device not found");
            }
            catch(Exception ex)
            {
                IPC.LogException(ex);
            }
        }

        /// <summary>
        /// Refreshes audioDeviceActive from the device list without posting anything. If no device
        /// matches or the COM call throws, the flag becomes false.
        /// </summary>
        static void CheckAudioDeviceActive()
        {
            if (string.IsNullOrEmpty(audioDeviceId))
                return;

            bool isActive = false;
            try
            {
                foreach (AudioDevice device in ((ILyncClient)client.InnerObject).DeviceManager.AudioDevices.OfType<AudioDevice>())
                {
                    if (device.Id.IndexOf(audioDeviceId, StringComparison.InvariantCultureIgnoreCase) >= 0)
                    {
                        isActive = device.IsActive;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                IPC.LogException(ex);
            }

            audioDeviceActive = isActive;
        }

        static bool IsAudioDeviceActive()
        {
            return audioDeviceActive && audioDeviceAttached;
        }

        /// <summary>
        /// Polls for a client every two seconds until one is usable or evStop is set, and returns
        /// null on stop. Each failed poll with no client reports LCStatus.Offline, while a
        /// LyncClientException is only logged. The first usable client reports Initial.
        /// </summary>
        static LyncClient GetLyncClient()
        {
            do
            {
                try
                {
                    LyncClient client = LyncClient.GetClient(false);
                    // A client that is shutting down, invalid or uninitialized cannot take
                    // subscriptions, so it is treated the same as no client.
                    if (client == null || client.State == ClientState.ShuttingDown || client.State == ClientState.Invalid || client.State == ClientState.Uninitialized)
                    {
                        BTOELyncStatus(LCStatus.Offline);
                    }
                    else
                    {
                        BTOELyncStatus(LCStatus.Initial);
                        return client;
                    }
                }
                catch (ClientNotFoundException)
                {
                    BTOELyncStatus(LCStatus.Offline);
                }
                catch (LyncClientException notStarted)
                {
                    IPC.Log(notStarted.ToString());
                }
                catch (Exception ex)
                {
                    IPC.Log(ex.ToString());
                }
            } while (!evStop.WaitOne(2000));

            return null;
        }

        /// <summary>
        /// Detaches every handler and empties the map. It iterates over a ToList snapshot because
        /// removing entries while enumerating a Dictionary directly would throw.
        /// </summary>
        static void ClearConversations()
        {
            foreach (KeyValuePair<string, ConversationContainer> kvp in ActiveConversations.ToList())
            {
                string conversationId = kvp.Key;
                ConversationContainer container = kvp.Value;

                AVModality modality = kvp.Value.Conversation.Modalities[ModalityTypes.AudioVideo] as AVModality;
                modality.ModalityStateChanged -= Modality_StateChanged;
                modality.StreamStateChanged -= Modality_StreamStateChanged;
                container.Conversation.PropertyChanged -= Conversation_PropertyChanged;
                container.Conversation.StateChanged -= Conversation_StateChanged;
                container.Conversation.ParticipantAdded -= Conversation_ParticipantAdded;
                container.Conversation.ParticipantRemoved -= Conversation_ParticipantRemoved;

                TimeSpan span = DateTime.Now.Subtract(container.ConversationCreated);
                IPC.Log("Conversation {0} lasted {1} seconds", conversationId, span);

                ActiveConversations.Remove(conversationId);
            }
            ActiveConversations.Clear();
        }

        /// <summary>
        /// Hooks manager-level events first, then adopts conversations that already exist. Those
        /// are stored as not incoming and given their per-conversation handlers; conversations with
        /// no id yet are skipped.
        /// </summary>
        static void SubscribeToConversations()
        {
            client.ConversationManager.ConversationAdded += new EventHandler<ConversationManagerEventArgs>(ConversationManager_ConversationAdded);
            client.ConversationManager.ConversationRemoved += new EventHandler<ConversationManagerEventArgs>(ConversationManager_ConversationRemoved);

            IPC.Log("Conversations count = {0}", client.ConversationManager.Conversations.Count);
            foreach (Conversation conversation in client.ConversationManager.Conversations)
            {
                string conversationId = GetConversationId(conversation);
                if (string.IsNullOrEmpty(conversationId))
                    continue;

                // A pending active_call_id or phone flag is consumed by the first conversation
                // stored here.
                StoreConversation(conversation, conversationId, false);

                conversation.PropertyChanged += new EventHandler<ConversationPropertyChangedEventArgs>(Conversation_PropertyChanged);
                conversation.StateChanged += new EventHandler<ConversationStateChangedEventArgs>(Conversation_StateChanged);
                conversation.ParticipantAdded += Conversation_ParticipantAdded;
                conversation.ParticipantRemoved += Conversation_ParticipantRemoved;
                if (conversation.Modalities[ModalityTypes.AudioVideo] != null)
                {
                    conversation.Modalities[ModalityTypes.AudioVideo].ModalityStateChanged += Modality_StateChanged;
                }
            }
        }

        /// <summary>
        /// SignedIn registers and subscribes, SigningOut unregisters before the session goes, and
        /// SignedOut reports the status and restarts. Exceptions are logged so the Lync event
        /// thread is not broken.
        /// </summary>
        static void Client_StateChanged(object sender, ClientStateChangedEventArgs e)
        {
            IPC.Log("State changed: from {0} to {1}; code {2}", e.OldState, e.NewState, e.StatusCode);

            try
            {
                if (e.NewState == ClientState.SignedIn)
                {
                    Client_SignedIn();
                }
                else if (e.NewState == ClientState.SigningOut)
                {
                    BTOEUnregister();
                }

                if (e.NewState == ClientState.SignedOut)
                {
                    BTOELyncStatus(LCStatus.SignedOut);
                    Restart();
                }
            }
            catch (Exception ex)
            {
                IPC.LogException(ex);
            }
        }

        /// <summary>
        /// The order matters: user_uri must be set before the SignedIn status and the Register
        /// message, because both carry it. Subscriptions are added last.
        /// </summary>
        static void Client_SignedIn()
        {
            if (user_uri != client.Uri && !string.IsNullOrEmpty(user_uri))
            {
                IPC.Log("User changed from {0} to {1}", user_uri, client.Uri);
            }
            user_uri = client.Uri;

            BTOELyncStatus(LCStatus.SignedIn);
            BTOERegister();

            SubscribeToConversations();
        }

        /// <summary>
        /// Sends APP/Register with the user uri and is_active as "1" or "0". A negative PostMsg
        /// result counts as failure and is only logged.
        /// </summary>
        static void BTOERegister()
        {
            IPC.Message msg = new IPC.Message();
            msg.command = "APP";
            msg.values["operation"] = "Register";
            msg.values["user"] = user_uri;
            msg.values["is_active"] = IsAudioDeviceActive() ? "1" : "0";

            IPC.Log("Try to register BTOE user {0}", user_uri);
            if (IPC.PostMsg(msg) < 0)
            {
                IPC.Log("Failed to register BTOE user {0}", user_uri);
            }
        }

        static void BTOEUnregister()
        {
            IPC.Message msg = new IPC.Message();
            msg.command = "APP";
            msg.values["operation"] = "Unregister";
            IPC.Log("Try to unregister BTOE user");
            if (IPC.PostMsg(msg) < 0)
            {
                IPC.Log("Failed to unregister BTOE user", user_uri);
            }
        }

        /// <summary>
        /// Sends the numeric LCStatus as a string, so Offline goes out as "0" and SignedIn as "3",
        /// together with the current user uri.
        /// </summary>
        static void BTOELyncStatus(LCStatus status)
        {
            IPC.Message msg = new IPC.Message();
            msg.command = "APP";
            msg.values["operation"] = "LC";
            msg.values["status"] = ((Int32)status).ToString();
            msg.values["user"] = user_uri;
            if (IPC.PostMsg(msg) < 0)
            {
                IPC.Log("Failed to send LC status {0}", status);
            }
        }

        /// <summary>
        /// Returns an empty string rather than throwing when the id is not stored.
        /// </summary>
        static string GetCallID(string conversationId)
        {
            if (ActiveConversations.ContainsKey(conversationId))
            {
                return ActiveConversations[conversationId].CallID;
            }
            return string.Empty;
        }

        /// <summary>
        /// Reads only the Lync Id property and does not consult or rekey ActiveConversations. It
        /// returns empty for a null conversation or a missing Id.
        /// </summary>
        static string GetConversationId_Property(Conversation conversation)
        {
            if (conversation == null)
                return string.Empty;

            if (conversation.Properties[ConversationProperty.Id] == null)
                return string.Empty;

            return conversation.Properties[ConversationProperty.Id].ToString();

        }

        /// <summary>
        /// Maps a conversation to the key it is stored under. It uses the Id property when present,
        /// otherwise the key of the container holding the same object. If the two differ, the
        /// container is moved to the property id and the old key is kept. Example: stored as "A"
        /// while Id was null, Id later "B", so the entry moves to "B" with oldConversationId "A".
        /// </summary>
        static string GetConversationId(Conversation conversation)
        {
            string conversationId = string.Empty;
            if (conversation == null)
                return conversationId;

            if (conversation.Properties[ConversationProperty.Id] != null)
            {
                conversationId = conversation.Properties[ConversationProperty.Id].ToString();
            }

            // Changing the dictionary inside this foreach is allowed only because the loop breaks
            // straight after Remove and Add, before the enumerator advances.
            foreach (KeyValuePair<string, ConversationContainer> kvp in ActiveConversations)
            {
                if (kvp.Value.Conversation == conversation)
                {
                    if (string.IsNullOrEmpty(conversationId))
                    {
                        conversationId = kvp.Key;
                        break;
                    }
                    else if (conversationId == kvp.Key)
                    {
                        break;
                    }
                    else
                    {
                        IPC.Log("Different ConversationID: {0} != {1}", kvp.Key, conversationId);
                        string old_conversationId = kvp.Key;

                        ConversationContainer container = kvp.Value;
                        container.oldConversationId = old_conversationId;

                        ActiveConversations.Remove(old_conversationId);
                        ActiveConversations.Add(conversationId, container);
                        break;
                    }
                }
            }

            return conversationId;
        }

        static string GetConversationId(Modality modality)
        {
            if (modality == null)
                return string.Empty;

            return GetConversationId(modality.Conversation);
        }

        /// <summary>
        /// Creates the container, consumes the pending call id and phone flag, and scans
        /// participants for a display name and referral. The id must not already be a key, because
        /// Dictionary.Add throws ArgumentException on a duplicate.
        /// </summary>
        static void StoreConversation(Conversation conversation, string conversationId, bool isIncomingCall)
        {
            if (conversation == null)
            {
                IPC.Log("Conversation is null");
                return;
            }

            ConversationContainer container = new ConversationContainer();
            container.Conversation = conversation;
            container.ConversationCreated = DateTime.Now;
            container.CallID = active_call_id;
            container.incomingCall = isIncomingCall;
            container.callFromPhone = active_callFromPhone;

            // Resetting here ties a Call command's id to just the next stored conversation.
            active_callFromPhone = false;
            active_call_id = string.Empty;

            IPC.Log("Store conversation: {0} - {1}", isIncomingCall ? "Incoming" : "", conversationId);

            foreach (Participant p in conversation.Participants)
            {
                if (p == null || p.Contact == null || p.Contact.Uri == null)
                    continue;

                IPC.Log("    Participant: {0} - {1}", p.Contact.Uri, p.Contact.GetContactInformation(ContactInformationType.DisplayName));

                if (!p.IsSelf)
                {
                    // If there are several remote participants, the last one enumerated sets the
                    // display name.
                    container.displayName = p.Contact.GetContactInformation(ContactInformationType.DisplayName) as string;
                }

                // A non-empty CustomProperty is taken as the referrer, and that participant's own
                // uri becomes ReferTo.
                if (p.Properties[ParticipantProperty.CustomProperty] != null)
                {
                    string prop = p.Properties[ParticipantProperty.CustomProperty].ToString();
                    if (!string.IsNullOrEmpty(prop))
                    {
                        IPC.Log("        ReferredBy: {0}", prop);
                        container.ReferredBy = prop;
                        container.ReferTo = p.Contact.Uri;
                    }
                }
            }

            ActiveConversations.Add(conversationId, container);
        }

        /// <summary>
        /// Finds another live audio conversation that this call may replace. The first participant
        /// whose uri equals referredBy or inviter yields that conversation's key. Example: a new
        /// call from sip:c referred by sip:b returns the key of the existing call that includes
        /// sip:b. Returns empty when none match.
        /// </summary>
        static string GetReplaces(string conversationId, string inviter, string referredBy)
        {
            foreach (KeyValuePair<string, ConversationContainer> kvp in ActiveConversations)
            {
                if (kvp.Key == conversationId)
                    continue;

                AVModality modality = kvp.Value.Conversation.Modalities[ModalityTypes.AudioVideo] as AVModality;
                // Conversations with no audio modality or a disconnected one cannot be replaced.
                if (modality == null || modality.State == ModalityState.Disconnected)
                    continue;

                foreach (Participant p in kvp.Value.Conversation.Participants)
                {
                    if (p == null || p.Contact == null || p.Contact.Uri == null)
                        continue;

                    if (p.Contact.Uri == referredBy)
                    {
                        IPC.Log("Found replaces by referredBy: {0}", kvp.Key);
                        return kvp.Key;
                    }

                    if (p.Contact.Uri == inviter)
                    {
                        IPC.Log("Found replaces by referTo: {0}", kvp.Key);
                        return kvp.Key;
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Logs the message, then dispatches it. APP commands are handled even with no client;
        /// every other command needs a client and an "event" key. A required key that is missing
        /// throws KeyNotFoundException, which the catch below logs.
        /// </summary>
        static void IPC_OnMessage(object sender, IPC.Message msg)
        {
            if (msg.values.ContainsKey("event"))
            {
                IPC.Log("IPC_OnMessage event: {0}.{1}", msg.command, msg.values["event"]);
            }
            else if (msg.values.ContainsKey("operation"))
            {
                IPC.Log("IPC_OnMessage operation: {0}.{1}", msg.command, msg.values["operation"]);
            }
            else
            {
                IPC.Log("IPC_OnMessage {0}", msg.command);
            }

            try
            {
                if (msg.command == "APP")
                {
                    string operation = msg.values["operation"];
                    if (operation == "Close")
                    {
                        evStop.Set();
                    }
                    else if (operation == "Settings")
                    {
                        // Any value other than "0" enables the feature.
                        bool enabled = msg.values["enabled"] != "0";
                        audioDeviceId = msg.values["id"];
                        ctpLCOutgoing = msg.values["lc_outgoing"];
                        // Only a real change of the enabled flag restarts; device id and outgoing
                        // mode are updated without restarting.
                        if (enabled != btoeEnabled)
                        {
                            btoeEnabled = enabled;
                            Restart();
                        }

                        if (!enabled)
                            return;

                        // Settings may name a different device, so the active flag is recomputed
                        // and the result is reported to the service.
                        if (client != null)
                        {
                            CheckAudioDeviceActive();
                            PostAudioDeviceEvent(IsAudioDeviceActive());
                        }
                    }
                    return;
                }

                if (client == null)
                    return;

                if (!msg.values.ContainsKey("event"))
                    return;

                string eventName = msg.values["event"];

                if (eventName == "Call")
                {
                    IPC_OnMessage_Call(msg);
                }
                else if (eventName == "Connect")
                {
                    IPC_OnMessage_Connect(msg);
                }
                else if (eventName == "Answer")
                {
                    IPC_OnMessage_Answer(msg);
                }
                else if (eventName == "Hold")
                {
                    IPC_OnMessage_Hold(msg);
                }
                else if (eventName == "Transfer")
                {
                    IPC_OnMessage_Transfer(msg);
                }
                else if (eventName == "Forward")
                {
                    IPC_OnMessage_Forward(msg);
                }
                else if (eventName == "Drop")
                {
                    // Drop is carried out only while the configured device is active and attached.
                    if (IsAudioDeviceActive())
                        IPC_OnMessage_Drop(msg);
                }
                else if (eventName == "CompletedElsewhere")
                {
                    IPC_OnMessage_CompletedElsewhere(msg);
                }
                else
                {
                    IPC.Log("Unknown command: {0}", eventName);
                }
            }
            catch (Exception ex)
            {
                IPC.LogException(ex);
            }
        }

        /// <summary>
        /// Places a call the phone asked for. The call id and phone flag are set before the start,
        /// so the next StoreConversation, triggered by the new conversation, attaches them. A
        /// synchronous failure restarts the connector.
        /// </summary>
        static void IPC_OnMessage_Call(IPC.Message msg)
        {
            List<string> participants = new List<string>();
            participants.Add(msg.values["param"]);

            active_call_id = msg.values["call_id"];
            active_callFromPhone = true;

            try
            {
                // Starts an audio-only conversation with a single participant taken from param.
                // EndStartConversation runs in the callback, and only OperationException is caught
                // there.
                LyncClient.GetAutomation().BeginStartConversation(
                                                  AutomationModalities.Audio,
                                                  participants,
                                                  null,
                                                  ar =>
                                                  {
                                                      // callback
                                                      try
                                                      {
                                                          LyncClient.GetAutomation().
                                                              EndStartConversation(ar);
                                                      }
                                                      catch (Microsoft.Lync.Model.OperationException ex)
                                                      {
                                                          IPC.LogException(ex, "Operation exception on start conversation");
                                                      }
                                                  },
                                                  null
                                              );
            }
            catch (Exception ex)
            {
                IPC.LogException(ex, "Failed to make call");
                Restart();
            }
        }

        static void IPC_OnMessage_Connect(IPC.Message msg)
        {
            IPC.Log("Connecting to active call");
            ConnectToActiveCall(msg.values["call_id"], msg.values["param"]);
        }

        /// <summary>
        /// Answers a stored call: a call on hold is retrieved, any other call is accepted. For an
        /// unknown id the request is remembered so ConversationManager_ConversationAdded can accept
        /// the conversation when it arrives.
        /// </summary>
        static void IPC_OnMessage_Answer(IPC.Message msg)
        {
            string conversationId = msg.values["conversationId"];
            string param = msg.values["param"];

            if (ActiveConversations.ContainsKey(conversationId))
            {
                ConversationContainer container = ActiveConversations[conversationId];
                IPC.Log("Answer Call: {0}", conversationId);

                AVModality modality = container.Conversation.Modalities[ModalityTypes.AudioVideo] as AVModality;

                if (modality != null)
                {
                    if (modality.State == ModalityState.OnHold)
                    {
                        modality.BeginRetrieve(
                            ar =>
                            {
                                // callback
                                try
                                {
                                    modality.EndRetrieve(ar);
                                }
                                catch (Microsoft.Lync.Model.OperationException ex)
                                {
                                    IPC.LogException(ex, "Operation exception on start conversation");
                                }
                                // HoldFromRemote is cleared in the callback whether or not
                                // EndRetrieve succeeded.
                                container.HoldFromRemote = false;

                            },
                            null
                        );
                    }
                    else
                    {
                        modality.Accept();
                    }
                    return;
                }
            }
            else
            {
                active_answerOnPhone_ConversationId = conversationId;
                active_answerOnPhone = true;

                IPC.Log("Conversation not found: {0}", conversationId);
            }
        }

        /// <summary>
        /// param "1" asks for hold and any other value asks for retrieve. HoldFromRemote is set
        /// before BeginHold, so the OnHold state change is seen as requested by the service and not
        /// reported back. Retrieve clears the flag only in its callback, for the same reason.
        /// </summary>
        static void IPC_OnMessage_Hold(IPC.Message msg)
        {
            string conversationId = msg.values["conversationId"];
            string param = msg.values["param"];
            IPC.Log("Hold: {0}; {1}", param, conversationId);

            if (ActiveConversations.ContainsKey(conversationId))
            {
                ConversationContainer container = ActiveConversations[conversationId];
                AVModality modality = container.Conversation.Modalities[ModalityTypes.AudioVideo] as AVModality;
                if (param == "1")
                {
                    container.HoldFromRemote = true;

                    // When the modality is already on hold, only the flag is updated, so a later
                    // local retrieve is still treated as remote.
                    if (modality.State != ModalityState.OnHold)
                    {
                        modality.BeginHold(
                                            ar =>
                                            {
                                            // callback
                                            try
                                                {
                                                    modality.EndHold(ar);
                                                }
                                                catch (Microsoft.Lync.Model.OperationException ex)
                                                {
                                                    IPC.LogException(ex, "Operation exception on start conversation");
                                                }
                                            },
                                            null
                                        );
                    }
                    else
                    {
                        IPC.Log("Already on hold {0}", conversationId);
                        container.HoldFromRemote = true;
                    }
                }
                else
                {
                    if (modality.State == ModalityState.OnHold)
                    {
                        modality.BeginRetrieve(
                                        ar =>
                                        {
                                            // callback
                                            try
                                            {
                                                modality.EndRetrieve(ar);
                                            }
                                            catch (Microsoft.Lync.Model.OperationException ex)
                                            {
                                                IPC.LogException(ex, "Operation exception on start conversation");
                                            }
                                            container.HoldFromRemote = false;

                                        },
                                        null
                                    );
                    }
                    else
                    {
                        IPC.Log("Already unhold {0}", conversationId);
                        container.HoldFromRemote = false;
                    }
                }
            }
        }

        /// <summary>
        /// Performs a consultative transfer of the conversation to the stored conversation named by
        /// param. Nothing happens if either id is unknown. The callback logs the target state and
        /// each reported problem.
        /// </summary>
        static void IPC_OnMessage_Transfer(IPC.Message msg)
        {
            string conversationId = msg.values["conversationId"];
            string param = msg.values["param"];

            if (ActiveConversations.ContainsKey(conversationId))
            {
                ConversationContainer container = ActiveConversations[conversationId];
                AVModality modality = container.Conversation.Modalities[ModalityTypes.AudioVideo] as AVModality;

                Conversation other = null;
                if (ActiveConversations.ContainsKey(param))
                {
                    other = ActiveConversations[param].Conversation;
                }

                if (other != null)
                {
                    modality.BeginConsultativeTransfer(other, TransferOptions.None,
                                                   ar =>
                                                   {
                                                       // callback
                                                       try
                                                       {
                                                           ModalityState targetState = ModalityState.Invalid;
                                                           IList<string> problems = new List<string>();
                                                           modality.EndConsultativeTransfer(out targetState,
                                                                                            out problems,
                                                                                            ar);
                                                           IPC.Log("TargetState: {0}", targetState);
                                                           if (problems != null)
                                                           {
                                                               foreach (string p in problems)
                                                               {
                                                                   IPC.Log("Prop: {0}", p);
                                                               }
                                                           }
                                                       }
                                                       catch (Microsoft.Lync.Model.OperationException ex)
                                                       {
                                                           IPC.LogException(ex, "Operation exception on consultative transfer");
                                                       }
                                                   },
                                                   null
                                               );
                }
            }
        }

        /// <summary>
        /// Performs a blind transfer of the stored conversation to the contact whose uri is param.
        /// If no contact comes back from ContactManager, nothing is done.
        /// </summary>
        static void IPC_OnMessage_Forward(IPC.Message msg)
        {
            string conversationId = msg.values["conversationId"];
            string param = msg.values["param"];

            if (ActiveConversations.ContainsKey(conversationId))
            {
                ConversationContainer container = ActiveConversations[conversationId];
                AVModality modality = container.Conversation.Modalities[ModalityTypes.AudioVideo] as AVModality;

                Contact contact = client.ContactManager.GetContactByUri(param);

                if (contact != null)
                {
                    modality.BeginTransfer(contact, TransferOptions.None,
                                                   ar =>
                                                   {
                                                       // callback
                                                       try
                                                       {
                                                           ModalityState targetState = ModalityState.Invalid;
                                                           IList<string> problems = new List<string>();
                                                           modality.EndTransfer(out targetState,
                                                                                            out problems,
                                                                                            ar);
                                                           IPC.Log("TargetState: {0}", targetState);
                                                       }
                                                       catch (Microsoft.Lync.Model.OperationException ex)
                                                       {
                                                           IPC.LogException(ex, "Operation exception on transfer");
                                                       }
                                                   },
                                                   null
                                               );
                }
            }
        }

        /// <summary>
        /// Starts a disconnect of the audio modality unless it is missing or already disconnected;
        /// failures are logged in the callback.
        /// </summary>
        static void IPC_OnMessage_Drop(IPC.Message msg)
        {
            string conversationId = msg.values["conversationId"];
            string param = msg.values["param"];

            if (ActiveConversations.ContainsKey(conversationId))
            {
                ConversationContainer container = ActiveConversations[conversationId];
                IPC.Log("Drop Call: {0}", conversationId);

                AVModality modality = container.Conversation.Modalities[ModalityTypes.AudioVideo] as AVModality;

                if (modality != null && modality.State != ModalityState.Disconnected)
                {
                    modality.BeginDisconnect(
                        ModalityDisconnectReason.None,
                        ar =>
                        {
                            // callback
                            try
                            {
                                modality.EndDisconnect(ar);
                            }
                            catch (Microsoft.Lync.Model.OperationException ex)
                            {
                                IPC.LogException(ex, "Operation exception on disconnect");
                            }
                        },
                        null
                    );
                }
            }
        }

        /// <summary>
        /// When the service reports a call completed elsewhere, a matching call is left alone. Only
        /// when nothing matches is OnDisconnected posted, with the service's call_id, so the
        /// service clears its record.
        /// </summary>
        static void IPC_OnMessage_CompletedElsewhere(IPC.Message msg)
        {
            // conversationId, param and call_id must all be present, otherwise the dictionary
            // lookup throws and IPC_OnMessage logs it.
            bool found = false;
            string conversationId = msg.values["conversationId"];
            string inviter = msg.values["param"];
            string call_id = msg.values["call_id"];

            if (ActiveConversations.ContainsKey(conversationId))
            {
                found = true;
                IPC.Log("Call found by conversation: {0}", conversationId);
            }
            else
            {
                IPC.Log("Trying to find call by inviter: {0}", inviter);

                // Fallback match: only incoming calls are checked, by comparing the
                // LastEscalationContact uri with the inviter the service sent.
                foreach (KeyValuePair<string, ConversationContainer> kvp in ActiveConversations)
                {
                    ConversationContainer container = kvp.Value;
                    if (container.incomingCall)
                    {
                        Microsoft.Lync.Model.Contact PropertyContact = container.Conversation.Properties[ConversationProperty.LastEscalationContact] as Microsoft.Lync.Model.Contact;
                        if (PropertyContact != null && PropertyContact.Uri == inviter)
                        {
                            IPC.Log("Call found by inviter: {0}", inviter);
                            found = true;
                            break;
                        }
                    }
                }
            }

            if (!found)
            {
                IPC.Log("Call not found: {0}; {1}", conversationId, inviter);
                // The seven-argument overload is used because this id is not in
                // ActiveConversations. The six-argument overload would index the map for
                // OnDisconnected and throw.
                PostCallEvent("OnDisconnected", conversationId, inviter, string.Empty, string.Empty, string.Empty, call_id);
            }
        }

        /// <summary>
        /// Draws 16 random bytes and Base64-encodes them, giving 24 characters ending in "==",
        /// because 16 bytes fill five full 3-byte groups plus one byte. It draws again until the
        /// value is not an existing key.
        /// </summary>
        static string GenerateConversationId()
        {
            string conversationId;
            byte[] rb = new byte[16];
            do
            {
                rnd.NextBytes(rb);
                conversationId = Convert.ToBase64String(rb);
            } while (ActiveConversations.ContainsKey(conversationId));

            IPC.Log("Generated ConversationID: {0}", conversationId);

            return conversationId;
        }

        static void ConversationManager_ConversationAdded(object sender, ConversationManagerEventArgs e)
        {
            try
            {
                // Only the raw Id property is read here; calling GetConversationId would rekey
                // entries before this conversation is stored.
                string conversationId = GetConversationId_Property(e.Conversation);

                if(string.IsNullOrEmpty(conversationId))
                {
                    // With no Id yet, a random key is used. The warning shows the same
                    // conversation object already stored under another key.
                    conversationId = GenerateConversationId();

                    foreach (KeyValuePair<string, ConversationContainer> kvp in ActiveConversations)
                    {
                        if(kvp.Value.Conversation == e.Conversation)
                        {
                            IPC.Log("WARNING: Found existing conversation: {0}", kvp.Key);
                        }
                    }
                }

                AVModality modality = e.Conversation.Modalities[ModalityTypes.AudioVideo] as AVModality;

                if (!ActiveConversations.ContainsKey(conversationId))
                {
                    bool isIncomingCall = false;
                    if (modality != null)
                    {
                        // A conversation that appears already notified or disconnected is treated
                        // as incoming.
                        if (modality.State == ModalityState.Notified || modality.State == ModalityState.Disconnected)
                            isIncomingCall = true;
                    }

                    IPC.Log("Conversation added: {0}", conversationId);
                    StoreConversation(e.Conversation, conversationId, isIncomingCall);
                }
                else
                {
                    IPC.Log("Existing conversation added: {0}", conversationId);
                }

                e.Conversation.PropertyChanged += new EventHandler<ConversationPropertyChangedEventArgs>(Conversation_PropertyChanged);
                e.Conversation.StateChanged += new EventHandler<ConversationStateChangedEventArgs>(Conversation_StateChanged);
                e.Conversation.ParticipantAdded += new EventHandler<ParticipantCollectionChangedEventArgs>(Conversation_ParticipantAdded);
                e.Conversation.ParticipantRemoved += new EventHandler<ParticipantCollectionChangedEventArgs>(Conversation_ParticipantRemoved);

                if (modality != null)
                {
                    IPC.Log("    ModalityState: {0}", modality.State);

                    // The state handler is attached only after this point, so a Connecting state
                    // already present is processed here directly.
                    if (modality.State == ModalityState.Connecting)
                    {
                        CheckCall(conversationId, modality, true);
                    }

                    modality.ModalityStateChanged += new EventHandler<ModalityStateChangedEventArgs>(Modality_StateChanged);
                    modality.StreamStateChanged += new EventHandler<StreamStateChangedEventArgs>(Modality_StreamStateChanged);

                    if (modality.State == ModalityState.Notified)
                    {
                        // Completes an Answer that arrived before the conversation existed. An
                        // empty remembered id accepts whichever notified conversation comes first.
                        if (active_answerOnPhone)
                        {
                            if (string.IsNullOrEmpty(active_answerOnPhone_ConversationId) || active_answerOnPhone_ConversationId == conversationId)
                            {
                                IPC.Log("### Conversation is already accepted on the phone: {0}", conversationId);
                                try
                                {
                                    modality.Accept();
                                }
                                catch (Exception ex)
                                {
                                    IPC.LogException(ex);
                                } 
                            }
                        }

                        // The pending answer is cleared on any notified conversation, matched or
                        // not, so it cannot apply to a later call.
                        active_answerOnPhone_ConversationId = string.Empty;
                        active_answerOnPhone = false;
                    }
                }
                else
                {
                    IPC.Log("Modality is null");
                }
            }
            catch (Exception ex)
            {
                IPC.LogException(ex);
            }
        }

        /// <summary>
        /// For a stored conversation, detaches the handlers, logs the duration, posts
        /// OnDisconnected with the inviter and then removes the entry. The post must come before
        /// Remove, because PostCallEvent looks up the conversation for OnDisconnected.
        /// </summary>
        static void ConversationManager_ConversationRemoved(object sender, ConversationManagerEventArgs e)
        {
            try
            {
                string conversationId = GetConversationId(e.Conversation);
                IPC.Log("Removed: {0}", conversationId);

                if (ActiveConversations.ContainsKey(conversationId))
                {
                    AVModality modality = e.Conversation.Modalities[ModalityTypes.AudioVideo] as AVModality;
                    if (modality != null)
                    {
                        modality.ModalityStateChanged -= Modality_StateChanged;
                        modality.StreamStateChanged -= Modality_StreamStateChanged;
                    }

                    e.Conversation.PropertyChanged -= Conversation_PropertyChanged;
                    e.Conversation.StateChanged -= Conversation_StateChanged;
                    e.Conversation.ParticipantAdded -= Conversation_ParticipantAdded;
                    e.Conversation.ParticipantRemoved -= Conversation_ParticipantRemoved;

                    ConversationContainer container = ActiveConversations[conversationId];
                    TimeSpan span = DateTime.Now.Subtract(container.ConversationCreated);
                    IPC.Log("Conversation {0} lasted {1} seconds", conversationId, span);

                    string inviter = GetInviter(container.Conversation);
                    PostCallEvent("OnDisconnected", conversationId, inviter);

                    ActiveConversations.Remove(conversationId);
                }
            }
            catch (Exception ex)
            {
                IPC.LogException(ex);
            }
        }

        /// <summary>
        /// Only logs conversation state transitions. The GetConversationId call can still rekey the
        /// entry if the Id property has changed.
        /// </summary>
        static void Conversation_StateChanged(object sender, ConversationStateChangedEventArgs e)
        {
            try
            {
                Conversation c = sender as Conversation;
                if (c == null)
                    return;

                string conversationId = GetConversationId(c);
                IPC.Log("[{0}] State changed from {1} to {2}", conversationId, e.OldState, e.NewState);

            }
            catch (Exception ex)
            {
                IPC.LogException(ex);
            }
        }

        /// <summary>
        /// Logs subject, last activity time and escalation contact changes; other properties are
        /// ignored.
        /// </summary>
        static void Conversation_PropertyChanged(object sender, ConversationPropertyChangedEventArgs e)
        {
            try
            {
                Conversation c = sender as Conversation;
                string conversationId = GetConversationId(c);

                switch (e.Property)
                {
                    case ConversationProperty.Subject:
                    case ConversationProperty.LastActivityTime:
                        IPC.Log("[{0}] Property changed: {1} = {2}", conversationId, e.Property, e.Value);
                        break;

                    case ConversationProperty.LastEscalationContact:
                        if (e.Value == null)
                        {
                            IPC.Log("[{0}] Property changed: {1} = null", conversationId, e.Property);
                        }
                        else
                        {
                            IPC.Log("[{0}] Property changed: {1} = {2}", conversationId, e.Property, (e.Value as Contact).Uri);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                IPC.LogException(ex);
            }
        }

        /// <summary>
        /// Remembers the removed participant, so that the next ParticipantAdded can tell whether
        /// the remote party was replaced.
        /// </summary>
        static void Conversation_ParticipantRemoved(object sender, ParticipantCollectionChangedEventArgs e)
        {
            try
            {
                string conversationId = GetConversationId(sender as Conversation);
                IPC.Log("### Participant removed: {0} ({1})", e.Participant.Contact.Uri, conversationId);

                if (string.IsNullOrEmpty(conversationId))
                {
                    IPC.Log("Conversation not found");
                    return;
                }

                if (ActiveConversations.ContainsKey(conversationId))
                {
                    ActiveConversations[conversationId].removedContact = e.Participant;
                }
            }
            catch (Exception ex)
            {
                IPC.LogException(ex);
            }
        }

        /// <summary>
        /// Detects a replacement of the remote party, as in a transfer. When a removed participant
        /// exists and the new one has a different contact and uri, the container takes the new
        /// party's uri, display name and referral and posts OnContactChanged. The remembered
        /// removal is cleared in every case where one was set.
        /// </summary>
        static void Conversation_ParticipantAdded(object sender, ParticipantCollectionChangedEventArgs e)
        {
            try
            {
                if (e.Participant == null)
                {
                    IPC.Log("Participant is not set");
                    return;
                }

                if (e.Participant.Contact == null)
                {
                    IPC.Log("Participant contact is not set");
                    return;
                }

                if (e.Participant.Contact.Uri == null)
                {
                    IPC.Log("Participant contact uri is not set");
                    return;
                }

                Conversation conversation = sender as Conversation;

                string conversationId = GetConversationId(conversation);
                if (string.IsNullOrEmpty(conversationId))
                {
                    IPC.Log("Conversation not found");
                    return;
                }

                IPC.Log("### Participant added: {0} ({1})", e.Participant.Contact.Uri, conversationId);

                string customProperty = string.Empty;

                if (e.Participant.Properties[ParticipantProperty.CustomProperty] != null)
                {
                    customProperty = e.Participant.Properties[ParticipantProperty.CustomProperty].ToString();
                }

                if (!string.IsNullOrEmpty(customProperty))
                {
                    IPC.Log("    ReferredBy: {0}", customProperty);
                }

                if (ActiveConversations.ContainsKey(conversationId))
                {
                    ConversationContainer container = ActiveConversations[conversationId];
                    if (container.removedContact != null)
                    {
                        if (e.Participant.Contact != container.removedContact.Contact)
                        {
                            if (container.removedContact.Contact.Uri != e.Participant.Contact.Uri)
                            {
                                if (!string.IsNullOrEmpty(customProperty))
                                {
                                    container.ReferredBy = customProperty;
                                    container.ReferTo = e.Participant.Contact.Uri;
                                }
                                // The old call id belongs to the previous party, so it is cleared
                                // before any later OnConnecting or OnConnected could send it.
                                container.CallID = string.Empty;
                                IPC.Log("    Contact changed from <{0}> to <{1}> - {2}", container.removedContact.Contact.Uri, e.Participant.Contact.Uri, e.Participant.Contact.GetContactInformation(ContactInformationType.DisplayName));
                                container.inviter = e.Participant.Contact.Uri;
                                container.displayName = e.Participant.Contact.GetContactInformation(ContactInformationType.DisplayName) as string;
                                // The container's previous key, if it was rekeyed, goes out as
                                // replaces so the service can link the old record to this id.
                                PostContactChangedEvent(conversationId, container.removedContact.Contact.Uri, e.Participant.Contact.Uri, container.displayName, customProperty, container.oldConversationId);

                                container.oldConversationId = string.Empty;
                            }
                            else
                            {
                                IPC.Log("    Contact with the same URI");
                            }
                        }
                        else
                        {
                            IPC.Log("    Contact not changed");
                        }

                        container.removedContact = null;
                    }                    
                }
            }
            catch (Exception ex)
            {
                IPC.LogException(ex);
            }
        }

        /// <summary>
        /// Returns the LastEscalationContact uri, or an empty string when it is absent or reading
        /// it throws.
        /// </summary>
        static string GetInviter(Conversation conversation)
        {
            string inviter = "";
            try
            {
                Microsoft.Lync.Model.Contact PropertyContact = conversation.Properties[ConversationProperty.LastEscalationContact] as Microsoft.Lync.Model.Contact;
                if (PropertyContact != null)
                {
                    inviter = PropertyContact.Uri;
                }
            }
            catch (Exception ex)
            {
                IPC.LogException(ex);
            }

            return inviter;
        }

        /// <summary>
        /// Filters modality state changes before CheckCall. A Connecting change counts only when
        /// the audio channel is connecting; a change driven by the video channel alone is ignored.
        /// Hold changes requested by the service are suppressed.
        /// </summary>
        static void Modality_StateChanged(object sender, ModalityStateChangedEventArgs e)
        {
            try
            {
                AVModality sendingModality = sender as AVModality;

                string conversationId = GetConversationId(sendingModality);
                IPC.Log("ModalityStateChanged: {0} - {1}", conversationId, sendingModality.State);

                bool processModalityState = false;

                if (sendingModality.AudioChannel != null && e.NewState == ModalityState.Connecting && sendingModality.AudioChannel.State == ChannelState.Connecting)
                    processModalityState = true;

                if(sendingModality.VideoChannel != null && e.NewState == ModalityState.Connecting && sendingModality.VideoChannel.State == ChannelState.Connecting && !processModalityState)
                {
                    IPC.Log("Ignore Connecting state for Video channel");
                    return;
                }

                // For an id that is not stored, the indexer throws and the catch below logs it, so
                // no event is posted.
                ConversationContainer cc = ActiveConversations[conversationId];

                bool onhold_state_changed = true;

                // Leaving hold: if the service asked for it, nothing is reported. Otherwise CallID
                // becomes "unhold", and the OnConnected posted by CheckCall carries call_id
                // "unhold" before clearing it.
                if (e.OldState == ModalityState.OnHold && e.NewState == ModalityState.Connected)
                {
                    if(cc.HoldFromRemote)
                    {
                        onhold_state_changed = false;
                    }
                    else
                    {
                        cc.CallID = "unhold";
                    }
                }
                else if (e.NewState == ModalityState.OnHold && cc.HoldFromRemote)
                {
                    onhold_state_changed = false;
                }

                if (onhold_state_changed)
                {
                    CheckCall(conversationId, sendingModality, false);
                }
            }
            catch (Exception ex)
            {
                IPC.LogException(ex);
            }
        }

        static void Modality_StreamStateChanged(object sender, StreamStateChangedEventArgs e)
        {
        }

        /// <summary>
        /// True if any stored conversation has an audio modality that is not disconnected.
        /// </summary>
        static bool HaveActiveCalls()
        {
            foreach (KeyValuePair<string, ConversationContainer> kvp in ActiveConversations)
            {
                AVModality modality = kvp.Value.Conversation.Modalities[ModalityTypes.AudioVideo] as AVModality;

                if (modality != null && modality.State != ModalityState.Disconnected)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Moves a client call to the phone. The first connected call not already from the phone is
        /// flagged. The service gets OnConnecting and OnConnected for a new generated id with the
        /// phone's call_id, then OnNotified for the existing call with that new id as replaces. The
        /// configured device is then selected.
        /// </summary>
        static void ConnectToActiveCall(string call_id, string uri)
        {
            string conversationId = GenerateConversationId();
            string inviter = string.Empty;

            foreach (KeyValuePair<string, ConversationContainer> kvp in ActiveConversations)
            {
                string ac_conversationId = kvp.Key;
                ConversationContainer container = kvp.Value;
                if (!container.callFromPhone)
                {
                    AVModality modality = container.Conversation.Modalities[ModalityTypes.AudioVideo] as AVModality;
                    if (modality != null && modality.State == ModalityState.Connected)
                    {
                        container.callFromPhone = true;
                        inviter = GetInviter(container.Conversation);
                        PostCallEvent("OnConnecting", conversationId, uri, container.displayName, string.Empty, string.Empty, call_id);
                        PostCallEvent("OnConnected", conversationId, uri, container.displayName, string.Empty, string.Empty, call_id);
                        // In the OnNotified message the phone's uri goes in the referredBy slot
                        // and the generated id in replaces, which links the existing call to the
                        // phone leg.
                        PostCallEvent("OnNotified", ac_conversationId, inviter, container.displayName, uri, conversationId, string.Empty);
                        SelectAudioDevice();
                        return;
                    }
                }
            }

            // With no connected call to take over, the service still gets a matched OnConnecting
            // and OnDisconnected pair for its call_id, with an empty inviter.
            PostCallEvent("OnConnecting", conversationId, inviter, string.Empty, string.Empty, string.Empty, call_id);
            PostCallEvent("OnDisconnected", conversationId, inviter, string.Empty, string.Empty, string.Empty, call_id);
        }

        /// <summary>
        /// Turns the modality's current state into service events for a stored conversation and
        /// resets that conversation's per-attempt flags. Events for client calls go out only while
        /// the device is active, except OnDisconnected. Calls from the phone report regardless of
        /// the device.
        /// </summary>
        static void CheckCall(string conversationId, Modality modality, bool initial)
        {
            if (string.IsNullOrEmpty(conversationId))
            {
                IPC.Log("Conversation not found");
                return;
            }

            if (ActiveConversations.ContainsKey(conversationId))
            {
                ConversationContainer c = ActiveConversations[conversationId];
                // Any state change ends a pending replacement match from ParticipantRemoved.
                c.removedContact = null;

                if (modality == null)
                {
                    IPC.Log("Modality is null");
                    return;
                }

                Contact PropertyContact = modality.Conversation.Properties[ConversationProperty.LastEscalationContact] as Contact;
                string uri = "";
                if (PropertyContact != null)
                {
                    uri = PropertyContact.Uri;
                }

                // Disconnected is handled before the contact check, so a call with no
                // LastEscalationContact still reports OnDisconnected with an empty uri.
                if (modality.State == ModalityState.Disconnected)
                {
                    IPC.Log("Call ended        : {0}", uri);
                    c.ReferredBy = string.Empty;
                    c.ReferTo = string.Empty;
                    c.OnConnectingSent = false;
                    c.ConnectingStateProcessed = false;
                    c.inviter = GetInviter(c.Conversation);
                    PostCallEvent("OnDisconnected", conversationId, uri);
                }

                // Without an escalation contact no other state is reported.
                if (PropertyContact == null)
                    return;

                switch(modality.State)
                {
                    case ModalityState.Connecting:
                        // Connecting is acted on once per attempt; later Connecting notifications
                        // are ignored until another state resets the flag.
                        if (c.ConnectingStateProcessed)
                            break;

                        c.ConnectingStateProcessed = true;
                        IPC.Log("Outgoing call to  : {0}", uri);
                        c.incomingCall = false;
                        c.OnConnectingSent = false;
                        if (IsAudioDeviceActive() || c.callFromPhone)
                        {
                            if (!c.callFromPhone)
                            {
                                // Mode "2" suppresses client-initiated outgoing calls entirely: no
                                // device switch and no event.
                                if (ctpLCOutgoing == "2")
                                    break;

                                // Mode "0" with no referral defers the report: the callee is kept
                                // in inviter and OnConnecting is sent only once the call connects.
                                if (ctpLCOutgoing == "0" && string.IsNullOrEmpty(c.ReferredBy))
                                {
                                    c.inviter = uri;
                                    break;
                                }
                            }
                            SelectAudioDevice();

                            // Example: an outgoing call referred by sip:b returns the key of the
                            // live call that includes sip:b, and that key goes out as replaces.
                            string replaces = GetReplaces(conversationId, uri, c.ReferredBy);
                            PostCallEvent("OnConnecting", conversationId, uri, c.displayName, c.ReferredBy, replaces);
                            c.OnConnectingSent = true;
                        }
                        break;

                    case ModalityState.Joining:
                        IPC.Log("Conference call   : {0}", uri);
                        break;

                    case ModalityState.Notified:
                    {
                        IPC.Log("Incoming call from: {0} ({1})", uri, conversationId);
                        c.incomingCall = true;
                        c.OnConnectingSent = false;
                        c.ConnectingStateProcessed = false;
                        // Incoming calls are announced only while the device is active;
                        // phone-originated status does not apply here.
                        if (IsAudioDeviceActive())
                        {
                            string replaces = GetReplaces(conversationId, uri, c.ReferredBy);
                            PostCallEvent("OnNotified", conversationId, uri, c.displayName, c.ReferredBy, replaces);
                        }
                        break;
                    }

                    case ModalityState.Connected:
                        IPC.Log("Call established  : {0}", uri);
                        c.ConnectingStateProcessed = false;
                        if (IsAudioDeviceActive() || c.callFromPhone)
                        {
                            // Example with mode "0": calling sip:b stores sip:b at Connecting and
                            // posts nothing. At Connected, OnConnecting(sip:b) is posted, inviter
                            // is cleared, then OnConnected follows. With mode "1", OnConnecting
                            // was already sent at Connecting, so only OnConnected is posted here.
                            if (!c.incomingCall && !c.callFromPhone && !c.OnConnectingSent)
                            {
                                // Mode "2" suppresses OnConnected too, but only when OnConnecting
                                // was never sent.
                                if (ctpLCOutgoing == "2")
                                    break;

                                if (ctpLCOutgoing == "0" && string.IsNullOrEmpty(c.ReferredBy))
                                {
                                    PostCallEvent("OnConnecting", conversationId, c.inviter, c.displayName);
                                    c.OnConnectingSent = true;
                                    c.inviter = string.Empty;
                                }
                            }
                            PostCallEvent("OnConnected", conversationId, uri, c.displayName);
                        }
                        break;

                    // OnHold reaches CheckCall only for holds not requested by the service,
                    // because Modality_StateChanged filters the others.
                    case ModalityState.OnHold:
                        IPC.Log("Call on hold      : {0}", uri);
                        if (IsAudioDeviceActive() || c.callFromPhone)
                        {
                            PostCallEvent("OnHold", conversationId, uri);
                        }
                        break;

                    case ModalityState.Disconnected:
                        IPC.Log("Call ended        : {0}", uri);
                        c.ReferredBy = string.Empty;
                        c.ReferTo = string.Empty;
                        c.OnConnectingSent = false;
                        c.ConnectingStateProcessed = false;
                        c.inviter = string.Empty;
                        PostCallEvent("OnDisconnected", conversationId, uri);
                        break;

                    case ModalityState.Transferring:
                        IPC.Log("Call transfering  : {0}", uri);
                        if (IsAudioDeviceActive() || c.callFromPhone)
                        {
                            // OnTransferring carries the display name so the service can label the
                            // call being transferred.
                            PostCallEvent("OnTransferring", conversationId, uri, c.displayName);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Re-announces every call not from the phone once the device becomes active. Connected
        /// calls go out first as an OnConnecting and OnConnected pair, and the second pass
        /// announces Connecting and Notified calls. Disconnected and transferring calls are
        /// skipped.
        /// </summary>
        static void RestoreAllCalls()
        {
            IPC.Log("Restore active call");

            // Send info about established calls firstly
            foreach (KeyValuePair<string, ConversationContainer> kvp in ActiveConversations)
            {
                // Connected calls are sent before calls still ringing, so the service knows about
                // established calls when the new ones arrive.
                string conversationId = kvp.Key;
                ConversationContainer container = kvp.Value;

                if (!container.callFromPhone)
                {
                    string inviter = GetInviter(container.Conversation);
                    AVModality modality = container.Conversation.Modalities[ModalityTypes.AudioVideo] as AVModality;
                    if (modality != null && modality.State == ModalityState.Connected)
                    {
                        IPC.Log("Restore established call  : {0}", inviter);
                        string replaces = GetReplaces(conversationId, inviter, container.ReferredBy);
                        PostCallEvent("OnConnecting", conversationId, inviter, container.displayName, container.ReferredBy, replaces);
                        PostCallEvent("OnConnected", conversationId, inviter);
                    }
                }
            }

            // Send info about other calls
            foreach (KeyValuePair<string, ConversationContainer> kvp in ActiveConversations)
            {
                // This pass reports only states that are still pending; connected calls were
                // already sent above.
                string conversationId = kvp.Key;
                ConversationContainer container = kvp.Value;

                if (!container.callFromPhone)
                {
                    string inviter = GetInviter(container.Conversation);
                    AVModality modality = container.Conversation.Modalities[ModalityTypes.AudioVideo] as AVModality;
                    if (modality != null)
                    {
                        switch (modality.State)
                        {
                            case ModalityState.Disconnected:
                                break;
                            case ModalityState.Connecting:
                                IPC.Log("Restore outgoing call to  : {0}", inviter);
                                string replaces = GetReplaces(conversationId, inviter, container.ReferredBy);
                                PostCallEvent("OnConnecting", conversationId, inviter, container.displayName, container.ReferredBy, replaces);
                                break;
                            case ModalityState.Notified:
                                IPC.Log("Restore incoming call from: {0} ({1})", inviter, conversationId);
                                string replaces2 = GetReplaces(conversationId, inviter, container.ReferredBy);
                                PostCallEvent("OnNotified", conversationId, inviter, container.displayName, container.ReferredBy, replaces2);
                                break;
                            case ModalityState.Transferring:
                                IPC.Log("Ignore transfering call  : {0}", inviter);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reports OnDisconnected for every live call once the device is lost. callFromPhone is
        /// cleared first, so these posts do not try to restore the previous device (the caller has
        /// already reset the counter), and later events for these calls follow the device check.
        /// </summary>
        static void DropAllCalls()
        {
            foreach (KeyValuePair<string, ConversationContainer> kvp in ActiveConversations)
            {
                string conversationId = kvp.Key;
                ConversationContainer container = kvp.Value;
                container.callFromPhone = false;

                AVModality modality = container.Conversation.Modalities[ModalityTypes.AudioVideo] as AVModality;
                if (modality != null && modality.State != ModalityState.Disconnected)
                {
                    string inviter = GetInviter(container.Conversation);
                    PostCallEvent("OnDisconnected", conversationId, inviter);
                }
            }
        }

        /// <summary>
        /// Sends is_active as "1" or "0".
        /// </summary>
        static void PostAudioDeviceEvent(bool isActive)
        {
            IPC.Message msg = new IPC.Message();
            msg.command = "BTOE.Event";
            msg.values["operation"] = "OnAudioDeviceChanged";
            msg.values["is_active"] = isActive ? "1" : "0";

            IPC.PostMsg(msg);
        }

        /// <summary>
        /// Builds an OnContactChanged message; replaces and displayName are left out when empty,
        /// while referredBy is always present, even if empty.
        /// </summary>
        static void PostContactChangedEvent(string conversationId, string prevUri, string newUri, string displayName, string referredBy, string replaces)
        {
            IPC.Message msg = new IPC.Message();
            msg.command = "BTOE.Event";
            msg.values["operation"] = "OnContactChanged";
            msg.values["conversationId"] = conversationId;
            msg.values["uri"] = newUri;
            msg.values["prevUri"] = prevUri;
            msg.values["referredBy"] = referredBy;
            if(!string.IsNullOrEmpty(replaces))
            {
                msg.values["replaces"] = replaces;
            }
            if (!string.IsNullOrEmpty(displayName))
            {
                msg.values["displayName"] = displayName;
            }
            IPC.PostMsg(msg);
        }

        static void PostCallEvent(string ev, string conversationId, string uri)
        {
            PostCallEvent(ev, conversationId, uri, string.Empty, string.Empty, string.Empty);
        }

        static void PostCallEvent(string ev, string conversationId, string uri, string displayName)
        {
            PostCallEvent(ev, conversationId, uri, displayName, string.Empty, string.Empty);
        }

        /// <summary>
        /// Fills call_id from the stored container. OnConnecting sends CallID and keeps it,
        /// OnConnected sends it and clears it, and OnDisconnected clears it and, for a phone call,
        /// restores the previous device once. These three events need the id to be stored, since
        /// the indexer throws otherwise.
        /// </summary>
        static void PostCallEvent(string ev, string conversationId, string uri, string displayName, string referredBy, string replaces)
        {
            string call_id = string.Empty;

            if (ev == "OnConnecting")
            {
                call_id = ActiveConversations[conversationId].CallID;
            }
            else if (ev == "OnConnected")
            {
                ConversationContainer c = ActiveConversations[conversationId];
                call_id = c.CallID;
                c.CallID = string.Empty;
            }
            else if (ev == "OnDisconnected")
            {
                ConversationContainer c = ActiveConversations[conversationId];
                c.CallID = string.Empty;
                // disconnectedSent keeps repeated OnDisconnected posts for one conversation from
                // running SelectAudioDevicePrev more than once.
                if(!c.disconnectedSent)
                {
                    c.disconnectedSent = true;
                    if (c.callFromPhone)
                        SelectAudioDevicePrev();
                }
            }

            if(!string.IsNullOrEmpty(call_id))
            {
                IPC.Log("Add call_id: {0}", call_id);
            }

            PostCallEvent(ev, conversationId, uri, displayName, referredBy, replaces, call_id);
        }

        /// <summary>
        /// Builds and posts the message. operation, conversationId and uri are always set; optional
        /// fields are omitted when empty rather than sent as empty strings.
        /// </summary>
        static void PostCallEvent(string ev, string conversationId, string uri, string displayName, string referredBy, string replaces, string call_id)
        {
            IPC.Message msg = new IPC.Message();
            msg.command = "BTOE.Event";
            msg.values["operation"] = ev;
            msg.values["conversationId"] = conversationId;
            msg.values["uri"] = uri;

            if (!string.IsNullOrEmpty(displayName))
            {
                msg.values["displayName"] = displayName;
            }

            if(!string.IsNullOrEmpty(referredBy))
            {
                msg.values["referredBy"] = referredBy;
            }

            if(!string.IsNullOrEmpty(replaces))
            {
                msg.values["replaces"] = replaces;
            }

            if (!string.IsNullOrEmpty(call_id))
            {
                msg.values["call_id"] = call_id;
            }

            IPC.PostMsg(msg);
        }

        /// <summary>
        /// Returns null when the participant has no audio modality or it is not an AVModality;
        /// otherwise it returns that modality's endpoint.
        /// </summary>
        static ContactEndpoint GetContactEndpoint(Participant p)
        {
            if (!p.Modalities.ContainsKey(ModalityTypes.AudioVideo))
            {
                return null;
            }

            AVModality modality = p.Modalities[ModalityTypes.AudioVideo] as AVModality;

            if (modality == null)
            {

                return null;
            }

            return modality.Endpoint;
        }

        /// <summary>
        /// Logs a participant's display name, e-mail and each contact endpoint; items in the
        /// endpoint list that are not ContactEndpoint are skipped.
        /// </summary>
        static void PrintParticipant(Participant p)
        {
            IPC.Log("    DisplayName: {0}", p.Contact.GetContactInformation(ContactInformationType.DisplayName));
            IPC.Log("    E-Mail     : {0}", p.Contact.GetContactInformation(ContactInformationType.Email));

            IList<object> eps = p.Contact.GetContactInformation(ContactInformationType.ContactEndpoints) as IList<object>;

            if (eps != null)
            {
                foreach (var ep in eps)
                {
                    ContactEndpoint cep = ep as ContactEndpoint;
                    if (cep != null)
                    {
                        IPC.Log("    EP Name    : {0}", cep.DisplayName);
                        IPC.Log("    EP Type    : {0}", cep.Type);
                        IPC.Log("    EP Uri     : {0}\n", cep.Uri);
                    }
                }
            }
        }
    }
}
