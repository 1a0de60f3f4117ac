using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace TankTyrant.Meta
{
    // The client half of crash reporting: a crash in someone's game should
    // arrive as a report that can be acted on. There is no reporting
    // pipeline behind this class and it does not pretend to be one — it
    // collects, dedupes, scrubs, and hands out batches of finished reports.
    public sealed class ErrorReports
    {
        /// <summary>
        /// Counted per instance, so the cap and Distinct reset only with a new ErrorReports.
        /// </summary>
        public const int MaxDistinct = 50;   // per run
        public const int MaxPerBatch = 20;
        public const int MaxMessage = 400;
        public const int MaxStack = 6000;
        public const int MaxBreadcrumbs = 20;
        public const int StackFrames = 6;

        /// <summary>
        /// Counts every new fingerprint, including ones dropped by the MaxDistinct cap, so it can
        /// exceed the number of stored entries.
        /// </summary>
        int distinct;
        public int Distinct { get { return distinct; } }

        public void Breadcrumb(string line)
        {
            if (string.IsNullOrEmpty(line)) return;
            lock (_lock)
            {
                // The first line only: a breadcrumb that swallows a whole
                // log message is how multi-kilobyte reports happen.
                _crumbs.Enqueue(Clip(Scrub(line.Split('\n')[0]), 200));
                while (_crumbs.Count > MaxBreadcrumbs) _crumbs.Dequeue();
            }
        }

        public void Add(string kind, string message, string stack, string context)
        {
            // Scrubbing before fingerprinting keeps a user folder or address from splitting one
            // bug into many fingerprints.
            message = Scrub(message ?? "");
            stack = Scrub(stack ?? "");
            var fp = Fingerprint(kind, message, stack);

            lock (_lock)
            {
                Entry e;
                if (_entries.TryGetValue(fp, out e))
                {
                    // A repeat only adds to the count and keeps the latest context; message, stack
                    // and breadcrumbs stay as first seen.
                    e.Count++;
                    e.Context = Clip(Scrub(context ?? ""), 1000);
                    return;
                }
                distinct++;
                // Past the cap a new fingerprint is dropped entirely, but repeats of stored ones
                // still count.
                if (_entries.Count >= MaxDistinct) return; // over the noise cap
                _entries[fp] = new Entry
                {
                    Fingerprint = fp,
                    Kind = kind,
                    Message = Clip(message, MaxMessage),
                    Stack = Clip(stack, MaxStack),
                    Context = Clip(Scrub(context ?? ""), 1000),
                    Breadcrumbs = string.Join("\n", _crumbs),
                    Count = 1,
                };
                _order.Add(fp);
            }
        }

        // Oldest first — and crucially, entries already seen go LAST.
        // Without that, a report that died mid-upload comes back on every
        // drain and starves new ones out of the batch forever.
        public List<Entry> TakeBatch()
        {
            var batch = new List<Entry>();
            lock (_lock)
            {
                // Pass false takes never-sent entries, pass true re-sends ones already sent; both
                // walk _order, oldest first.
                foreach (var pass in new[] { false, true })
                    foreach (var fp in _order)
                    {
                        var e = _entries[fp];
                        // This break only leaves the inner loop; the outer pass hits the same
                        // check at once and adds nothing more.
                        if (batch.Count >= MaxPerBatch) break;
                        // Count 0 means nothing new since the last drain.
                        if (e.Count == 0 || e.Sent != pass) continue;
                        // The caller gets copies, so counting can go on while the batch is
                        // uploading.
                        batch.Add(new Entry
                        {
                            Fingerprint = e.Fingerprint, Kind = e.Kind, Message = e.Message,
                            Stack = e.Stack, Context = e.Context, Breadcrumbs = e.Breadcrumbs,
                            Count = e.Count, Sent = e.Sent,
                        });
                        // Zeroed on take; Return adds the copy's count back if the upload fails.
                        e.Count = 0;
                        e.Sent = true;
                    }
            }
            return batch;
        }

        public void Return(List<Entry> batch)
        {
            lock (_lock)
                foreach (var b in batch)
                {
                    Entry e;
                    if (_entries.TryGetValue(b.Fingerprint, out e))
                    {
                        // Example: 3 taken, 2 more arrive during upload, 3 returned, giving 5.
                        e.Count += b.Count;   // keep whatever arrived meanwhile
                        // Restores the flag from before the take, so a never-sent report keeps its
                        // first-pass place.
                        e.Sent = b.Sent;
                    }
                }
        }

        public bool HasPending
        {
            get { lock (_lock) foreach (var e in _entries.Values) if (e.Count > 0) return true; return false; }
        }

        // Strips home paths, e-mail and IP addresses, anything that looks
        // like a credential. Paths go deeper in a game — the local profile
        // name belongs to the player, not to the report.
        public static string Scrub(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            // Keeps the drive or root prefix and hides only the profile folder name.
            text = UserFolder.Replace(text, m => (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value) + "<user>");
            text = Email.Replace(text, "<email>");
            text = Ip.Replace(text, "<ip>");
            // Keeps the "bearer " or "secret=" lead-in so the report still shows which kind of
            // value was hidden.
            text = Bearer.Replace(text, m => m.Groups[1].Value + "<hidden>");
            text = LongHex.Replace(text, "<hidden>");
            return text;
        }

        // The same bug must read as the same bug. Numbers are the trap:
        // an id or a count inside the message would split one failure
        // into a thousand reports and every one of them just under the
        // noise cap.
        static readonly Regex Numbers = new Regex(@"\b0x[0-9a-fA-F]+\b|\d+", RegexOptions.Compiled);

        public static string Fingerprint(string kind, string message, string stack)
        {
            var sb = new StringBuilder();
            // Only the first message line is used, with numbers folded to "#", so "id 17" and "id
            // 42" share a fingerprint.
            sb.Append(kind).Append('|').Append(Numbers.Replace(FirstLine(message), "#")).Append('|');
            var n = 0;
            foreach (var line in (stack ?? "").Split('\n'))
            {
                // IL offsets ([0x00012] in <hash>:0) wander with every
                // recompile; the method and file do not.
                var f = Offsets.Replace(line.Trim(), "").Trim();
                if (f.Length == 0) continue;
                sb.Append(f).Append('|');
                // Only the top StackFrames non-empty frames count, so deeper frames never split a
                // fingerprint.
                if (++n >= StackFrames) break;
            }
            return Fnv1a64(sb.ToString()).ToString("x16");
        }

        static string FirstLine(string s)
        {
            return (s ?? "").Split('\n')[0].Trim();
        }

        static ulong Fnv1a64(string s)
        {
            // Standard 64-bit FNV-1a offset basis and prime; the multiply wraps in the default
            // unchecked context.
            ulong h = 14695981039346656037;
            foreach (var b in Encoding.UTF8.GetBytes(s)) { h ^= b; h *= 1099511628211; }
            return h;
        }

        static string Clip(string s, int max)
        {
            // Cuts by UTF-16 char count, so a surrogate pair at the limit can be split.
            return string.IsNullOrEmpty(s) || s.Length <= max ? s : s.Substring(0, max);
        }

        // Two groups, not one backreference: the pattern spans BOTH
        // platforms' spellings. Group 1 is the Windows prefix, group 2 the
        // Unix one, and a replacement must only say the prefix that matched.
        static readonly Regex UserFolder = new Regex(
            @"(?i)([A-Z]:[\\/](?:Users|Documents and Settings)[\\/])[^\\/""'\s]+|(/(?:home|Users)/)[^/""'\s]+", RegexOptions.Compiled);
        static readonly Regex Email = new Regex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}", RegexOptions.Compiled);
        static readonly Regex Ip = new Regex(@"\b(?:\d{1,3}\.){3}\d{1,3}\b", RegexOptions.Compiled);
        static readonly Regex Bearer = new Regex(@"(?i)(bearer\s+|secret[""=:\s]+)[^\s""',]+", RegexOptions.Compiled);
        static readonly Regex LongHex = new Regex(@"\b[0-9A-Fa-f]{40,}\b", RegexOptions.Compiled);
        /// <summary>
        /// Multiline lets the trailing ":line" pattern match at each line end, not only at the end
        /// of the whole stack.
        /// </summary>
        static readonly Regex Offsets = new Regex(@"\[0x[0-9a-fA-F]+\]|in <[0-9a-f]+>:\d+|:\d+\)?\s*$", RegexOptions.Multiline | RegexOptions.Compiled);

        public sealed class Entry
        {
            public string Fingerprint, Kind, Message, Stack, Context, Breadcrumbs;
            public int Count;
            public bool Sent;
        }

        readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>();
        readonly List<string> _order = new List<string>();
        readonly Queue<string> _crumbs = new Queue<string>();
        readonly object _lock = new object();
    }
}
