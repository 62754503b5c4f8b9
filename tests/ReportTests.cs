/*
 * Checks that what happens in the client reaches the service as On messages, by typing client
 * commands and waiting for the matching messages. SignedIn types the given device lines before
 * sign-in, so each test starts with that device picked. Tests that expect nothing first use
 * ExpectPrinted to know the client has acted, then Settle, which resends the Settings and returns
 * what arrived ahead of the OnAudioDeviceChanged that this triggers; DoesNotContain checks that
 * list.
 */
using Xunit;


namespace Melnoro.BToE.Connector.Tests
{
    /// <summary>What happens in the Lync client reaches the service.</summary>
    public class ReportTests
    {
        [Fact]
        public void SwitchingToAndFromTheDeskPhoneIsReported()
        {
            using ConnectorProcess connector = ConnectorProcess.SignedIn(ConnectorProcess.Settings, ConnectorProcess.Speakers);
            // Speakers were picked before sign-in, so typing Desk is a switch onto the desk phone
            // and is reported with is_active=1.
            connector.Type(ConnectorProcess.Desk);
            connector.Expect("OnAudioDeviceChanged", "is_active=1");
            connector.Type(ConnectorProcess.Speakers);
            connector.Expect("OnAudioDeviceChanged", "is_active=0");
        }

        [Fact]
        public void TheDeskPhoneIsFoundByPartOfItsIdWhenPickedByHand()
        {
            using ConnectorProcess connector = ConnectorProcess.SignedIn("APP operation=Settings enabled=1 id=BTOE lc_outgoing=1", ConnectorProcess.Speakers);
            connector.Type(ConnectorProcess.Desk);
            connector.Expect("OnAudioDeviceChanged", "is_active=1");
        }

        [Fact]
        public void SwitchingToTheDeskPhoneReplaysLiveCallsAndAwayDropsThem()
        {
            using ConnectorProcess connector = ConnectorProcess.SignedIn(ConnectorProcess.Settings, ConnectorProcess.Speakers);
            connector.Type("incoming sip:bob@example.test");
            connector.Type("connect c1");
            connector.Type("incoming sip:carol@example.test");
            connector.Type("call sip:dave@example.test");
            // Waiting for c3 to print makes sure all three calls exist before the switch.
            connector.ExpectPrinted("c3 Connecting");

            connector.Type(ConnectorProcess.Desk);
            connector.Expect("OnAudioDeviceChanged", "is_active=1");
            // Each live call is replayed by its state in id order: the connected c1 as
            // OnConnecting then OnConnected, the ringing c2 as OnNotified, the dialling c3 as
            // OnConnecting.
            connector.Expect("OnConnecting", "conversationId=c1", "uri=sip:bob@example.test");
            connector.Expect("OnConnected", "conversationId=c1");
            connector.Expect("OnNotified", "conversationId=c2", "uri=sip:carol@example.test");
            connector.Expect("OnConnecting", "conversationId=c3", "uri=sip:dave@example.test");

            connector.Type(ConnectorProcess.Speakers);
            connector.Expect("OnAudioDeviceChanged", "is_active=0");
            // Leaving the desk phone sends OnDisconnected for each of the three replayed calls, in
            // the same order.
            connector.Expect("OnDisconnected", "conversationId=c1");
            connector.Expect("OnDisconnected", "conversationId=c2");
            connector.Expect("OnDisconnected", "conversationId=c3");
        }

        [Fact]
        public void AnIncomingCallIsReportedThroughItsStates()
        {
            using ConnectorProcess connector = ConnectorProcess.SignedIn(ConnectorProcess.Settings, ConnectorProcess.Desk);
            connector.Type("incoming sip:bob@example.test Bob Smith");
            // The words after the URI on the incoming line become displayName.
            connector.Expect("OnNotified", "conversationId=c1", "uri=sip:bob@example.test", "displayName=Bob Smith");
            connector.Type("connect c1");
            connector.Expect("OnConnected", "conversationId=c1");
            connector.Type("hold c1");
            connector.Expect("OnHold", "conversationId=c1");
            connector.Type("hangup c1");
            connector.Expect("OnDisconnected", "conversationId=c1");
        }

        [Fact]
        public void ARingingCallIsNotReportedWhileTheDeskPhoneIsNotActive()
        {
            using ConnectorProcess connector = ConnectorProcess.SignedIn(ConnectorProcess.Settings, ConnectorProcess.Speakers);
            connector.Type("incoming sip:bob@example.test");
            // The call rings while Speakers are active; Settle then shows no OnNotified was sent
            // for it.
            connector.ExpectPrinted("c1 Notified");
            Assert.DoesNotContain(connector.Settle(), m => m["operation"] == "OnNotified");
        }

        [Fact]
        public void AnOutgoingCallIsReportedAtTheDialWithLcOutgoing1()
        {
            using ConnectorProcess connector = ConnectorProcess.SignedIn(ConnectorProcess.Settings, ConnectorProcess.Desk);
            connector.Type("call sip:bob@example.test");
            // With lc_outgoing=1 the dial itself is reported as OnConnecting, and the answer
            // follows as OnConnected.
            connector.Expect("OnConnecting", "conversationId=c1", "uri=sip:bob@example.test");
            connector.Type("connect c1");
            connector.Expect("OnConnected", "conversationId=c1");
        }

        [Fact]
        public void AnOutgoingCallIsReportedAtTheAnswerWithLcOutgoing0()
        {
            using ConnectorProcess connector = ConnectorProcess.SignedIn("APP operation=Settings enabled=1 id=btoe lc_outgoing=0", ConnectorProcess.Desk);
            connector.Type("call sip:bob@example.test");
            connector.ExpectPrinted("c1 Connecting");
            // With lc_outgoing=0 nothing is sent at the dial, as Settle shows.
            Assert.DoesNotContain(connector.Settle(), m => m["operation"] == "OnConnecting");

            connector.Type("connect c1");
            // When the far end answers, OnConnecting and OnConnected are both sent, in that order.
            connector.Expect("OnConnecting", "conversationId=c1", "uri=sip:bob@example.test");
            connector.Expect("OnConnected", "conversationId=c1");
        }

        [Fact]
        public void AnOutgoingCallIsNotReportedWithLcOutgoing2()
        {
            using ConnectorProcess connector = ConnectorProcess.SignedIn("APP operation=Settings enabled=1 id=btoe lc_outgoing=2", ConnectorProcess.Desk);
            connector.Type("call sip:bob@example.test");
            connector.Type("connect c1");
            connector.ExpectPrinted("c1 Connected");
            // With lc_outgoing=2 neither the dial nor the answer is sent.
            Assert.DoesNotContain(connector.Settle(), m => m["operation"] == "OnConnecting" || m["operation"] == "OnConnected");
        }

        [Fact]
        public void AReplacedPartyIsReportedAsAContactChange()
        {
            using ConnectorProcess connector = ConnectorProcess.SignedIn(ConnectorProcess.Settings, ConnectorProcess.Desk);
            connector.Type("incoming sip:bob@example.test Bob Smith");
            connector.Type("connect c1");
            connector.Expect("OnConnected", "conversationId=c1");
            // The replace line names the call, the new party and who referred it.
            connector.Type("replace c1 sip:carol@example.test sip:bob@example.test");
            // The replace line carries no display name, so displayName falls back to the new
            // party's URI.
            connector.Expect("OnContactChanged", "conversationId=c1", "prevUri=sip:bob@example.test", "uri=sip:carol@example.test",
                             "referredBy=sip:bob@example.test", "displayName=sip:carol@example.test");
        }
    }
}
