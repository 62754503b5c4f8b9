// Stand-in for the Lync SDK's conversations and calls (see Client.cs): the conversations of the client that
// stands in for Lync, changed by the commands typed on its console and by the SDK's calls alike.
using System;
using System.Collections.Generic;
using Microsoft.Lync.Model.Conversation;
using Microsoft.Lync.Model.Conversation.AudioVideo;

namespace Microsoft.Lync.Model.Conversation
{
    /// <summary>
    /// Conversations arise only from console commands and Automation calls, and each SDK call
    /// completes on the caller's thread with its events raised before it returns, whereas the SDK
    /// finishes calls later and raises events on its own threads. A change made while
    /// ConversationAdded handlers run is held back, and the call's initial state is raised first
    /// once they return.
    /// </summary>
    public enum ModalityTypes { AudioVideo }

    public enum ModalityState { Invalid, Disconnected, Connecting, Notified, Joining, Connected, OnHold, Transferring }

    public enum ModalityDisconnectReason { None }

    public enum TransferOptions { None }

    public enum ConversationState { Active, Terminated }

    public enum ConversationProperty { Id, Subject, LastActivityTime, LastEscalationContact }

    public enum ParticipantProperty { CustomProperty }

    public class ConversationManagerEventArgs : EventArgs
    {
        internal ConversationManagerEventArgs(Conversation conversation)
        {
            Conversation = conversation;
        }

        public Conversation Conversation { get; }
    }

    /// <summary>Raised only when a conversation ends.</summary>
    public class ConversationStateChangedEventArgs : EventArgs
    {
        /// <summary>
        /// These are fixed, so every handler sees Active to Terminated, while the SDK reports the
        /// states of the actual change.
        /// </summary>
        public ConversationState OldState => ConversationState.Active;
        public ConversationState NewState => ConversationState.Terminated;
    }

    public class ConversationPropertyChangedEventArgs : EventArgs
    {
        internal ConversationPropertyChangedEventArgs(ConversationProperty property, object value)
        {
            Property = property;
            Value = value;
        }

        public ConversationProperty Property { get; }
        public object Value { get; }
    }

    public class ParticipantCollectionChangedEventArgs : EventArgs
    {
        internal ParticipantCollectionChangedEventArgs(Participant participant)
        {
            Participant = participant;
        }

        public Participant Participant { get; }
    }

    public class ModalityStateChangedEventArgs : EventArgs
    {
        internal ModalityStateChangedEventArgs(ModalityState oldState, ModalityState newState)
        {
            OldState = oldState;
            NewState = newState;
        }

        public ModalityState OldState { get; }
        public ModalityState NewState { get; }
    }

    public class ConversationManager
    {
        int lastId;

        public event EventHandler<ConversationManagerEventArgs> ConversationAdded;
        public event EventHandler<ConversationManagerEventArgs> ConversationRemoved;

        public List<Conversation> Conversations { get; } = new List<Conversation>();

        /// <summary>A new call with the remote contact, its AV modality already in the given state.</summary>
        internal void Add(Contact remote, ModalityState state)
        {
            LyncClient client = LyncClient.Instance;
            Contact self = client.ContactManager.Get(client.Uri ?? "sip:self", null);
            Conversation conversation = new Conversation(this, "c" + ++lastId, self, remote, state);
            Conversations.Add(conversation);
            Sdk.Added(() => ConversationAdded?.Invoke(this, new ConversationManagerEventArgs(conversation)),
                      () => conversation.AV.Announce());
        }

        internal Conversation Find(string conversationId)
        {
            return Conversations.Find(c => c.Id == conversationId);
        }

        internal void Remove(Conversation conversation)
        {
            Conversations.Remove(conversation);
            conversation.Terminate();
            ConversationRemoved?.Invoke(this, new ConversationManagerEventArgs(conversation));
            Console.WriteLine("{0} removed", conversation.Id);
        }
    }

    public class Conversation
    {
        internal Conversation(ConversationManager manager, string id, Contact self, Contact remote, ModalityState state)
        {
            Manager = manager;
            Properties[ConversationProperty.Id] = id;
            Properties[ConversationProperty.LastEscalationContact] = remote;
            Participants.Add(new Participant(self, true));
            Participants.Add(new Participant(remote, false));
            Modalities[ModalityTypes.AudioVideo] = new AVModality(this, state);
        }

        public event EventHandler<ConversationPropertyChangedEventArgs> PropertyChanged;
        public event EventHandler<ConversationStateChangedEventArgs> StateChanged;
        public event EventHandler<ParticipantCollectionChangedEventArgs> ParticipantAdded;
        public event EventHandler<ParticipantCollectionChangedEventArgs> ParticipantRemoved;

        public PropertyTable<ConversationProperty> Properties { get; } = new PropertyTable<ConversationProperty>();
        public List<Participant> Participants { get; } = new List<Participant>();
        public Dictionary<ModalityTypes, Modality> Modalities { get; } = new Dictionary<ModalityTypes, Modality>();

        internal ConversationManager Manager { get; }
        internal string Id => (string)Properties[ConversationProperty.Id];
        internal Contact Remote => (Contact)Properties[ConversationProperty.LastEscalationContact];
        internal AVModality AV => (AVModality)Modalities[ModalityTypes.AudioVideo];

        /// <summary>The remote participant leaves and the contact joins, referred by referredBy when given.</summary>
        internal void Replace(Contact contact, string referredBy)
        {
            Participant left = Participants.Find(p => !p.IsSelf);
            Participants.Remove(left);
            ParticipantRemoved?.Invoke(this, new ParticipantCollectionChangedEventArgs(left));

            Participant joined = new Participant(contact, false);
            if (referredBy != null)
                joined.Properties[ParticipantProperty.CustomProperty] = referredBy;
            Participants.Add(joined);
            Properties[ConversationProperty.LastEscalationContact] = contact;
            PropertyChanged?.Invoke(this, new ConversationPropertyChangedEventArgs(ConversationProperty.LastEscalationContact, contact));
            ParticipantAdded?.Invoke(this, new ParticipantCollectionChangedEventArgs(joined));
            Console.WriteLine("{0} remote {1}", Id, contact.Uri);
        }

        internal void Terminate()
        {
            StateChanged?.Invoke(this, new ConversationStateChangedEventArgs());
        }
    }

    public class Participant
    {
        internal Participant(Contact contact, bool isSelf)
        {
            Contact = contact;
            IsSelf = isSelf;
        }

        public Contact Contact { get; }
        public bool IsSelf { get; }
        public PropertyTable<ParticipantProperty> Properties { get; } = new PropertyTable<ParticipantProperty>();
        public Dictionary<ModalityTypes, Modality> Modalities { get; } = new Dictionary<ModalityTypes, Modality>();
    }

    public class Modality
    {
        internal Modality(Conversation conversation, ModalityState state)
        {
            Conversation = conversation;
            State = state;
        }

        public event EventHandler<ModalityStateChangedEventArgs> ModalityStateChanged;

        public ModalityState State { get; private set; }
        public Conversation Conversation { get; }

        /// <summary>Raises the state the modality was created in, as a change from Disconnected.</summary>
        internal void Announce()
        {
            Notify(new ModalityStateChangedEventArgs(ModalityState.Disconnected, State));
        }

        internal void Change(ModalityState state)
        {
            Sdk.Raise(() =>
            {
                ModalityStateChangedEventArgs args = new ModalityStateChangedEventArgs(State, state);
                State = state;
                Notify(args);
            });
        }

        void Notify(ModalityStateChangedEventArgs args)
        {
            ModalityStateChanged?.Invoke(this, args);
            Console.WriteLine("{0} {1} {2}", Conversation.Id, args.NewState, Conversation.Remote.Uri);
        }
    }
}

namespace Microsoft.Lync.Model.Conversation.AudioVideo
{
    public enum ChannelState { None, Notified, Connecting, Connected, OnHold }

    public class StreamStateChangedEventArgs : EventArgs
    {
    }

    public class Channel
    {
        readonly Modality modality;

        internal Channel(Modality modality)
        {
            this.modality = modality;
        }

        /// <summary>The audio channel follows the call's state.</summary>
        public ChannelState State
        {
            get
            {
                switch (modality.State)
                {
                    case ModalityState.Notified: return ChannelState.Notified;
                    case ModalityState.Connecting: return ChannelState.Connecting;
                    case ModalityState.Connected: return ChannelState.Connected;
                    case ModalityState.OnHold: return ChannelState.OnHold;
                    default: return ChannelState.None;
                }
            }
        }
    }

    public class AVModality : Modality
    {
        internal AVModality(Conversation conversation, ModalityState state)
            : base(conversation, state)
        {
            AudioChannel = new Channel(this);
        }

        /// <summary>The client's calls carry no streams of their own, so this is never raised.</summary>
        public event EventHandler<StreamStateChangedEventArgs> StreamStateChanged { add { } remove { } }

        public Channel AudioChannel { get; }
        /// <summary>The client's calls are audio only.</summary>
        public Channel VideoChannel => null;
        public ContactEndpoint Endpoint => null;

        public void Accept()
        {
            lock (Sdk.Sync)
                Connect();
        }

        /// <summary>
        /// Sdk.Run holds the call under the lock and invokes the callback before returning, so
        /// CompletedSynchronously is true; the SDK's Begin methods return first and call back
        /// later. EndHold here ignores its result and never throws, unlike the SDK's End methods,
        /// which throw when the operation failed.
        /// </summary>
        public IAsyncResult BeginHold(AsyncCallback callback, object state) => Sdk.Run(Hold, callback, state);
        public void EndHold(IAsyncResult result) { }

        public IAsyncResult BeginRetrieve(AsyncCallback callback, object state) => Sdk.Run(Retrieve, callback, state);
        public void EndRetrieve(IAsyncResult result) { }

        public IAsyncResult BeginDisconnect(ModalityDisconnectReason reason, AsyncCallback callback, object state) => Sdk.Run(Hangup, callback, state);
        public void EndDisconnect(IAsyncResult result) { }

        /// <summary>Blind transfer: this call is Transferring, then ended.</summary>
        public IAsyncResult BeginTransfer(Contact contact, TransferOptions options, AsyncCallback callback, object state)
        {
            return Sdk.Run(() => { Change(ModalityState.Transferring); Hangup(); }, callback, state);
        }

        public void EndTransfer(out ModalityState targetState, out IList<string> problems, IAsyncResult result)
        {
            targetState = State;
            problems = new List<string>();
        }

        /// <summary>Consultative transfer: this call is Transferring, then both calls are ended.</summary>
        public IAsyncResult BeginConsultativeTransfer(Conversation other, TransferOptions options, AsyncCallback callback, object state)
        {
            return Sdk.Run(() => { Change(ModalityState.Transferring); Hangup(); other.AV.Hangup(); }, callback, state);
        }

        public void EndConsultativeTransfer(out ModalityState targetState, out IList<string> problems, IAsyncResult result)
        {
            EndTransfer(out targetState, out problems, result);
        }

        /// <summary>A ringing call is accepted, a dialled one answered by the remote party.</summary>
        internal void Connect()
        {
            if (State == ModalityState.Notified || State == ModalityState.Connecting)
                Change(ModalityState.Connected);
        }

        internal void Hold()
        {
            if (State == ModalityState.Connected)
                Change(ModalityState.OnHold);
        }

        internal void Retrieve()
        {
            if (State == ModalityState.OnHold)
                Change(ModalityState.Connected);
        }

        internal void Hangup()
        {
            if (State == ModalityState.Disconnected)
                return;
            Change(ModalityState.Disconnected);
            Sdk.Raise(() => Conversation.Manager.Remove(Conversation));
        }
    }
}

namespace Microsoft.Lync.Model.Extensibility
{
    public enum AutomationModalities { Audio }

    public class Automation
    {
        /// <summary>The user dials the first participant, as the console's call command does.</summary>
        public IAsyncResult BeginStartConversation(AutomationModalities modalities, IEnumerable<string> participants, object contextData, AsyncCallback callback, object state)
        {
            return Sdk.Run(() =>
            {
                LyncClient client = LyncClient.Instance;
                foreach (string uri in participants)
                {
                    client.ConversationManager.Add(client.ContactManager.Get(uri, null), ModalityState.Connecting);
                    break;
                }
            }, callback, state);
        }

        public void EndStartConversation(IAsyncResult result) { }
    }
}
