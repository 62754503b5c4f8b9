// Stand-in for the Lync client and the parts of its SDK (Microsoft.Lync.Model, Microsoft.Office.Uc) that the
// connector uses: no registry serves the SDK and the client does not run here. A person drives the client by
// lines on the program's standard input (ClientConsole), and every change it makes is printed on standard
// output once the SDK's handlers have run.
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Lync.Model.Conversation;
using Microsoft.Office.Uc;

namespace Microsoft.Lync.Model
{
    public enum ClientState { Invalid, Uninitialized, SignedOut, SigningIn, SignedIn, SigningOut, ShuttingDown }

    public enum ContactInformationType { DisplayName, Email, ContactEndpoints }

    public class LyncClientException : Exception
    {
        public LyncClientException(string message) : base(message) { }
    }

    public class ClientNotFoundException : LyncClientException
    {
        public ClientNotFoundException() : base("The Lync client is not running") { }
    }

    public class OperationException : LyncClientException
    {
        public OperationException(string message) : base(message) { }
    }

    public class ClientStateChangedEventArgs : EventArgs
    {
        internal ClientStateChangedEventArgs(ClientState oldState, ClientState newState)
        {
            OldState = oldState;
            NewState = newState;
        }

        public ClientState OldState { get; }
        public ClientState NewState { get; }
        public int StatusCode => 0;
    }

    public class LyncClient : ILyncClient
    {
        internal static readonly LyncClient Instance = new LyncClient();
        static readonly Extensibility.Automation automation = new Extensibility.Automation();
        bool running;

        static LyncClient()
        {
            ClientConsole.Start();
        }

        public event EventHandler<ClientStateChangedEventArgs> StateChanged;

        public ClientState State { get; private set; } = ClientState.SignedOut;
        public string Uri { get; private set; }
        public object InnerObject => this;
        public DeviceManager DeviceManager { get; } = new DeviceManager();
        public ConversationManager ConversationManager { get; } = new ConversationManager();
        public ContactManager ContactManager { get; } = new ContactManager();

        /// <summary>Throws ClientNotFoundException until the first sign-in has started the client.</summary>
        public static LyncClient GetClient(bool inSideBySide)
        {
            lock (Sdk.Sync)
            {
                if (!Instance.running)
                    throw new ClientNotFoundException();
                return Instance;
            }
        }

        public static Extensibility.Automation GetAutomation()
        {
            return automation;
        }

        internal void SignIn(string uri)
        {
            running = true;
            Uri = uri;
            ChangeState(ClientState.SigningIn);
            ChangeState(ClientState.SignedIn);
        }

        internal void SignOut()
        {
            ChangeState(ClientState.SigningOut);
            ChangeState(ClientState.SignedOut);
        }

        void ChangeState(ClientState state)
        {
            ClientStateChangedEventArgs args = new ClientStateChangedEventArgs(State, state);
            State = state;
            StateChanged?.Invoke(this, args);
            Console.WriteLine("client {0} {1}", state, Uri);
        }
    }

    public class Contact
    {
        internal Contact(string uri)
        {
            Uri = uri;
            DisplayName = uri;
        }

        public string Uri { get; }
        internal string DisplayName { get; set; }

        public object GetContactInformation(ContactInformationType type)
        {
            return type == ContactInformationType.DisplayName ? DisplayName : null;
        }
    }

    public class ContactEndpoint
    {
        public string DisplayName { get; internal set; }
        public string Type { get; internal set; }
        public string Uri { get; internal set; }
    }

    public class ContactManager
    {
        readonly Dictionary<string, Contact> contacts = new Dictionary<string, Contact>();

        /// <summary>A contact for a sip: or tel: URI, null for anything else.</summary>
        public Contact GetContactByUri(string uri)
        {
            if (uri == null || !(uri.StartsWith("sip:") || uri.StartsWith("tel:")))
                return null;
            lock (Sdk.Sync)
                return Get(uri, null);
        }

        /// <summary>The one contact for a URI; a name given renames it.</summary>
        internal Contact Get(string uri, string displayName)
        {
            if (!contacts.TryGetValue(uri, out Contact contact))
                contacts[uri] = contact = new Contact(uri);
            if (!string.IsNullOrEmpty(displayName))
                contact.DisplayName = displayName;
            return contact;
        }
    }

    /// <summary>Properties by key; a key that is not set answers null.</summary>
    public class PropertyTable<TKey>
    {
        readonly Dictionary<TKey, object> values = new Dictionary<TKey, object>();

        public object this[TKey key]
        {
            get { return values.TryGetValue(key, out object value) ? value : null; }
            internal set { values[key] = value; }
        }
    }

    /// <summary>
    /// What every part of the client shares: one lock for every command and SDK call, so that the client's
    /// state changes one at a time, and the events held back while ConversationAdded runs.
    /// </summary>
    internal static class Sdk
    {
        internal static readonly object Sync = new object();
        static Queue<Action> deferred;

        /// <summary>Makes a change and raises its event now, or after ConversationAdded when inside it.</summary>
        internal static void Raise(Action change)
        {
            if (deferred != null)
                deferred.Enqueue(change);
            else
                change();
        }

        /// <summary>Raises the added event, then the first change and those its handlers made, in order.</summary>
        internal static void Added(Action raiseAdded, Action first)
        {
            deferred = new Queue<Action>();
            deferred.Enqueue(first);
            try
            {
                raiseAdded();
            }
            finally
            {
                Queue<Action> changes = deferred;
                deferred = null;
                while (changes.Count > 0)
                    changes.Dequeue()();
            }
        }

        /// <summary>Carries out an asynchronous SDK call at once, then calls its callback.</summary>
        internal static IAsyncResult Run(Action action, AsyncCallback callback, object state)
        {
            lock (Sync)
                action();
            IAsyncResult result = new Completed(state);
            callback?.Invoke(result);
            return result;
        }

        sealed class Completed : IAsyncResult
        {
            internal Completed(object state)
            {
                AsyncState = state;
            }

            public object AsyncState { get; }
            public WaitHandle AsyncWaitHandle { get; } = new ManualResetEvent(true);
            public bool CompletedSynchronously => true;
            public bool IsCompleted => true;
        }
    }

    /// <summary>
    /// The person at the client: one command a line on standard input, read from the moment the connector
    /// first looks for the client.
    /// </summary>
    internal static class ClientConsole
    {
        internal static void Start()
        {
            new Thread(Read) { IsBackground = true, Name = "Lync client console" }.Start();
        }

        static void Read()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                try
                {
                    lock (Sdk.Sync)
                        Execute(words);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error: {0}", ex.Message);
                }
            }
        }

        static void Execute(string[] words)
        {
            LyncClient client = LyncClient.Instance;
            string rest = words.Length > 2 ? string.Join(" ", words, 2, words.Length - 2) : null;
            switch (words[0])
            {
                case "signin":
                    client.SignIn(words[1]);
                    break;
                case "signout":
                    client.SignOut();
                    break;
                case "device":
                    client.DeviceManager.Pick(words[1], rest);
                    break;
                case "incoming":
                    client.ConversationManager.Add(client.ContactManager.Get(words[1], rest), ModalityState.Notified);
                    break;
                case "call":
                    client.ConversationManager.Add(client.ContactManager.Get(words[1], null), ModalityState.Connecting);
                    break;
                case "connect":
                    Find(client, words[1]).Connect();
                    break;
                case "hold":
                    Find(client, words[1]).Hold();
                    break;
                case "resume":
                    Find(client, words[1]).Retrieve();
                    break;
                case "hangup":
                    Find(client, words[1]).Hangup();
                    break;
                case "replace":
                    Find(client, words[1]).Conversation.Replace(client.ContactManager.Get(words[2], null), words.Length > 3 ? words[3] : null);
                    break;
                default:
                    Console.WriteLine("commands: signin URI, signout, device ID [NAME], incoming URI [NAME], call URI, connect CONV, hold CONV, resume CONV, hangup CONV, replace CONV URI [REFERREDBY]");
                    break;
            }
        }

        static Conversation.AudioVideo.AVModality Find(LyncClient client, string conversationId)
        {
            Conversation.Conversation conversation = client.ConversationManager.Find(conversationId);
            if (conversation == null)
                throw new ArgumentException("no conversation " + conversationId);
            return conversation.AV;
        }
    }
}
