/*
 * A loopback SMTP server for tests. The constructor starts a listener on a port the system picks
 * and runs an accept loop that serves each connection on its own task. Serve answers a small SMTP
 * dialogue and, on DATA, puts a Mail with the session's RCPT addresses and AUTH credentials into a
 * blocking queue. WaitFor moves queued messages into a kept list until one for the wanted address
 * shows up, so messages for other addresses stay there for later calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace BackEnd.Tests.Background
{
    /// <summary>
    /// A message as the SMTP server took it: the envelope recipients and the message text.
    /// </summary>
    public class Mail
    {
        /// <summary>
        /// Envelope recipients from the RCPT commands before DATA, in order; empty if DATA came
        /// with no RCPT.
        /// </summary>
        public string[] To;
        public string Data;
        /// <summary>The user name and password the client signed in with (AUTH PLAIN), or null.</summary>
        public string Auth;

        /// <summary>
        /// With Multiline, the first line beginning "Subject: " matches, and $ stops before \n, so
        /// the \r of the CRLF is trimmed. With no such line the group value is an empty string.
        /// </summary>
        public string Subject => Regex.Match(Data, "^Subject: (.*)$", RegexOptions.Multiline).Groups[1].Value.TrimEnd('\r');

        /// <summary>The text with every base64 part (body or attachment) decoded after it.</summary>
        public string Text => Data + string.Concat(Regex.Matches(Data, @"transfer-encoding: base64\r?\n(?:.+\r?\n)*\r?\n((?:[A-Za-z0-9+/=]+\r?\n)+)", RegexOptions.IgnoreCase)
            .Cast<Match>().Select(m => Encoding.UTF8.GetString(Convert.FromBase64String(m.Groups[1].Value))));
    }

    /// <summary>
    /// A small SMTP server on 127.0.0.1 that offers AUTH PLAIN, accepts every message and keeps it.
    /// </summary>
    public sealed class SmtpSink : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, which Port reads after Start.
        /// </summary>
        private readonly TcpListener mListener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Written by every Serve task and read by WaitFor; the blocking collection handles that
        /// across threads.
        /// </summary>
        private readonly BlockingCollection<Mail> mReceived = new BlockingCollection<Mail>();
        /// <summary>
        /// Messages taken from the queue that did not match a WaitFor call; guarded by a lock
        /// because WaitFor can run on several threads.
        /// </summary>
        private readonly List<Mail> mSkipped = new List<Mail>();

        public SmtpSink()
        {
            mListener.Start();
            // The loop ends when Dispose stops the listener and the pending accept throws.
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await mListener.AcceptTcpClientAsync();
                    // A task per client, so one open session does not hold up the next accept.
                    var _ = Task.Run(() => Serve(client));
                }
            });
        }

        public int Port => ((IPEndPoint)mListener.LocalEndpoint).Port;

        /// <summary>The first message received (or kept from an earlier call) that goes to the address.</summary>
        public Mail WaitFor(string address, TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            while (true)
            {
                lock (mSkipped)
                {
                    // The kept list is searched first, so a message put aside by an earlier call
                    // for another address is returned at once.
                    var kept = mSkipped.FirstOrDefault(m => m.To.Contains(address));
                    if (kept != null)
                    {
                        mSkipped.Remove(kept);
                        return kept;
                    }
                }
                var left = deadline - DateTime.UtcNow;
                // TryTake waits only the time left, so the whole call never waits much beyond the
                // timeout; null means nothing for the address arrived.
                if (left <= TimeSpan.Zero || !mReceived.TryTake(out var mail, left))
                {
                    return null;
                }
                lock (mSkipped)
                {
                    // Every taken message goes into the list, and the next pass finds it there.
                    // Waiting for b@x while a@x arrives keeps a@x for a later WaitFor("a@x").
                    mSkipped.Add(mail);
                }
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                var to = new List<string>();
                string auth = null;
                writer.WriteLine("220 127.0.0.1");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // The command word is matched case-insensitively; its arguments keep their
                    // case.
                    var verb = line.Split(' ')[0].ToUpperInvariant();
                    if (verb == "QUIT")
                    {
                        writer.WriteLine("221 bye");
                        return;
                    }
                    if (verb == "EHLO")
                    {
                        // "250-" marks a continued reply line; the last line, with "250 ",
                        // advertises AUTH PLAIN.
                        writer.WriteLine("250-127.0.0.1");
                        writer.WriteLine("250 AUTH PLAIN");
                        continue;
                    }
                    if (verb == "AUTH")
                    {
                        // The base64 initial response is the third word. "\0user\0pass" becomes "
                        // user pass" and then "user pass" after Trim.
                        auth = Encoding.UTF8.GetString(Convert.FromBase64String(line.Split(' ')[2])).Replace('\0', ' ').Trim();
                        writer.WriteLine("235 ok");
                        continue;
                    }
                    if (verb == "RCPT")
                    {
                        // Takes the text after "<" and drops a trailing ">", so "RCPT TO:<a@x>"
                        // gives "a@x".
                        to.Add(line.Substring(line.IndexOf('<') + 1).TrimEnd('>'));
                    }
                    else if (verb == "DATA")
                    {
                        writer.WriteLine("354 end with .");
                        var data = new StringBuilder();
                        while ((line = reader.ReadLine()) != null && line != ".")
                        {
                            // Removes the dot-stuffing: a line ".." arrives as "."; each line is
                            // stored again with CRLF.
                            data.Append(line.StartsWith(".") ? line.Substring(1) : line).Append("\r\n");
                        }
                        // The credentials stay for every later message in the same session.
                        mReceived.Add(new Mail { To = to.ToArray(), Data = data.ToString(), Auth = auth });
                        // Cleared so the next message in the session starts with no recipients.
                        to.Clear();
                    }
                    // Reached by MAIL, RCPT, RSET, any other command, and the end of DATA; each
                    // gets a plain 250.
                    writer.WriteLine("250 ok");
                }
            }
        }

        public void Dispose()
        {
            // Stops new connections only; sessions already being served go on.
            mListener.Stop();
        }
    }
}
