/*
 * Runs the SendSmtpMail program end to end in a child dotnet process and judges it by its exit
 * code, by the .eml files the mail stub leaves under stubs/run/outbox, and by what the tag file
 * holds afterwards. Each send test writes a temporary tag file of from/to/subject/body tags,
 * passes its path through Send or Run, then checks the results. A GUID in each subject lets Outbox
 * find that test's message even when the outbox holds mail from other tests. The last test calls
 * SmtpImpl.ExtractScope directly instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace SendSmtpMailTests
{
    /// <summary>
    /// Runs SendSmtpMail.dll as the host does, against stubs/mailhost.js (started by test.sh).
    /// </summary>
    public class SendSmtpMailTests
    {
        const string Scope = "https://outlook.office.com/SMTP.Send";

        /// <summary>
        /// Resolved once, when the class is first used, so every path under stubs is built from the
        /// same root.
        /// </summary>
        static readonly string Root = FindRoot(AppContext.BaseDirectory);

        static string FindRoot(string dir)
        {
            // Walks up one directory at a time until one holds stubs/mailhost.js. If no ancestor
            // has it, the parent becomes null and Path.Combine throws, so the class cannot
            // initialize.
            return File.Exists(Path.Combine(dir, "stubs", "mailhost.js")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));
        }

        static string WriteTagFile(string from, string to, string subject, string body)
        {
            string TagFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            // A null sender leaves out the From tag entirely rather than writing an empty one,
            // which the no-sender case relies on.
            string Contents = (from == null ? "" : "<PdmSmtpFrom>" + from + "</PdmSmtpFrom>\n")
                + "<PdmSmtpTo>" + to + "</PdmSmtpTo>\n<PdmSmtpSubject>" + subject + "</PdmSmtpSubject>\n"
                + "<PdmSmtpBody>" + body + "</PdmSmtpBody>\n";
            File.WriteAllText(TagFile, Contents);
            return TagFile;
        }

        static int Run(string certFile, params string[] args)
        {
            var Start = new ProcessStartInfo("dotnet") { UseShellExecute = false };
            // ArgumentList passes each value as its own argument, so values with spaces need no
            // quoting.
            Start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SendSmtpMail.dll"));
            foreach (string Arg in args)
            {
                Start.ArgumentList.Add(Arg);
            }
            // With no certificate given, the child uses stubs/run/cert.pem to verify TLS.
            Start.Environment["SSL_CERT_FILE"] = certFile ?? Path.Combine(Root, "stubs", "run", "cert.pem");
            Start.Environment["HTTPS_PROXY"] = "http://127.0.0.1:3128";
            using (Process Proc = Process.Start(Start))
            {
                // Blocks until the child exits, so the outbox and the tag file are final when the
                // caller reads them.
                Proc.WaitForExit();
                return Proc.ExitCode;
            }
        }

        static int Send(string username, string password, string ClientID, string TenantID, string TagFile, string certFile = null)
        {
            // The program's arguments are host, port, username, password, client ID, tenant ID,
            // scope and tag file. The scope becomes "NULL" with the client ID so that password
            // sign-in gets no scope.
            return Run(certFile, "localhost", "2587", username, password, ClientID, TenantID, ClientID == "NULL" ? "NULL" : Scope, TagFile);
        }

        static string[] Outbox(string subject)
        {
            return Directory.GetFiles(Path.Combine(Root, "stubs", "run", "outbox"))
                .Where(f => File.ReadAllText(f).Contains("Subject: " + subject)).ToArray();
        }

        [Fact]
        public void PasswordSignInSendsHtmlMailAndLeavesTagFile()
        {
            string Subject = "Password " + Guid.NewGuid();
            string TagFile = WriteTagFile("from@example.com", "to@example.com", Subject, "<p>one</p>\n<p>two</p>");
            string Before = File.ReadAllText(TagFile);

            Assert.Equal(0, Send("user@example.com", "secret", "NULL", "NULL", TagFile));

            // The GUID subject means exactly one message should match.
            string Eml = Assert.Single(Outbox(Subject));
            // The stub puts the SASL mechanism it saw at the end of the file name.
            Assert.Matches("-(PLAIN|LOGIN)\\.eml$", Eml);
            string Mail = File.ReadAllText(Eml);
            Assert.Contains("From: Sender Name <from@example.com>", Mail);
            Assert.Contains("To: Recipient Name <to@example.com>", Mail);
            Assert.Contains("Content-Type: text/html", Mail);
            // The line endings are normalized because the mail is stored with CRLF line breaks.
            Assert.Contains("<p>one</p>\n<p>two</p>", Mail.Replace("\r\n", "\n"));
            // A successful send must leave the tag file as it was.
            Assert.Equal(Before, File.ReadAllText(TagFile));
        }

        [Fact]
        public void OAuthSignInSendsThroughXOAuth2()
        {
            string Subject = "OAuth " + Guid.NewGuid();
            string TagFile = WriteTagFile("from@example.com", "to@example.com", Subject, "<p>token</p>");

            Assert.Equal(0, Send("user@example.com", "secret", Guid.NewGuid().ToString(), Guid.NewGuid().ToString(), TagFile));

            Assert.EndsWith("-XOAUTH2.eml", Assert.Single(Outbox(Subject)));
        }

        [Fact]
        public void BadArgumentsAndMissingFileReturnTheirCodes()
        {
            // The exit code is the low byte of -1 and -25.
            Assert.Equal(256 - 1, Run(null, "localhost", "2587", "user@example.com", "secret", "NULL", "NULL", "NULL"));
            // The earlier Run call gives seven program arguments instead of eight. Here a tag file
            // that does not exist gives its own code.
            Assert.Equal(256 - 25, Send("user@example.com", "secret", "NULL", "NULL", Path.Combine(Root, "no-such-file.txt")));
        }

        [Fact]
        public void ConnectFailuresReturnTheirCodeAndWriteTheError()
        {
            string TagFile = WriteTagFile("from@example.com", "to@example.com", "Connect", "<p>x</p>");
            Assert.Equal(256 - 15, Send("user@example.com", "wrong", "NULL", "NULL", TagFile));
            // The anchored pattern shows that on failure the whole tag file is replaced by one
            // PdmSmtpError element.
            Assert.Matches("^<PdmSmtpError>.*Invalid username or password.*</PdmSmtpError>$", File.ReadAllText(TagFile));

            string NoStandInCert = Path.GetTempFileName();
            // GetTempFileName creates an empty file, so the child has no certificate to check the
            // server against and fails with a different code.
            Assert.Equal(256 - 11, Send("user@example.com", "secret", "NULL", "NULL", TagFile, NoStandInCert));

            Assert.Equal(256 - 15, Send("user@example.com", "wrong", Guid.NewGuid().ToString(), Guid.NewGuid().ToString(), TagFile));
            // With OAuth, the same exit code carries the error text from the token service.
            Assert.Matches("^<PdmSmtpError>AADSTS50126: Error validating credentials due to invalid username or password.</PdmSmtpError>$", File.ReadAllText(TagFile));
        }

        [Fact]
        public void SendFailuresReturnTheirCodeAndWriteTheError()
        {
            string TagFile = WriteTagFile("from@example.com", "someone@elsewhere.org", "Relay", "<p>x</p>");
            // A recipient outside the accepted domain is refused at send time, not at connect.
            Assert.Equal(256 - 23, Send("user@example.com", "secret", "NULL", "NULL", TagFile));
            Assert.Matches("^<PdmSmtpError>.*Relaying denied.*</PdmSmtpError>$", File.ReadAllText(TagFile));

            TagFile = WriteTagFile(null, "to@example.com", "No sender", "<p>x</p>");
            Assert.Equal(256 - 16, Send("user@example.com", "secret", "NULL", "NULL", TagFile));
        }

        [Fact]
        public void ExtractScopeSplitsOnCommasAndDropsSpaces()
        {
            var SI = new SmtpImplNS.SmtpImpl();
            // Spaces are removed everywhere, not only trimmed, and empty entries between commas
            // are kept. An empty input gives null rather than an empty array.
            Assert.Equal(new[] { "ab", "c", "", "d" }, SI.ExtractScope(" a b, c ,,d"));
            Assert.Null(SI.ExtractScope(""));
            Assert.Equal(new[] { "x" }, SI.ExtractScope("x"));
        }
    }
}
