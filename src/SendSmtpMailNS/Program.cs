/*
 * Runs as a command-line mail sender. It takes connection settings and a request file path from
 * eight arguments, reads the sender, recipient, subject and body from tags in that file, then
 * connects, authenticates and sends through SmtpImpl. The exit code carries the outcome: 0 on
 * success, -1 for too few arguments, -25 when the file cannot be read, and SmtpImpl's negative
 * codes otherwise. After a connect or send failure, the request file is overwritten with the error
 * text wrapped in a PdmSmtpError tag, so the caller reads the error back from the path it
 * supplied.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace SendSmtpMailNS
{
    class Program
    {
        static int Main(string[] args)
        {
            int Result = 0;
            string host, port,username, password, SaveFilePath, ClientID, TenantID, SmtpScope;
            // Arguments beyond the eighth are ignored. With fewer, the method returns before
            // anything is read or written.
            if (args.Length >= 8)
            {
                host = args[0];
                port = args[1];
                username = args[2];
                password = args[3];
                ClientID = args[4];
                TenantID = args[5];
                SmtpScope = args[6];
                SaveFilePath = args[7];
            }
            else
            {
                return -1;
            }

            // A literal NULL or null stands for an absent value. The empty string it becomes makes
            // ConnectMail take the password branch, and makes ExtractScope return no scopes.
            if ((ClientID == "NULL" )|| (ClientID == "null"))
            {
                ClientID = "";
            }

            if ((TenantID == "NULL" )|| (TenantID == "null"))
            {
                TenantID = "";
            }

            if ((SmtpScope == "NULL" )|| (SmtpScope == "null"))
            {
                SmtpScope = "";
            }

            // SaveFilePath를 읽어 from, to, subject, body 정보 읽기            
            string SaveFilePathContats;
            try
            {
                SaveFilePathContats = System.IO.File.ReadAllText(SaveFilePath);
            }
            catch (FileNotFoundException)
            {
                Result = -25;
                return Result;
            }
            catch (IOException)
            {
                Result = -25;
                return Result;
            }
            catch (Exception)
            {
                Result = -25;
                return Result;
            }

            string FromPattern = @"<PdmSmtpFrom>(.*?)</PdmSmtpFrom>";
            string ToPattern = @"<PdmSmtpTo>(.*?)</PdmSmtpTo>";
            string SubjectPattern = @"<PdmSmtpSubject>(.*?)</PdmSmtpSubject>";
            string BodyPattern = @"<PdmSmtpBody>(.*?)</PdmSmtpBody>";
            string from, to, subject, body;
            // Each tag's first occurrence is taken. A missing tag yields null, which is passed on
            // to SendMail unchanged.
            from = ExtractContent(SaveFilePathContats, FromPattern);
            to = ExtractContent(SaveFilePathContats, ToPattern);
            subject = ExtractContent(SaveFilePathContats, SubjectPattern);
            body = ExtractContent(SaveFilePathContats, BodyPattern);
                        
            //SMTP 서버 연결
            string ExMessage = "";
            SmtpImplNS.SmtpImpl SI = new SmtpImplNS.SmtpImpl();
            // A port that is not a number goes on as -1, which ConnectMail returns as out of range (-4).
            Result = SI.ConnectMail(host, Int32.TryParse(port, out int PortNumber) ? PortNumber : -1, username, password, ClientID, TenantID, SmtpScope, ref ExMessage);
            if (Result < 0)
            {
                // This replaces the whole request file, so the original from, to, subject and body
                // are gone after a failure.
                SaveExceptionMessage(SaveFilePath, ExMessage);
                return Result;
            }
            // 메일 보내기
            Result = SI.SendMail(from, to, subject, body, ref ExMessage);
            if (Result < 0)
            {
                SaveExceptionMessage(SaveFilePath, ExMessage);
                return Result;
            }
            return 0;
        }
        private static string ExtractContent(string source, string pattern)
        {
            // Singleline lets the dot match newlines, so a multi-line body is captured. The lazy
            // .*? stops at the first closing tag, so
            // "<PdmSmtpTo>a</PdmSmtpTo><PdmSmtpTo>b</PdmSmtpTo>" gives "a".
            Match match = Regex.Match(source, pattern, RegexOptions.Singleline);
            if (match.Success && match.Groups.Count > 1)
            {
                return match.Groups[1].Value;
            }
            return null;
        }

        private static void SaveExceptionMessage(string TempFilePath, string ExMessage)
        {
            System.IO.File.WriteAllText(TempFilePath, "<PdmSmtpError>" + ExMessage + "</PdmSmtpError>");
        }
    }
}
