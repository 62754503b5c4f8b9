/*
 * Each test runs a fresh connector and checks linking up, sign-in and sign-out, letting go and
 * closing. Since each Expect resumes after the message it last found, consecutive Expect calls
 * also fix the order in which the messages must arrive.
 */
using System.Threading;
using Xunit;


namespace Melnoro.BToE.Connector.Tests
{
    /// <summary>Linking up with the client and the service, signing out and in, closing.</summary>
    public class LinkTests
    {
        [Fact]
        public void SettingsFindTheClientAndItsSignInRegisters()
        {
            using ConnectorProcess connector = new ConnectorProcess();
            connector.Send(ConnectorProcess.Settings);
            // With no client signed in yet, the Settings are answered with LC status=0.
            connector.Expect("LC", "status=0");

            connector.Type(ConnectorProcess.Desk);
            connector.Type("signin sip:alice@example.test");
            // Signing in gives LC status=1 and then status=3, both ahead of Register.
            connector.Expect("LC", "status=1");
            connector.Expect("LC", "status=3");
            connector.Expect("Register", "user=sip:alice@example.test", "is_active=1");
        }

        [Fact]
        public void DisabledLetsTheClientGo()
        {
            using ConnectorProcess connector = ConnectorProcess.SignedIn(ConnectorProcess.Settings);
            connector.Send("APP operation=Settings enabled=0 id=btoe lc_outgoing=1");
            // Nothing is sent on letting go: give the connector time to do it.
            Thread.Sleep(2000);
            connector.Type("signout");
            connector.ExpectPrinted("client SignedOut");

            connector.Send(ConnectorProcess.Settings);
            connector.Expect("LC", "status=1");
            // Skipped covers everything from after Register in SignedIn up to this LC, so the
            // sign-out while disabled sent no Unregister.
            Assert.DoesNotContain(connector.Skipped, m => m["operation"] == "Unregister");
        }

        [Fact]
        public void SignOutUnregistersAndSignInRegistersAgain()
        {
            using ConnectorProcess connector = ConnectorProcess.SignedIn(ConnectorProcess.Settings);
            connector.Type("signout");
            // Sign-out sends Unregister first, then LC status=2 followed by status=1.
            connector.Expect("Unregister");
            connector.Expect("LC", "status=2");
            connector.Expect("LC", "status=1");

            connector.Type("signin sip:alice@example.test");
            connector.Expect("LC", "status=3");
            connector.Expect("Register", "user=sip:alice@example.test");
        }

        [Fact]
        public void CloseEndsTheProgram()
        {
            using ConnectorProcess connector = ConnectorProcess.SignedIn(ConnectorProcess.Settings);
            connector.Send("APP operation=Close");
            // Close must end the process with exit code 0 within the 30-second timeout.
            Assert.Equal(0, connector.WaitForExit());
        }
    }
}
