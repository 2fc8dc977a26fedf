/*
 * Wraps a MailKit SmtpClient that ConnectMail creates and SendMail reuses, so ConnectMail must
 * return 0 before SendMail is called. ConnectMail opens a STARTTLS connection and then
 * authenticates in one of two ways: with an OAuth2 token that MSAL obtains from a username and
 * password, or with the plain credentials. Each caught exception type becomes its own negative
 * return code, and its message is handed back through the ref parameter instead of being thrown.
 * ExtractScope turns comma-separated scope text into the array MSAL expects.
 */
using System;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using Microsoft.Identity.Client;

namespace SmtpImplNS
{
    public class SmtpImpl
    {
        /// <summary>
        /// Replaced on every ConnectMail call and read by SendMail. Until ConnectMail runs it is
        /// null, and SendMail then fails with a NullReferenceException that ends in code -24.
        /// </summary>
        SmtpClient smtpClient;

        /// <summary>
        /// Splits on commas and strips every space from each piece, so "a, b c" gives ["a", "bc"].
        /// Empty pieces, as from "a,,b", are kept as empty strings. An empty input returns null
        /// rather than an empty array, and a null input throws, so callers pass an empty string
        /// when there are no scopes.
        /// </summary>
        public string[] ExtractScope(string SmtpScopeInput)
        {
            string[] SmtpScope = null;
            if (SmtpScopeInput.Length == 0)
            {
                return SmtpScope;
            }
            else
            {
                // 문자열에 쉼표가 포함되는 경우 그렇지 않은 경우를 구분해서 Scope을 추출
                if (SmtpScopeInput.IndexOf(',') == -1)
                {
                    SmtpScope = new string[] { SmtpScopeInput };
                }
                else
                {
                    SmtpScope = SmtpScopeInput.Split(new char[] { ',' });
                }

                // 각 Scope의 공백 제거
                int LenScopeArray = SmtpScope.Length;
                for (int n = 0; n < LenScopeArray; n++)
                {
                    SmtpScope.SetValue(SmtpScope[n].Replace(" ", ""), n);
                }
                return SmtpScope;
            }
        }

        public int ConnectMail(string host, int port, string username, string password, string ClientID, string TenantID, string SmtpScope, ref string ExMessage)
        {
            // Catch order matters: ArgumentOutOfRangeException and ArgumentNullException derive
            // from ArgumentException, and ObjectDisposedException derives from
            // InvalidOperationException, so each is caught before its base to keep its own code
            // reachable.
            try
            {
                this.smtpClient = new SmtpClient();
                // STARTTLS is requested whatever the port number.
                this.smtpClient.Connect(host, port, SecureSocketOptions.StartTls);
                if (this.smtpClient.IsConnected == false)
                {
                    // Codes -2 and -3 leave ExMessage as the caller passed it.
                    return -2;
                }

                // 지원하는 인증 방식 리스트 읽기 
                bool SupportXOAUTH2 = false;
                // These are the mechanisms the server advertised after connecting. The name is
                // matched exactly and case-sensitively.
                foreach (string SaslM in this.smtpClient.AuthenticationMechanisms)
                {
                    if (SaslM == "XOAUTH2")
                    {
                        SupportXOAUTH2 = true;
                    }
                }

                // ClientID가 Input으로 들어왔을 경우 지원하는 인증방식을 통한 인증 방식 채택
                if ((!string.IsNullOrEmpty(ClientID)) & (SupportXOAUTH2 == true))
                {
                    var options = new PublicClientApplicationOptions
                    {
                        ClientId = ClientID,
                    };
                    options.TenantId = TenantID;
                    var publicClientApp = PublicClientApplicationBuilder.CreateWithApplicationOptions(options)
                            .WithDefaultRedirectUri()
                            .Build();
                    // With an empty scope string this is null.
                    string[] scopes = ExtractScope(SmtpScope);
                    var authResult = publicClientApp.AcquireTokenByUsernamePassword(scopes, username, password).ExecuteAsync().GetAwaiter().GetResult();
                    // GetResult blocks until the token arrives and throws MSAL's own exception. The SASL
                    // user is the account name returned with the token, not the username argument.
                    var oauth2 = new SaslMechanismOAuth2(authResult.Account.Username, authResult.AccessToken);
                    this.smtpClient.Authenticate(oauth2);
                    if (this.smtpClient.IsAuthenticated == false)
                    {
                       return -3;
                    }
                }
                // ClientID가 Input으로 들어오지 않았을 경우 서버가 지원하는 인증방식을 통한 인증 방식 채택
                else
                {
                    // MailKit picks the mechanism from those the server advertised.
                    this.smtpClient.Authenticate(username, password);
                    if (this.smtpClient.IsAuthenticated == false)
                    {
                        return -3;
                    }
                }

            }
            catch (ArgumentOutOfRangeException ex)
            {
                ExMessage = ex.Message;
                return -4;
            }
            catch (ArgumentNullException ex)
            {
                ExMessage = ex.Message;
                return -5;
            }
            catch (ArgumentException ex)
            {
                ExMessage = ex.Message;
                return -6;
            }
            catch (ObjectDisposedException ex)
            {
                ExMessage = ex.Message;
                return -7;
            }
            catch (InvalidOperationException ex)
            {
                ExMessage = ex.Message;
                return -8;
            }
            catch (NotSupportedException ex)
            {
                ExMessage = ex.Message;
                return -9;
            }
            catch (System.OperationCanceledException ex)
            {
                ExMessage = ex.Message;
                return -10;
            }
            catch (SslHandshakeException ex)
            {
                ExMessage = ex.Message;
                return -11;
            }
            catch (System.IO.IOException ex)
            {
                ExMessage = ex.Message;
                return -12;
            }
            catch (MailKit.Net.Smtp.SmtpCommandException ex)
            {
                ExMessage = ex.Message;
                return -13;
            }
            catch (MailKit.Net.Smtp.SmtpProtocolException ex)
            {
                ExMessage = ex.Message;
                return -14;
            }
            catch (Exception ex)
            {
                // Failures from MSAL token acquisition land here with -15.
                ExMessage=ex.Message;
                return -15;
            }
            return 0;
        }

        /// <summary>
        /// Builds a message with one sender and one recipient and sends it over the client that
        /// ConnectMail connected. The to argument takes a single address, and the display names are
        /// fixed text. Each caught exception maps to its own code from -16 to -24, with its message
        /// passed back through ExMessage.
        /// </summary>
        public int SendMail(string from, string to, string subject, string body, ref string ExMessage)
        {
            try
            {
                var message = new MimeMessage();
                message.From.Add(new MailboxAddress("Sender Name", from));
                message.To.Add(new MailboxAddress("Recipient Name", to));
                message.Subject = subject;
                var bodyBuilder = new BodyBuilder();
                // The body goes out as HTML only, with no plain-text alternative.
                bodyBuilder.HtmlBody = body;
                message.Body = bodyBuilder.ToMessageBody();
                this.smtpClient.Send(message);
            }
            catch (ArgumentNullException ex)
            {
                ExMessage = ex.Message;
                return -16;
            }
            catch (ObjectDisposedException ex)
            {
                ExMessage = ex.Message;
                return -17;
            }
            catch (MailKit.ServiceNotConnectedException ex)
            {
                ExMessage = ex.Message;
                return -18;
            }
            catch (MailKit.ServiceNotAuthenticatedException ex)
            {
                ExMessage = ex.Message;
                return -19;
            }
            catch (System.InvalidOperationException ex)
            {
                ExMessage = ex.Message;
                return -20;
            }
            catch (System.OperationCanceledException ex)
            {
                ExMessage = ex.Message;
                return -21;
            }
            catch (System.IO.IOException ex)
            {
                ExMessage = ex.Message;
                return -22;
            }
            catch (MailKit.CommandException ex)
            {
                ExMessage = ex.Message;
                return -23;
            }
            catch (Exception ex)
            {
                ExMessage = ex.Message;
                return -24;
            }
            return 0;
        }
    }
}
