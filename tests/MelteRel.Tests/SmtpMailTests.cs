/*
 * Sends mail through SmtpMail to a netDumbster SimpleSmtpServer on a free local port. One test
 * checks that the received message has the subject, body and fixed sender. The other checks that
 * an empty subject or a null body sends nothing and leaves SendSuccessed false.
 */
using MelteRel.Net;
using netDumbster.smtp;
using Xunit;

namespace MelteRel.Tests
{
    public class SmtpMailTests
    {
        [Fact]
        public void SendsTheReportToTheServerAndDisposes()
        {
            // FreePort frees the port again before returning it, so the SMTP server can bind to
            // it.
            int port = TestHttpServer.FreePort();
            using (SimpleSmtpServer server = SimpleSmtpServer.Start(port))
            {
                SmtpMail mail = new SmtpMail("127.0.0.1", port);

                mail.AnsySendDefaultMail("Report 1", "line one\nline two");

                // Checked right after the call returns, so the send has finished by then.
                Assert.True(mail.SendSuccessed);
                SmtpMessage message = Assert.Single(server.ReceivedEmail);
                Assert.Equal("Report 1", message.Subject);
                Assert.Contains("line one", message.MessageParts[0].BodyData);
                // The sender address is set by SmtpMail itself, not passed in.
                Assert.Equal("reports@mail.example", message.FromAddress.Address);
                mail.Dispose();
            }
        }

        [Fact]
        public void EmptySubjectOrBodySendsNothing()
        {
            int port = TestHttpServer.FreePort();
            using (SimpleSmtpServer server = SimpleSmtpServer.Start(port))
            {
                SmtpMail mail = new SmtpMail("127.0.0.1", port);

                mail.AnsySendDefaultMail("", "body");
                // A null body and an empty subject each make the call send nothing.
                mail.AnsySendDefaultMail("Report", null);

                Assert.False(mail.SendSuccessed);
                Assert.Empty(server.ReceivedEmail);
            }
        }
    }
}
