using Xunit;


namespace Melnoro.BToE.Connector.Tests
{
    /// <summary>The phone's requests act on the Lync client's calls.</summary>
    public class RequestTests
    {
        static ConnectorProcess WithDeskPhone()
        {
            // Speakers and then Desk are typed before sign-in, so the desk phone is the active
            // device once the test starts.
            return ConnectorProcess.SignedIn(ConnectorProcess.Settings, ConnectorProcess.Speakers, ConnectorProcess.Desk);
        }

        /// <summary>c1, a call from Bob, connected.</summary>
        static ConnectorProcess WithConnectedCall()
        {
            ConnectorProcess connector = WithDeskPhone();
            connector.Type("incoming sip:bob@example.test Bob Smith");
            connector.Type("connect c1");
            // Waiting for OnConnected makes sure c1 has been reported before the caller sends
            // requests about it.
            connector.Expect("OnConnected", "conversationId=c1");
            return connector;
        }

        [Fact]
        public void CallPlacesALyncCallOnTheDeskPhone()
        {
            using ConnectorProcess connector = ConnectorProcess.SignedIn(ConnectorProcess.Settings, ConnectorProcess.Desk, ConnectorProcess.Speakers);
            connector.Send("BTOE event=Call param=sip:bob@example.test call_id=7");
            // Call opens conversation c1 to the URI in param, and the call_id given comes back
            // with it.
            connector.Expect("OnConnecting", "conversationId=c1", "uri=sip:bob@example.test", "call_id=7");
            // Placing the call switches the client to the desk device; the hangup below is
            // followed by a switch back to spk.
            connector.ExpectPrinted("device btoe");
            connector.Type("connect c1");
            connector.Expect("OnConnected", "conversationId=c1", "call_id=7");
            connector.Type("hangup c1");
            connector.Expect("OnDisconnected", "conversationId=c1");
            connector.ExpectPrinted("device spk");
        }

        [Fact]
        public void ConnectJoinsTheConnectedCall()
        {
            using ConnectorProcess connector = WithConnectedCall();
            connector.Send("BTOE event=Connect call_id=8 param=sip:phone@example.test");
            // The joined conversation's id is taken from its OnConnecting rather than assumed, and
            // it must differ from c1.
            string joined = connector.Expect("OnConnecting", "call_id=8", "uri=sip:phone@example.test")["conversationId"];
            Assert.NotEqual("c1", joined);
            connector.Expect("OnConnected", "conversationId=" + joined, "call_id=8");
            // After the join, c1 is reported again as OnNotified carrying replaces= with the
            // joined id.
            connector.Expect("OnNotified", "conversationId=c1", "replaces=" + joined);
        }

        [Fact]
        public void ConnectWithoutAConnectedCallEndsAtOnce()
        {
            using ConnectorProcess connector = WithDeskPhone();
            connector.Send("BTOE event=Connect call_id=8 param=sip:phone@example.test");
            string joined = connector.Expect("OnConnecting", "call_id=8")["conversationId"];
            // With no connected call, the joined conversation is reported as OnConnecting and then
            // at once OnDisconnected with the same call_id.
            connector.Expect("OnDisconnected", "conversationId=" + joined, "call_id=8");
        }

        [Fact]
        public void AnswerAcceptsARingingCall()
        {
            using ConnectorProcess connector = WithDeskPhone();
            connector.Type("incoming sip:bob@example.test");
            connector.Expect("OnNotified", "conversationId=c1");
            // An Answer naming a ringing call accepts it; param is left empty.
            connector.Send("BTOE event=Answer conversationId=c1 param=");
            connector.ExpectPrinted("c1 Connected");
            connector.Expect("OnConnected", "conversationId=c1");
        }

        [Fact]
        public void AnswerResumesAHeldCall()
        {
            using ConnectorProcess connector = WithConnectedCall();
            connector.Type("hold c1");
            connector.ExpectPrinted("c1 OnHold");
            // The same Answer on a held call resumes it instead.
            connector.Send("BTOE event=Answer conversationId=c1 param=");
            connector.ExpectPrinted("c1 Connected");
        }

        [Fact]
        public void AnAnswerAheadOfTheCallIsKeptForTheNextIncomingCall()
        {
            using ConnectorProcess connector = WithDeskPhone();
            connector.Type("incoming sip:carol@example.test");
            connector.ExpectPrinted("c1 Notified");
            // This Answer names c2 before any c2 exists; Settle makes sure the connector has taken
            // it in before the next call is typed.
            connector.Send("BTOE event=Answer conversationId=c2 param=");
            connector.Settle();
            connector.Type("incoming sip:bob@example.test");
            // The next incoming call gets id c2 and is connected by the kept Answer.
            connector.ExpectPrinted("c2 Connected");

            // An Answer with no id takes whichever call comes in next.
            connector.Send("BTOE event=Answer conversationId= param=");
            // Settle again orders the empty-id Answer ahead of Dave's call, which becomes c3 and
            // is connected.
            connector.Settle();
            connector.Type("incoming sip:dave@example.test");
            connector.ExpectPrinted("c3 Connected");
        }

        [Fact]
        public void HoldAndResumeAskedForByTheServiceAreNotEchoed()
        {
            using ConnectorProcess connector = WithConnectedCall();
            // param=1 holds the call and param=0 resumes it.
            connector.Send("BTOE event=Hold conversationId=c1 param=1");
            connector.ExpectPrinted("c1 OnHold");
            connector.Send("BTOE event=Hold conversationId=c1 param=0");
            connector.ExpectPrinted("c1 Connected");
            // Changes the service asked for are not reported back, so neither OnHold nor
            // OnConnected shows up in what Settle returns.
            Assert.DoesNotContain(connector.Settle(), m => m["operation"] == "OnHold" || m["operation"] == "OnConnected");
        }

        [Fact]
        public void AResumeTypedInTheClientIsReportedAsUnhold()
        {
            using ConnectorProcess connector = WithConnectedCall();
            connector.Type("hold c1");
            connector.Expect("OnHold", "conversationId=c1");
            connector.Type("resume c1");
            // A resume typed in the client is reported as OnConnected with call_id=unhold, unlike
            // the one the service asked for above.
            connector.Expect("OnConnected", "conversationId=c1", "call_id=unhold");
        }

        [Fact]
        public void TransferHandsOneCallToTheOther()
        {
            using ConnectorProcess connector = WithConnectedCall();
            connector.Type("incoming sip:carol@example.test");
            connector.Type("connect c2");
            connector.Expect("OnConnected", "conversationId=c2");
            // param names the conversation c1 is handed to; afterwards c1 is transferring and c2
            // is removed.
            connector.Send("BTOE event=Transfer conversationId=c1 param=c2");
            connector.ExpectPrinted("c1 Transferring");
            connector.ExpectPrinted("c2 removed");
        }

        [Fact]
        public void TransferToAnUntrackedCallIsSkipped()
        {
            using ConnectorProcess connector = WithConnectedCall();
            connector.Send("BTOE event=Transfer conversationId=c1 param=c9");
            // c9 is not a call the connector follows, so no OnTransferring is sent.
            Assert.DoesNotContain(connector.Settle(), m => m["operation"] == "OnTransferring");
        }

        [Fact]
        public void ForwardTransfersTheCallToAUri()
        {
            using ConnectorProcess connector = WithConnectedCall();
            // Forward takes a URI in param and transfers c1 to it; c1 is then removed.
            connector.Send("BTOE event=Forward conversationId=c1 param=sip:carol@example.test");
            connector.ExpectPrinted("c1 Transferring");
            connector.ExpectPrinted("c1 removed");
        }

        [Fact]
        public void ForwardToWhatIsNoContactIsSkipped()
        {
            using ConnectorProcess connector = WithConnectedCall();
            // A bare name such as carol is not taken as a forward target, and Settle shows no
            // OnTransferring.
            connector.Send("BTOE event=Forward conversationId=c1 param=carol");
            Assert.DoesNotContain(connector.Settle(), m => m["operation"] == "OnTransferring");
        }

        [Fact]
        public void DropEndsTheCall()
        {
            using ConnectorProcess connector = WithConnectedCall();
            connector.Send("BTOE event=Drop conversationId=c1 param=");
            connector.ExpectPrinted("c1 Disconnected");
            connector.Expect("OnDisconnected", "conversationId=c1");
        }

        [Fact]
        public void DropIsIgnoredWhileTheDeskPhoneIsNotActive()
        {
            using ConnectorProcess connector = WithConnectedCall();
            connector.Type(ConnectorProcess.Speakers);
            connector.Expect("OnAudioDeviceChanged", "is_active=0");
            // Switching to Speakers already reported c1 as disconnected, so the Drop below must
            // not produce another OnDisconnected.
            connector.Expect("OnDisconnected", "conversationId=c1");
            connector.Send("BTOE event=Drop conversationId=c1 param=");
            Assert.DoesNotContain(connector.Settle(), m => m["operation"] == "OnDisconnected");
        }

        [Fact]
        public void CompletedElsewhereWithNoSuchCallClearsTheServicesRecord()
        {
            using ConnectorProcess connector = WithDeskPhone();
            connector.Send("BTOE event=CompletedElsewhere conversationId=x param=sip:bob@example.test call_id=9");
            // Neither the id x nor the inviter Bob matches a call, so the connector answers with
            // OnDisconnected, echoing conversationId and call_id.
            connector.Expect("OnDisconnected", "conversationId=x", "call_id=9");
        }

        [Fact]
        public void CompletedElsewhereFindsTheCallByIdOrByInviter()
        {
            using ConnectorProcess connector = WithDeskPhone();
            connector.Type("incoming sip:bob@example.test");
            connector.Expect("OnNotified", "conversationId=c1");
            // The first request matches c1 by its id and the second matches it by inviter URI;
            // neither sends OnDisconnected.
            connector.Send("BTOE event=CompletedElsewhere conversationId=c1 param= call_id=9");
            connector.Send("BTOE event=CompletedElsewhere conversationId=x param=sip:bob@example.test call_id=9");
            Assert.DoesNotContain(connector.Settle(), m => m["operation"] == "OnDisconnected");

            connector.Send("BTOE event=CompletedElsewhere conversationId=x param=sip:carol@example.test call_id=9");
            // Carol matches no call, so this time OnDisconnected comes back for x with call_id=9.
            connector.Expect("OnDisconnected", "conversationId=x", "call_id=9");
        }
    }
}
